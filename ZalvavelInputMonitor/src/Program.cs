/*
 * Runs one command that checks a file's version and signer, prints the result as camelCase JSON on
 * standard output, and hands its exit code on as the process's.
 */
using System.Text.Json;
using Zalvavel.InputMonitor;

// Exit codes 0-4 are the verification's own; bad arguments get one outside them.
const int UsageExitCode = 64;
if (args is not ["--verify-file-version-signer", var filePath, var fileVersion, var signerThumbprint])
{
    Console.Error.WriteLine("usage: ZalvavelInputMonitor --verify-file-version-signer <absolute file path> <four-part version> <signer thumbprint>");
    return UsageExitCode;
}

try
{
    var result = FileVersionSignerVerifier.Verify(filePath, fileVersion, signerThumbprint);
    Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
    return result.ExitCode;
}
catch (ArgumentException exception)
{
    // Values that fit the pattern but are malformed, such as a three-part version, end up here.
    Console.Error.WriteLine(exception.Message);
    return UsageExitCode;
}
