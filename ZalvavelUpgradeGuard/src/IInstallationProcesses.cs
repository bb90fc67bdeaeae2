/*
 * Abstracts finding the running processes of an installation target, each as a disposable handle
 * that exposes its image path, owner SID and session, and can close, terminate or await it.
 */
namespace Zalvavel.UpgradeGuard;

interface IInstallationProcesses
{
    string CurrentUserSid { get; }
    int CurrentSessionId { get; }
    IReadOnlyList<IInstallationProcess> OpenCandidates(InstallationTarget target);
}

interface IInstallationProcess : IDisposable
{
    string ExecutablePath { get; }
    string UserSid { get; }
    int SessionId { get; }
    bool HasExited { get; }
    void RequestClose();
    void Terminate();
    bool WaitForExit(int timeoutMs);
}
