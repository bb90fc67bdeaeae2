/*
 * Finds running processes whose image name matches one of a target's executables and wraps each in
 * an object that owns its own process handle. The handle serves path and exit queries, closing
 * windows, termination and waiting. The Process objects used for lookup are disposed at once, and
 * the current user's SID and session are read once per instance for comparison with each
 * candidate.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Zalvavel.Accessibility.Shared;
using Microsoft.Win32.SafeHandles;

namespace Zalvavel.UpgradeGuard;

sealed class WindowsInstallationProcesses : IInstallationProcesses
{
    private delegate bool WindowCallback(nint window, nint parameter);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, StringBuilder name, ref int length);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(SafeProcessHandle process, uint code);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(SafeProcessHandle handle, uint timeout);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(WindowCallback callback, nint parameter);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out int pid);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    private static string ReadCurrentUserSid()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        return identity.User!.Value;
    }

    private static int ReadCurrentSessionId()
    {
        using Process process = Process.GetCurrentProcess();
        return process.SessionId;
    }

    public IReadOnlyList<IInstallationProcess> OpenCandidates(InstallationTarget target)
    {
        // Kept so that, if a later lookup throws, every handle opened so far is disposed before
        // rethrowing; on success the caller owns and must dispose each returned handle.
        List<IInstallationProcess> candidates = [];
        try
        {
            // Matching is by file name only: C:\A\Tool.exe and D:\B\Tool.exe both reduce to Tool,
            // which Distinct queries once, and any process named Tool is opened whatever its
            // folder.
            foreach (string imageName in target.ExecutablePaths.Select(Path.GetFileNameWithoutExtension).Distinct()!)
                foreach (Process candidate in Process.GetProcessesByName(imageName))
                    using (candidate)
                    {
                        // Error 87 and an exit during setup mean the process vanished between
                        // listing and opening, so it is skipped instead of failing the whole scan.
                        try { candidates.Add(new WindowsInstallationProcess(candidate.Id)); }
                        catch (Win32Exception exception) when (exception.NativeErrorCode == 87) { }
                        catch (ProcessAlreadyExitedException) { }
                    }
            return candidates;
        }
        catch
        {
            foreach (IInstallationProcess candidate in candidates)
                candidate.Dispose();
            throw;
        }
    }

    public string CurrentUserSid { get; } = ReadCurrentUserSid();
    public int CurrentSessionId { get; } = ReadCurrentSessionId();

    private sealed class WindowsInstallationProcess : IInstallationProcess
    {
        private readonly SafeProcessHandle handle;
        private readonly int pid;

        public WindowsInstallationProcess(int processId)
        {
            pid = processId;
            // The access requested must cover waiting, image-name queries and termination, since
            // HasExited, the path lookup and Terminate all use this handle.
            handle = OpenProcess(0x101001, false, pid);
            if (handle.IsInvalid)
            {
                int error = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new Win32Exception(error);
            }

            try
            {
                // The buffer is sized to the longest extended-length path; length goes in as the
                // capacity and comes back as the number of characters written.
                StringBuilder imagePath = new(32_768);
                int length = imagePath.Capacity;
                if (!QueryFullProcessImageName(handle, 0, imagePath, ref length))
                    throw new Win32Exception();

                ExecutablePath = Path.GetFullPath(imagePath.ToString());
                BrokerProcessSecurityInfo identity = BrokerProcessSecurity.Read(pid, impersonate: false);
                UserSid = identity.UserSid;
                SessionId = identity.SessionId;
            }
            catch
            {
                // Checked before disposing, since HasExited needs the handle; a failure caused by
                // the process exiting becomes ProcessAlreadyExitedException, which OpenCandidates
                // skips, while other errors propagate.
                bool exited = HasExited;
                handle.Dispose();
                if (exited)
                    throw new ProcessAlreadyExitedException();
                throw;
            }
        }

        public string ExecutablePath { get; }
        public string UserSid { get; }
        public int SessionId { get; }
        /// <summary>
        /// WaitForSingleObject returns 0 only when the process is signaled as exited; a timeout or
        /// a failure reads as still running.
        /// </summary>
        public bool HasExited => WaitForSingleObject(handle, 0) == 0;

        public void RequestClose()
        {
            if (HasExited)
                return;

            // Posts WM_CLOSE to every top-level window owned by this process and returns true to
            // continue enumerating; it does not wait for the windows to close.
            EnumWindows((window, parameter) =>
            {
                _ = GetWindowThreadProcessId(window, out int windowPid);
                if (windowPid == pid)
                    _ = PostMessage(window, 0x0010, 0, 0);
                return true;
            }, 0);
        }

        public void Terminate()
        {
            // A failed TerminateProcess is ignored if the process exited meanwhile, so a race with
            // a normal exit does not throw.
            if (!HasExited && !TerminateProcess(handle, 0) && !HasExited)
                throw new Win32Exception();
        }

        /// <summary>
        /// A timeout of -1 casts to 0xFFFFFFFF, which waits indefinitely, while 0 only polls.
        /// </summary>
        public bool WaitForExit(int timeoutMs) => WaitForSingleObject(handle, (uint)timeoutMs) == 0;
        public void Dispose() => handle.Dispose();
    }

    private sealed class ProcessAlreadyExitedException : Exception;
}
