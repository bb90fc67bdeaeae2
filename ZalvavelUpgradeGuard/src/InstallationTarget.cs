namespace Zalvavel.UpgradeGuard;

/// <summary>
/// The full paths of an installation's executables.
/// </summary>
internal sealed record InstallationTarget(IReadOnlyList<string> ExecutablePaths);
