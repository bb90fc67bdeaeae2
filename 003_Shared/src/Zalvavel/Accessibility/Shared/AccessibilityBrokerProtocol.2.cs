namespace Zalvavel.Accessibility.Shared;

internal static class AccessibilityBrokerProtocol
{
    public const int Version = 2;
    public const int MaxMessageCharacters = 2_000_000;
    public const int ConnectTimeoutMilliseconds = 10_000;
    public const int MaximumRequestsPerSession = 100_000;
    public const int MaximumInputsPerRequest = 16_384;

    public static readonly string[] CapabilityCatalog =
    {
        "input.send",
        "input.inspect-console"
    };

    public static string NormalizePipeToken(string? value)
    {
        // Null becomes an empty string and fails the length check. Lowercasing means tokens
        // differing only in hex letter case produce the same pipe name.
        var token = (value ?? string.Empty).Trim().ToLowerInvariant();
        // Exactly 32 hex characters after trimming; Uri.IsHexDigit accepts both cases, though only
        // lowercase remains at this point.
        if (token.Length != 32 || token.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidOperationException("Pipe token must contain exactly 32 hexadecimal characters.");
        }

        return token;
    }

    public static string BuildPipeShortName(int sessionId, string pipeToken)
    {
        if (sessionId < 0)
        {
            throw new InvalidOperationException("Session ID must be non-negative.");
        }

        // Invariant culture keeps the session number as plain ASCII digits, e.g. session 1 gives
        // "Zalvavel.Accessibility.S1." followed by the token.
        return "Zalvavel.Accessibility.S" +
               sessionId.ToString(System.Globalization.CultureInfo.InvariantCulture) +
               "." +
               NormalizePipeToken(pipeToken);
    }

    public static string BuildPipePath(int sessionId, string pipeToken)
    {
        // Local pipe namespace; "." means this machine.
        return @"\\.\pipe\" + BuildPipeShortName(sessionId, pipeToken);
    }
}
