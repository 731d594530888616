/*
 * Checks that Load keeps an existing certificate, returns the SHA-256 of the PEM body, and makes a
 * new certificate once the key file is gone.
 */
using System.Security.Cryptography;

public class HostCertificateTests
{
    [Fact]
    public void KeepsTheCertificateAndReportsTheHashOfItsDer()
    {
        var folder = Ui.NewFolder();
        var fingerprint = HostCertificate.Load(folder, ["192.168.1.20"]);
        // The second call passes another address, yet the fingerprint matches because the existing
        // files are kept.
        Assert.Equal(fingerprint, HostCertificate.Load(folder, ["10.0.0.5"]));
        var pem = File.ReadAllText(Path.Combine(folder, "cert.pem"));
        var base64 = string.Concat(pem.Split('\n').Where(line => !line.StartsWith("-----")).Select(line => line.Trim()));
        // BitConverter gives dash-separated upper-case hex, so removing the dashes matches Load's
        // format.
        Assert.Equal(BitConverter.ToString(SHA256.Create().ComputeHash(Convert.FromBase64String(base64))).Replace("-", ""), fingerprint);
    }

    [Fact]
    public void AMissingKeyMakesANewPair()
    {
        var folder = Ui.NewFolder();
        var fingerprint = HostCertificate.Load(folder, ["192.168.1.20"]);
        File.Delete(Path.Combine(folder, "key.pem"));
        Assert.NotEqual(fingerprint, HostCertificate.Load(folder, ["192.168.1.20"]));
        Assert.True(File.Exists(Path.Combine(folder, "key.pem")));
    }
}
