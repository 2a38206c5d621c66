/*
 * Holds one RSA key pair per instance and publishes its public half as PEM, so clients can wrap an
 * AES session key and IV for it. DecryptSessionKey reverses
 * ClientEncryptionHelper.EncryptSessionKey using the same OAEP-SHA1 padding.
 */
using System.Security.Cryptography;
using System.Text;

namespace DraneZa.Server;

/// <summary>
/// RSA key exchange for session establishment
/// </summary>
public class ServerEncryption : IDisposable
{
    private readonly RSA _rsa;
    private readonly string _publicKeyPem;

    public ServerEncryption(int keySizeBits = 2048)
    {
        _rsa = RSA.Create(keySizeBits);
        // The PEM is built once here and returned by every PublicKeyPem read.
        _publicKeyPem = ExportPublicKeyPem();
    }

    public string PublicKeyPem => _publicKeyPem;

    /// <summary>
    /// Invalid base64 throws FormatException, and data wrapped for another key or padding throws
    /// CryptographicException; neither is caught here.
    /// </summary>
    public (byte[] key, byte[] iv) DecryptSessionKey(string encryptedKeyBase64, string encryptedIvBase64)
    {
        var encryptedKey = Convert.FromBase64String(encryptedKeyBase64);
        var encryptedIv = Convert.FromBase64String(encryptedIvBase64);

        var key = _rsa.Decrypt(encryptedKey, RSAEncryptionPadding.OaepSHA1);
        var iv = _rsa.Decrypt(encryptedIv, RSAEncryptionPadding.OaepSHA1);

        return (key, iv);
    }

    private string ExportPublicKeyPem()
    {
        var publicKeyBytes = _rsa.ExportSubjectPublicKeyInfo();
        var base64 = Convert.ToBase64String(publicKeyBytes);

        var pem = new StringBuilder();
        pem.AppendLine("-----BEGIN PUBLIC KEY-----");
        // Wraps the base64 text at 64 characters per line; the last line takes the remainder.
        for (int i = 0; i < base64.Length; i += 64)
        {
            pem.AppendLine(base64.Substring(i, Math.Min(64, base64.Length - i)));
        }
        pem.AppendLine("-----END PUBLIC KEY-----");

        return pem.ToString();
    }

    public void Dispose() => _rsa.Dispose();
}
