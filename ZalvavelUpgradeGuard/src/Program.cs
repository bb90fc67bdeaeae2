/*
 * Turns each argument into a full path and asks WindowsInstallationProcesses for candidate
 * processes. Each candidate that passes the checks gets a close request, and is terminated if it
 * has not exited after a five-second wait. One line is printed for each process that was closed.
 */
using Zalvavel.UpgradeGuard;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: ZalvavelUpgradeGuard <executable path>...");
    return 1;
}

// Only this user's instances in this session, of the executables at exactly these paths, are closed.
const int CloseTimeoutMs = 5_000;
string[] executablePaths = args.Select(Path.GetFullPath).ToArray();
IInstallationProcesses processes = new WindowsInstallationProcesses();
foreach (IInstallationProcess process in processes.OpenCandidates(new InstallationTarget(executablePaths)))
{
    // Each candidate is disposed at the end of its iteration, whether it was skipped or not.
    using (process)
    {
        // Case is ignored, so c:\app\a.exe matches C:\App\A.exe.
        if (!executablePaths.Contains(process.ExecutablePath, StringComparer.OrdinalIgnoreCase)
            || process.UserSid != processes.CurrentUserSid
            || process.SessionId != processes.CurrentSessionId)
        {
            continue;
        }

        process.RequestClose();
        if (process.WaitForExit(CloseTimeoutMs))
        {
            Console.WriteLine($"{process.ExecutablePath}: closed on request");
            continue;
        }

        process.Terminate();
        process.WaitForExit(CloseTimeoutMs);
        Console.WriteLine($"{process.ExecutablePath}: terminated");
    }
}

return 0;
