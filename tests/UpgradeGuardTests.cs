/*
 * Tests WindowsInstallationProcesses and the guard program on a Unix host, using copies of
 * /bin/sleep. All copies made by one test instance share a random name, so a copy at the guard's
 * path and a copy elsewhere differ only by their folder. Every process started is recorded so that
 * Dispose can kill it.
 */
using System.ComponentModel;
using System.Diagnostics;
using Zalvavel.Accessibility.Shared;
using Zalvavel.UpgradeGuard;

/// <summary>
/// Runs copies of /bin/sleep under a file name of their own, in folders of their own.
/// </summary>
public sealed class InstallationProcessesTests : IDisposable
{
    /// <summary>
    /// "zg" followed by ten hex digits of a new GUID makes a name unlikely to match any other
    /// process on the host.
    /// </summary>
    private readonly string name = "zg" + Guid.NewGuid().ToString("N")[..10];
    private readonly List<Process> started = [];

    private string Copy()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.Copy("/bin/sleep", path);
        return path;
    }

    private Process Start(string fileName, params string[] arguments)
    {
        Process process = Process.Start(fileName, arguments);
        started.Add(process);
        // A shell started first must have run its exec before the copy is looked up by name.
        Thread.Sleep(300);
        return process;
    }

    public void Dispose()
    {
        foreach (Process process in started)
        {
            process.Kill();
            process.Dispose();
        }
    }

    [Fact]
    public void TheProgramClosesTheInstancesAtTheGivenPathOnly()
    {
        string path = Copy();
        // Both copies sleep for 30 seconds, well past the guard's run, and only the first is at
        // the path the guard is given.
        Process instance = Start(path, "30");
        Process elsewhere = Start(Copy(), "30");

        string program = Path.Combine(AppContext.BaseDirectory, "ZalvavelUpgradeGuard.dll");
        using Process guard = Process.Start(new ProcessStartInfo("dotnet", [program, path]) { RedirectStandardOutput = true })!;
        string output = guard.StandardOutput.ReadToEnd();
        guard.WaitForExit();

        Assert.Equal(0, guard.ExitCode);
        // There is one line, for the one instance at the path, and it exited on request, so no
        // termination was needed.
        Assert.Equal($"{path}: closed on request", output.Trim());
        Assert.True(instance.WaitForExit(5_000));
        // The copy in the other folder is still running, since its path was never named.
        Assert.False(elsewhere.WaitForExit(300));
    }

    [Fact]
    public void OpensCandidatesWithTheirPathUserAndSession()
    {
        string path = Copy();
        Start(path, "30");
        WindowsInstallationProcesses processes = new();
        // Exactly one candidate is opened for the path, and it carries the test process's own user
        // SID and session.
        IReadOnlyList<IInstallationProcess> candidates = processes.OpenCandidates(new InstallationTarget([path]));

        IInstallationProcess candidate = Assert.Single(candidates);
        Assert.Equal(path, candidate.ExecutablePath);
        Assert.Equal(processes.CurrentUserSid, candidate.UserSid);
        Assert.Equal(processes.CurrentSessionId, candidate.SessionId);
        Assert.False(candidate.HasExited);
        candidate.Dispose();
    }

    [Fact]
    public void TerminatesAProcessThatIgnoresTheRequestToClose()
    {
        string path = Copy();
        // The shell ignores TERM, and exec keeps that disposition in the copy, so the copy
        // outlives RequestClose and only Terminate ends it.
        Start("/bin/sh", "-c", $"trap '' TERM; exec {path} 30");
        using IInstallationProcess candidate = Assert.Single(new WindowsInstallationProcesses().OpenCandidates(new InstallationTarget([path])));

        candidate.RequestClose();
        Assert.False(candidate.WaitForExit(500));
        candidate.Terminate();
        Assert.True(candidate.WaitForExit(5_000));
        Assert.True(candidate.HasExited);
    }

    [Fact]
    public void ReadsTheSecurityOfALiveProcessOnly()
    {
        WindowsInstallationProcesses processes = new();
        BrokerProcessSecurityInfo self = BrokerProcessSecurity.Read(Environment.ProcessId, impersonate: false);
        Assert.Equal(processes.CurrentUserSid, self.UserSid);
        Assert.Equal(processes.CurrentSessionId, self.SessionId);
        // int.MaxValue is used as a process ID that no live process has, so opening it fails and
        // Read throws.
        Assert.Throws<Win32Exception>(() => BrokerProcessSecurity.Read(int.MaxValue, impersonate: false));
    }
}
