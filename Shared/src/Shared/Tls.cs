using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared;

/// <summary>
/// TLS yardımcıları: self-signed sertifika üretimi, pfx yükleme, fingerprint hesaplama
/// ve fingerprint pinlemeli istemci/sunucu handshake'i.
/// </summary>
public static class Tls
{
    /// <summary>
    /// ECDSA P-256 anahtarlı, 20 yıl geçerli self-signed sunucu sertifikası üretip .pfx baytı döner.
    /// NotBefore saat farkına karşı 1 gün geri çekilir.
    /// </summary>
    public static byte[] CreateSelfSignedPfx(string commonName)
    {
        // A P-256 key is paired with SHA-256 signing in the request below.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(
            $"CN={commonName}",
            ecdsa,
            HashAlgorithmName.SHA256);
        // Marked as an end-entity certificate, not a CA, with the key limited to signatures for
        // server authentication.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(
            certificateAuthority: false, hasPathLengthConstraint: false, pathLengthConstraint: 0, critical: false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature, critical: false));
        // This OID is serverAuth.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") /* serverAuth */ }, critical: false));

        using var cert = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
        // The pfx is exported without a password; LoadPfx loads it with a null password to match.
        return cert.Export(X509ContentType.Pfx);
    }

    /// <summary>
    /// Pfx'i <see cref="X509KeyStorageFlags.Exportable"/> ile yükler.
    /// </summary>
    public static X509Certificate2 LoadPfx(byte[] pfx)
        => new X509Certificate2(pfx, (string?)null, X509KeyStorageFlags.Exportable);

    /// <summary>Sertifikanın ham DER verisi üzerinden SHA-256, hex gösterimi.</summary>
    public static string Fingerprint(X509Certificate cert)
        => Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));

    /// <summary>64 hex karakter kontrolü.</summary>
    public static bool IsValidFingerprint(string? fp)
        => fp is { Length: 64 } && fp.ToCharArray().All(Uri.IsHexDigit);

    /// <summary>"AB12 CD34" şeklinde 4'erli gruplanmış okunabilir gösterim.</summary>
    public static string FormatFingerprint(string fp)
        => string.Join(" ", Enumerable.Range(0, fp.Length / 4).Select(i => fp.Substring(i * 4, 4)));

    /// <summary>
    /// Sunucu tarafı TLS sarmalayıcısı. <paramref name="inner"/> SslStream dispose edilince
    /// birlikte dispose edilir. İstemci sertifikası istenmez; TLS 1.2 ve 1.3 kabul edilir.
    /// </summary>
    public static async Task<SslStream> AuthenticateServerAsync(
        Stream inner, X509Certificate2 certificate, CancellationToken ct)
    {
        // With leaveInnerStreamOpen false, disposing the SslStream also closes the inner stream.
        var ssl = new SslStream(inner, leaveInnerStreamOpen: false);
        try
        {
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = certificate,
                ClientCertificateRequired = false,
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12
                    | System.Security.Authentication.SslProtocols.Tls13,
            }, ct);
            return ssl;
        }
        catch
        {
            // A failed handshake disposes the SslStream, and with it the inner stream, before the
            // original exception is rethrown.
            await ssl.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// İstemci tarafı TLS sarmalayıcısı. <paramref name="pinnedFingerprint"/> null ise sertifika
    /// zinciri hatasız olmalı; değilse sertifikanın fingerprint'i buna eşit olmalı.
    /// Doğrulama reddedilirse görülen fingerprint ile <see cref="CertificateTrustException"/> fırlatılır.
    /// Windows 10 öncesinde yalnızca TLS 1.2, diğerlerinde TLS 1.2 ve 1.3 kullanılır.
    /// </summary>
    public static async Task<SslStream> AuthenticateClientAsync(
        Stream inner, string targetHost, string? pinnedFingerprint, CancellationToken ct)
    {
        // Set inside the validation callback so the catch filter can report which certificate was
        // presented, even when it was rejected.
        string? seenFingerprint = null;
        var ssl = new SslStream(inner, leaveInnerStreamOpen: false);
        try
        {
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = targetHost,
                EnabledSslProtocols = OperatingSystem.IsWindows() && !OperatingSystem.IsWindowsVersionAtLeast(10)
                    ? System.Security.Authentication.SslProtocols.Tls12
                    : System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
                RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                {
                    // With no certificate, seenFingerprint stays null, so the general catch
                    // rethrows the original AuthenticationException.
                    if (cert is null) return false;
                    seenFingerprint = Fingerprint(cert);
                    // Without a pin, normal chain and host-name validation decides. With a pin,
                    // chain errors are ignored and only the hash must match, which lets
                    // self-signed certificates through. The comparison ignores case because
                    // Fingerprint returns uppercase hex.
                    return pinnedFingerprint is null
                        ? errors == SslPolicyErrors.None
                        : string.Equals(seenFingerprint, pinnedFingerprint, StringComparison.OrdinalIgnoreCase);
                },
            }, ct);
            return ssl;
        }
        catch (System.Security.Authentication.AuthenticationException) when (seenFingerprint is not null)
        {
            // Only reached after the callback saw a certificate. isMismatch is true exactly when a
            // pin was supplied.
            await ssl.DisposeAsync();
            throw new CertificateTrustException(seenFingerprint, isMismatch: pinnedFingerprint is not null);
        }
        catch
        {
            await ssl.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// TCP bağlantısı kurup üzerine istemci TLS handshake'i yapar. Hata olursa TcpClient dispose edilir.
    /// </summary>
    public static async Task<(TcpClient Client, SslStream Ssl)> ConnectToServerAsync(
        string host, int port, string? pinnedFingerprint, CancellationToken ct)
    {
        // An IP literal gets a socket of its own address family; host names use the name-based
        // ConnectAsync overload.
        var client = System.Net.IPAddress.TryParse(host, out var literalAddress)
            ? new TcpClient(literalAddress.AddressFamily)
            : new TcpClient();
        try
        {
            if (literalAddress is not null) await client.ConnectAsync(literalAddress, port, ct);
            else await client.ConnectAsync(host, port, ct);
            NetUtil.ConfigureSocket(client.Client);
            // The original host string, IP literal or not, becomes TargetHost.
            var ssl = await AuthenticateClientAsync(client.GetStream(), host, pinnedFingerprint, ct);
            return (client, ssl);
        }
        catch
        {
            // This covers connect and handshake failures. The SslStream was already disposed
            // inside AuthenticateClientAsync.
            client.Dispose();
            throw;
        }
    }
}

/// <summary>
/// Sunucu sertifikası doğrulanamadığında fırlatılır; görülen fingerprint ve pinlenmiş
/// değerle uyuşmazlık olup olmadığı taşınır.
/// </summary>
public class CertificateTrustException(string fingerprint, bool isMismatch)
    : Exception(isMismatch
        ? $"Sunucunun güvenlik sertifikası değişmiş! Bağlantı güvenli olmayabilir."
        : $"Sunucunun güvenlik sertifikası henüz onaylanmadı.")
{
    /// <summary>
    /// Uppercase hex from Tls.Fingerprint, 64 characters.
    /// </summary>
    public string Fingerprint { get; } = fingerprint;
    /// <summary>
    /// False when no pin was given and chain validation failed; true when a pin did not match.
    /// </summary>
    public bool IsMismatch { get; } = isMismatch;
}
