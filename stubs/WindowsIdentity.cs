// Stand-in for the framework's WindowsIdentity, compiled into the UpgradeGuard off Windows, where the
// framework's type throws PlatformNotSupportedException. As a type of the UpgradeGuard's namespace it
// comes before the one that System.Security.Principal imports.
using Zalvavel.Accessibility.Shared;

namespace Zalvavel.UpgradeGuard;

internal sealed class WindowsIdentity : IDisposable
{
    internal sealed record SecurityIdentifier(string Value);

    // This process's SID as BrokerProcessSecurity reads it, so it compares with the candidates' SIDs.
    public SecurityIdentifier? User { get; } =
        new(BrokerProcessSecurity.Read(Environment.ProcessId, impersonate: false).UserSid);

    public static WindowsIdentity GetCurrent() => new();

    public void Dispose() { }
}
