/*
 * Creates a self-signed ECDSA server certificate for the IPPS listener that covers the local host
 * names and loopback addresses.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Wellavik.PDFTools.Printing;

/// <summary>Selbst signiertes Serverzertifikat für den IPPS-Listener.</summary>
public static class IppTlsCertificate
{
    /// <summary>Erzeugt das Zertifikat samt privatem Schlüssel für den Rechnernamen.</summary>
    public static X509Certificate2 CreateSelfSigned(string machineName)
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Uses a P-256 key with a SHA-256 signature, with the machine name as the subject.
        CertificateRequest request = new($"CN={machineName}", key, HashAlgorithmName.SHA256);
        // Lists the plain name, the mDNS ".local" name, localhost and both loopback addresses, so
        // each of these host forms matches the certificate.
        SubjectAlternativeNameBuilder names = new();
        names.AddDnsName(machineName);
        names.AddDnsName($"{machineName}.local");
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(names.Build());
        // Adds the well-known TLS server-authentication usage, marked non-critical.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        // Validity starts one day back, so a client whose clock runs slightly behind still accepts
        // the certificate; it expires three years after creation.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        using X509Certificate2 created = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(3));

        // Über PKCS#12 neu laden, damit Windows den Schlüssel nutzen kann.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
    }
}
