/*
 * Defines shared protocol limits and the named-pipe naming scheme built from a session ID and a
 * 32-hex-character token.
 */
using System.Buffers.Binary;
using System.Security.AccessControl;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvavel.Accessibility.Shared;

internal static class AccessibilityBrokerProtocol
{
    public const int Version = 2;
    public const int MaxMessageCharacters = 2_000_000;
    public const int ConnectTimeoutMilliseconds = 10_000;
    public const int MaximumRequestsPerSession = 100_000;
    public const int MaximumInputsPerRequest = 16_384;

    public static string NormalizePipeToken(string? value)
    {
        // Input is trimmed and lowercased before validation, so a padded uppercase 32-digit token
        // is accepted and returned in lowercase. Null becomes empty and is rejected.
        string normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        if (normalized.Length != 32 || normalized.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidOperationException("Pipe token must contain exactly 32 hexadecimal characters.");
        }

        return normalized;
    }

    public static string BuildPipeShortName(int sessionId, string pipeToken)
    {
        if (sessionId < 0)
        {
            throw new InvalidOperationException("Session ID must be non-negative.");
        }

        // The session ID is checked before the token is validated. For example, session 1 gives
        // Zalvavel.Accessibility.S1. followed by the 32 lowercase hex characters; invariant culture
        // keeps the digits ASCII.
        return "Zalvavel.Accessibility.S" + sessionId.ToString(System.Globalization.CultureInfo.InvariantCulture) +
               "." + NormalizePipeToken(pipeToken);
    }

    public static string BuildPipePath(int sessionId, string pipeToken)
    {
        // Prepends the local-machine pipe namespace prefix to the short name.
        return @"\\.\pipe\" + BuildPipeShortName(sessionId, pipeToken);
    }

    public static readonly string[] CapabilityCatalog =
    [
        "input.send",
        "input.inspect-console"
    ];

}
