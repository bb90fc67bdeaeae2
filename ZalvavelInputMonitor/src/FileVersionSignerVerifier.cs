/*
 * Checks that a file at an absolute path carries a trusted Authenticode signature from one
 * expected signer and has one exact four-part file version, then returns a result record with a
 * numeric exit code and reason. Malformed arguments throw before the file is touched. After that
 * the checks run in a fixed order, and the first one that fails returns a code from 1 to 4, while
 * 0 means verified.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Zalvavel.InputMonitor;

internal static class FileVersionSignerVerifier
{
    private const string ResultFormat = "zalvavel-file-version-signer-verification";
    private const int ResultSchemaVersion = 1;

    public static FileVersionSignerVerificationResult Verify(string filePath, string expectedFileVersion, string expectedSignerThumbprint)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !Path.IsPathFullyQualified(filePath))
        {
            throw new ArgumentException("File version verification requires an absolute file path.", nameof(filePath));
        }

        var normalizedPath = Path.GetFullPath(filePath);
        // Both expectations are validated before the existence check, so bad arguments throw even
        // when the file is missing.
        var expectedVersion = ParseExpectedVersion(expectedFileVersion);
        var expectedThumbprint = NormalizeHex(expectedSignerThumbprint, 40, nameof(expectedSignerThumbprint));
        if (!File.Exists(normalizedPath))
        {
            return CreateFailure(normalizedPath, 1, "file-not-found", null, null);
        }

        // The thumbprint is compared and the version read only once trust is established; an
        // untrusted result still reports whatever thumbprint it carried, unnormalized.
        var signature = AuthenticodeVerifier.Verify(normalizedPath);
        if (!signature.Trusted)
        {
            return CreateFailure(normalizedPath, 2, "authenticode-invalid", null, signature.SignerThumbprint);
        }

        // A trusted result that lacks a thumbprint throws instead of returning a failure code.
        var actualThumbprint = NormalizeHex(signature.SignerThumbprint ?? throw new InvalidOperationException("Trusted Authenticode result did not contain a signer thumbprint."), 40, "actualSignerThumbprint");
        if (!string.Equals(actualThumbprint, expectedThumbprint, StringComparison.Ordinal))
        {
            return CreateFailure(normalizedPath, 3, "signer-thumbprint-mismatch", null, actualThumbprint);
        }

        var versionInfo = FileVersionInfo.GetVersionInfo(normalizedPath);
        // All four parts are set, so ToString(4) below cannot fail.
        var actualVersion = new Version(
            versionInfo.FileMajorPart,
            versionInfo.FileMinorPart,
            versionInfo.FileBuildPart,
            versionInfo.FilePrivatePart);
        if (actualVersion != expectedVersion)
        {
            return CreateFailure(normalizedPath, 4, "file-version-mismatch", actualVersion.ToString(4), actualThumbprint);
        }

        return new FileVersionSignerVerificationResult(
            ResultFormat,
            ResultSchemaVersion,
            true,
            0,
            "verified",
            normalizedPath,
            actualVersion.ToString(4),
            actualThumbprint);
    }

    private static Version ParseExpectedVersion(string value)
    {
        // TryParse accepts two or three components and leaves the missing ones at -1, so the
        // negative checks reject input like "1.2.3" and require exactly four.
        if (string.IsNullOrWhiteSpace(value) || !Version.TryParse(value.Trim(), out var version) ||
            version.Major < 0 || version.Minor < 0 || version.Build < 0 || version.Revision < 0)
        {
            throw new ArgumentException("Expected file version must contain exactly four numeric components.", nameof(value));
        }

        return version;
    }

    private static string NormalizeHex(string value, int expectedLength, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Expected signer thumbprint is required.", parameterName);
        }

        // Spaces are stripped and case is folded, so a pasted "ab cd ..." thumbprint compares
        // ordinally equal to its uppercase form.
        var normalized = value.Replace(" ", string.Empty, StringComparison.Ordinal).Trim().ToUpperInvariant();
        if (normalized.Length != expectedLength || normalized.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new ArgumentException($"Expected signer thumbprint must contain exactly {expectedLength} hexadecimal characters.", parameterName);
        }

        return normalized;
    }

    /// <summary>
    /// Failure results share the format and schema of success; version and thumbprint are null when
    /// the check failed before they were known.
    /// </summary>
    private static FileVersionSignerVerificationResult CreateFailure(string filePath, int exitCode, string reason, string? actualFileVersion, string? actualSignerThumbprint)
    {
        return new FileVersionSignerVerificationResult(ResultFormat, ResultSchemaVersion, false, exitCode, reason, filePath, actualFileVersion, actualSignerThumbprint);
    }

    internal sealed record FileVersionSignerVerificationResult(
        string Format,
        int SchemaVersion,
        bool Verified,
        int ExitCode,
        string Reason,
        string FilePath,
        string? FileVersion,
        string? SignerThumbprint);
}
