/*
 * Tests the file version and signer check both directly and through the built program, using files
 * that one SignedFiles instance prepares for the whole test class. The fixture's constructor adds
 * its root to the user's Root store and Dispose removes it, so Signed can chain to a trusted root
 * only while the fixture is alive. Besides the two signed copies, it keeps the unsigned original
 * and a signed copy with one altered byte, so each failure exit code has a file that produces it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Zalvavel.InputMonitor;

/// <summary>
/// Signs copies of a managed assembly (file version 1.0.0.0) with osslsigncode: one under a root that
/// CurrentUser's Root store trusts while the tests run, one under a root that nothing trusts.
/// </summary>
public sealed class SignedFiles : IDisposable
{
    private readonly X509Certificate2 trustedRoot;
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public SignedFiles()
    {
        Unsigned = Path.Combine(folder, "unsigned.dll");
        // The assembly that contains FileVersionSignerVerifier is a real PE file, so a copy of it
        // is what gets signed.
        File.Copy(typeof(FileVersionSignerVerifier).Assembly.Location, Unsigned);
        trustedRoot = CreateCertificate("CN=Zalvavel Test Root", null);
        using (X509Store store = new(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(trustedRoot);
        }

        (Signed, Thumbprint) = Sign("signed.dll", trustedRoot);
        (Untrusted, _) = Sign("untrusted.dll", CreateCertificate("CN=Zalvavel Untrusted Root", null));
        Changed = Path.Combine(folder, "changed.dll");
        byte[] bytes = File.ReadAllBytes(Signed);
        // Inverting the byte at 0x300 makes the content differ from what was signed, so Changed
        // must be refused with exit code 2.
        bytes[0x300] ^= 0xFF;
        File.WriteAllBytes(Changed, bytes);
    }

    public string Unsigned { get; }
    public string Signed { get; }
    public string Untrusted { get; }
    public string Changed { get; }
    public string Thumbprint { get; }

    /// <summary>
    /// xunit disposes a class fixture after the last test of its class, so the root leaves the
    /// store once all tests have run.
    /// </summary>
    public void Dispose()
    {
        using X509Store store = new(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(trustedRoot);
    }

    private (string Path, string Thumbprint) Sign(string name, X509Certificate2 root)
    {
        using X509Certificate2 signer = CreateCertificate("CN=Zalvavel Test Signer", root);
        string certificate = Path.Combine(folder, name + ".pem"), key = Path.Combine(folder, name + ".key");
        File.WriteAllText(certificate, signer.ExportCertificatePem());
        File.WriteAllText(key, signer.GetRSAPrivateKey()!.ExportPkcs8PrivateKeyPem());
        string output = Path.Combine(folder, name);
        using Process signing = Process.Start("osslsigncode",
            ["sign", "-certs", certificate, "-key", key, "-h", "sha256", "-in", Unsigned, "-out", output])!;
        // Only the leaf's certificate is passed with -certs, so the root has to be found elsewhere
        // when the chain is built. Any nonzero exit of osslsigncode fails the constructor, and
        // with it every test of the class.
        signing.WaitForExit();
        Assert.Equal(0, signing.ExitCode);
        return (output, signer.Thumbprint);
    }

    /// <summary>
    /// Without an issuer this makes a self-signed CA, valid from a day ago for 30 days. With an
    /// issuer it makes a code-signing leaf whose 29 days end before the root's, since
    /// CertificateRequest.Create refuses a validity that outlasts its issuer.
    /// </summary>
    private static X509Certificate2 CreateCertificate(string subject, X509Certificate2? issuer)
    {
        using RSA key = RSA.Create(2048);
        CertificateRequest request = new(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (issuer is null)
        {
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            return request.CreateSelfSigned(now.AddDays(-1), now.AddDays(30));
        }

        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.3")], false));
        using X509Certificate2 certificate = request.Create(issuer, now.AddDays(-1), now.AddDays(29), [1, 2, 3, 4]);
        return certificate.CopyWithPrivateKey(key);
    }
}

public sealed class FileVersionSignerVerifierTests(SignedFiles files) : IClassFixture<SignedFiles>
{
    private static (int ExitCode, string Output) RunProgram(params string[] arguments)
    {
        // The built program is started with dotnet from the test output folder, so the exit code
        // and output come from a real process.
        string program = Path.Combine(AppContext.BaseDirectory, "ZalvavelInputMonitor.dll");
        using Process process = Process.Start(new ProcessStartInfo("dotnet", [program, .. arguments]) { RedirectStandardOutput = true })!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void TheProgramVerifiesASignedFile()
    {
        (int exitCode, string output) = RunProgram("--verify-file-version-signer", files.Signed, "1.0.0.0", files.Thumbprint);
        Assert.Equal(0, exitCode);
        JsonElement result = JsonDocument.Parse(output).RootElement;
        Assert.True(result.GetProperty("verified").GetBoolean());
        Assert.Equal("verified", result.GetProperty("reason").GetString());
        Assert.Equal("1.0.0.0", result.GetProperty("fileVersion").GetString());
        Assert.Equal(files.Thumbprint, result.GetProperty("signerThumbprint").GetString());
    }

    [Fact]
    public void GivesAnExitCodeForEachFailure()
    {
        int Verify(string path, string version, string thumbprint) => FileVersionSignerVerifier.Verify(path, version, thumbprint).ExitCode;

        // Exit codes by cause: 1 for a missing file; 2 for an unsigned, untrusted or altered file;
        // 3 for another signer; 4 for another file version.
        Assert.Equal(1, Verify(files.Signed + ".missing", "1.0.0.0", files.Thumbprint));
        Assert.Equal(2, Verify(files.Unsigned, "1.0.0.0", files.Thumbprint));
        Assert.Equal(2, Verify(files.Untrusted, "1.0.0.0", files.Thumbprint));
        Assert.Equal(2, Verify(files.Changed, "1.0.0.0", files.Thumbprint));
        Assert.Equal(3, Verify(files.Signed, "1.0.0.0", new string('A', 40)));
        Assert.Equal(4, Verify(files.Signed, "1.0.0.1", files.Thumbprint));
        // Thumbprints are compared after case and spacing are normalized, so lowercase pairs such
        // as "ab cd ef" still give 0.
        Assert.Equal(0, Verify(files.Signed, "1.0.0.0", string.Join(' ', files.Thumbprint.ToLowerInvariant().Chunk(2).Select(pair => new string(pair)))));
    }

    [Fact]
    public void RefusesBadArguments()
    {
        // Malformed arguments throw instead of giving an exit code: here a relative path, a
        // three-part version and a four-character thumbprint.
        Assert.Throws<ArgumentException>(() => FileVersionSignerVerifier.Verify("signed.dll", "1.0.0.0", files.Thumbprint));
        Assert.Throws<ArgumentException>(() => FileVersionSignerVerifier.Verify(files.Signed, "1.0.0", files.Thumbprint));
        Assert.Throws<ArgumentException>(() => FileVersionSignerVerifier.Verify(files.Signed, "1.0.0.0", "ABCD"));
        // Through the program, a missing argument or a two-part version yields an exit code
        // outside 0 to 4.
        Assert.NotInRange(RunProgram("--verify-file-version-signer", files.Signed).ExitCode, 0, 4);
        Assert.NotInRange(RunProgram("--verify-file-version-signer", files.Signed, "1.0", files.Thumbprint).ExitCode, 0, 4);
    }
}
