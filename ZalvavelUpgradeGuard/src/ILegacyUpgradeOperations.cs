/*
 * Declares the steps of a legacy upgrade: checking and preparing the installer, reading versions,
 * installing, observing and launching.
 */
namespace Zalvavel.UpgradeGuard;

interface ILegacyUpgradeOperations
{
    PreparationResult VerifyInstaller();
    string ReadInstalledVersion();
    PreparationResult PrepareInstallation();
    int? RunInstaller();
    bool ObserveApplication();
    void LaunchApplication();
}
