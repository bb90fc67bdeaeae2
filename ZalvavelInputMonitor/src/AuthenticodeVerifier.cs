using System.Formats.Asn1;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Zalvavel.InputMonitor;

/// <summary>
/// Checks a PE file's Authenticode signature the way Windows trusts one, in managed code so that it
/// runs on every platform. The thumbprint is set whenever a signer could be read, trusted or not.
/// </summary>
internal static class AuthenticodeVerifier
{
    private const string SpcIndirectDataContent = "1.3.6.1.4.1.311.2.1.4";
    private const string CodeSigning = "1.3.6.1.5.5.7.3.3";

    internal sealed record AuthenticodeResult(bool Trusted, string? SignerThumbprint);

    public static AuthenticodeResult Verify(string path)
    {
        byte[] file = File.ReadAllBytes(path);
        int checksumOffset, directoryOffset, tableOffset, tableLength;
        SignedCms signedCms = new();
        try
        {
            using PEReader reader = new(new MemoryStream(file));
            PEHeader header = reader.PEHeaders.PEHeader ?? throw new BadImageFormatException();
            // The checksum and the certificate table's directory entry sit at fixed offsets in the
            // optional header, whose data directories start 16 bytes later in PE32+.
            checksumOffset = reader.PEHeaders.PEHeaderStartOffset + 64;
            directoryOffset = reader.PEHeaders.PEHeaderStartOffset + (header.Magic == PEMagic.PE32Plus ? 144 : 128);
            // The certificate table's address is a file offset; its WIN_CERTIFICATE header is 8 bytes.
            tableOffset = header.CertificateTableDirectory.RelativeVirtualAddress;
            tableLength = header.CertificateTableDirectory.Size;
            if (tableLength <= 8)
            {
                return new AuthenticodeResult(false, null);
            }

            int certificateLength = BitConverter.ToInt32(file, tableOffset);
            signedCms.Decode(file.AsSpan(tableOffset + 8, certificateLength - 8));
        }
        catch (Exception exception) when (exception is BadImageFormatException or CryptographicException or ArgumentException)
        {
            return new AuthenticodeResult(false, null);
        }

        SignerInfo signer = signedCms.SignerInfos[0];
        X509Certificate2? certificate = signer.Certificate;
        if (certificate is null)
        {
            return new AuthenticodeResult(false, null);
        }

        try
        {
            signer.CheckSignature(verifySignatureOnly: true);
            return new AuthenticodeResult(
                signedCms.ContentInfo.ContentType.Value == SpcIndirectDataContent
                && HashMatches(signedCms.ContentInfo.Content, file, checksumOffset, directoryOffset, tableOffset, tableLength)
                && ChainIsTrusted(certificate, signedCms.Certificates),
                certificate.Thumbprint);
        }
        catch (Exception exception) when (exception is CryptographicException or AsnContentException)
        {
            return new AuthenticodeResult(false, certificate.Thumbprint);
        }
    }

    private static bool HashMatches(byte[] content, byte[] file, int checksumOffset, int directoryOffset, int tableOffset, int tableLength)
    {
        // SpcIndirectDataContent ::= SEQUENCE { data, messageDigest DigestInfo }.
        AsnReader indirectData = new AsnReader(content, AsnEncodingRules.DER).ReadSequence();
        indirectData.ReadEncodedValue();
        AsnReader digestInfo = indirectData.ReadSequence();
        string algorithm = digestInfo.ReadSequence().ReadObjectIdentifier();
        byte[] expected = digestInfo.ReadOctetString();

        // The hash leaves out the checksum, the certificate table's directory entry and the table.
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.FromOid(algorithm));
        hash.AppendData(file, 0, checksumOffset);
        hash.AppendData(file, checksumOffset + 4, directoryOffset - checksumOffset - 4);
        hash.AppendData(file, directoryOffset + 8, tableOffset - directoryOffset - 8);
        hash.AppendData(file, tableOffset + tableLength, file.Length - tableOffset - tableLength);
        return CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), expected);
    }

    private static bool ChainIsTrusted(X509Certificate2 certificate, X509Certificate2Collection certificates)
    {
        using X509Chain chain = new();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.ApplicationPolicy.Add(new Oid(CodeSigning));
        chain.ChainPolicy.ExtraStore.AddRange(certificates);
        return chain.Build(certificate);
    }
}
