/*
 * Stands in for the certificate an outside host serves: a self-signed certificate for 127.0.0.1
 * and localhost, made at start, whose public part is written to the path the caller names so a
 * test (or a person trying the stand-in) can trust it on this machine. The product's clients are
 * HTTPS-only and are not told to skip the check.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CloudServer;

public static class LoopbackCertificate
{
    /// <summary>
    /// A new certificate with its private key, valid from a minute ago for two days. When
    /// <paramref name="publicPath"/> is given, the certificate alone (DER) is written there.
    /// </summary>
    public static X509Certificate2 Create(string subject, string? publicPath)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={subject}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], false));

        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(2));
        // Loaded again from its PKCS#12 form, so the key is usable by the TLS stack on every OS.
        var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
        if (!string.IsNullOrWhiteSpace(publicPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(publicPath))!);
            File.WriteAllBytes(publicPath, certificate.Export(X509ContentType.Cert));
        }
        return certificate;
    }
}
