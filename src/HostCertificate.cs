/*
 * Creates and keeps a self-signed P-256 ECDSA certificate with its PKCS#8 private key as PEM
 * files, and reports the certificate's SHA-256 fingerprint. Load calls Create only when a file is
 * missing. It then reads the first PEM block of cert.pem and hashes its decoded bytes. Create
 * signs the certificate with its own key and hands each encoding to Write.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO.Pem;
using Org.BouncyCastle.X509;

static class HostCertificate
{
    /// <summary>
    /// Keeps the service's self-signed certificate as cert.pem and key.pem in the folder, making both
    /// when either is missing, and returns the SHA-256 of the certificate's DER bytes as upper-case hex.
    /// Existing files are kept, so the fingerprint that phones pair against stays the same.
    /// </summary>
    public static string Load(string directory, string[] addresses)
    {
        var certPath = Path.Combine(directory, "cert.pem");
        var keyPath = Path.Combine(directory, "key.pem");
        // If either file is missing, both are made again, so a leftover cert.pem is never paired
        // with a new key. The addresses are used only here, so later calls that pass other
        // addresses keep the old certificate and fingerprint.
        if (!File.Exists(certPath) || !File.Exists(keyPath)) Create(certPath, keyPath, addresses);
        using var reader = new StreamReader(certPath);
        // ReadPemObject returns the base64-decoded body of the first block, so the hash covers the
        // DER bytes and not the PEM text. The 32-byte digest becomes 64 upper-case hex digits.
        return Convert.ToHexString(SHA256.HashData(new PemReader(reader).ReadPemObject().Content));
    }

    static void Create(string certPath, string keyPath, string[] addresses)
    {
        var random = new SecureRandom();
        var keys = new ECKeyPairGenerator();
        keys.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, random));
        AsymmetricCipherKeyPair pair = keys.GenerateKeyPair();
        var name = new X509Name("CN=MobileRemote");
        var generator = new X509V3CertificateGenerator();
        // BigInteger(128, random) can be zero, so adding one keeps the serial positive.
        generator.SetSerialNumber(new BigInteger(128, random).Add(BigInteger.One));
        generator.SetIssuerDN(name);
        generator.SetSubjectDN(name);
        // Starting validity a day before now lets a client whose clock runs slightly behind still
        // accept the certificate.
        generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        generator.SetNotAfter(DateTime.UtcNow.AddYears(10));
        generator.SetPublicKey(pair.Public);
        // Each address becomes an IP-address entry in the subject alternative name, not a DNS
        // name.
        generator.AddExtension(X509Extensions.SubjectAlternativeName, false,
            new GeneralNames(addresses.Select(address => new GeneralName(GeneralName.IPAddress, address)).ToArray()));
        var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", pair.Private, random));
        // The key is written before the certificate, so if writing cert.pem fails, the next Load
        // finds it missing and makes both files again.
        Write(keyPath, new PemObject("PRIVATE KEY", PrivateKeyInfoFactory.CreatePrivateKeyInfo(pair.Private).GetEncoded()));
        Write(certPath, new PemObject("CERTIFICATE", certificate.GetEncoded()));
    }

    static void Write(string path, PemObject pem)
    {
        using var writer = new StreamWriter(path);
        new PemWriter(writer).WriteObject(pem);
    }
}
