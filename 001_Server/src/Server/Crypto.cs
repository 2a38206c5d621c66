/*
 * Sets up a hybrid handshake. The server creates an RSA key pair and publishes the public half as
 * PEM. The client makes a random AES key and IV, encrypts each with RSA-OAEP-SHA256 and sends both
 * as base64. The server decrypts them and builds a SessionCrypto, which then encrypts and decrypts
 * whole messages with AES-CBC and PKCS7 padding under that one key and IV. Both sides must use the
 * same OAEP padding, or decryption throws.
 */
using System.Security.Cryptography;
using System.Text;

namespace DraneZa.Server;

public class ServerEncryption : IDisposable
{
    private readonly RSA _rsa;
    private readonly string _publicKeyPem;

    public string PublicKeyPem => _publicKeyPem;

    /// <summary>
    /// A fresh key pair is generated for each instance, so keys that clients encrypted for a
    /// previous instance cannot be decrypted.
    /// </summary>
    public ServerEncryption(int rsaKeySize = 2048)
    {
        _rsa = RSA.Create(rsaKeySize);
        _publicKeyPem = _rsa.ExportRSAPublicKeyPem();
    }

    /// <summary>
    /// Invalid base64 throws FormatException, and ciphertext not made for this key throws
    /// CryptographicException. Neither is caught here.
    /// </summary>
    public (byte[] sessionKey, byte[] iv) DecryptSessionKey(string encryptedKeyBase64, string encryptedIvBase64)
    {
        var encryptedKey = Convert.FromBase64String(encryptedKeyBase64);
        var encryptedIv = Convert.FromBase64String(encryptedIvBase64);

        var sessionKey = _rsa.Decrypt(encryptedKey, RSAEncryptionPadding.OaepSHA256);
        var iv = _rsa.Decrypt(encryptedIv, RSAEncryptionPadding.OaepSHA256);

        return (sessionKey, iv);
    }

    public void Dispose()
    {
        _rsa.Dispose();
    }
}

public class SessionCrypto : IDisposable
{
    private readonly Aes _aes;

    public SessionCrypto(byte[] key, byte[] iv)
    {
        _aes = Aes.Create();
        // Aes accepts 16, 24 or 32 byte keys and a 16 byte IV; other lengths throw here.
        _aes.Key = key;
        _aes.IV = iv;
        _aes.Mode = CipherMode.CBC;
        _aes.Padding = PaddingMode.PKCS7;
    }

    /// <summary>
    /// Padding is always added, so the output is the input rounded up to the next 16-byte block: 16
    /// bytes in gives 32 out.
    /// </summary>
    public byte[] Encrypt(byte[] plaintext)
    {
        using var encryptor = _aes.CreateEncryptor();
        return encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length);
    }

    public byte[] Decrypt(byte[] encrypted)
    {
        using var decryptor = _aes.CreateDecryptor();
        // A wrong key, a wrong IV or truncated input usually shows up as invalid padding and
        // throws CryptographicException.
        return decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
    }

    public void Dispose()
    {
        _aes.Dispose();
    }
}

// Client-side helper (for documentation)
public static class ClientEncryptionHelper
{
    public static (byte[] sessionKey, byte[] iv) GenerateSessionKey()
    {
        using var rng = RandomNumberGenerator.Create();
        // 32 bytes selects AES-256, and the 16-byte IV matches the AES block size.
        var sessionKey = new byte[32];
        var iv = new byte[16];
        rng.GetBytes(sessionKey);
        rng.GetBytes(iv);
        return (sessionKey, iv);
    }

    public static (string encKeyBase64, string encIvBase64) EncryptSessionKey(
        string rsaPublicKeyPem, byte[] key, byte[] iv)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(rsaPublicKeyPem.ToCharArray());

        var encKey = rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256);
        var encIv = rsa.Encrypt(iv, RSAEncryptionPadding.OaepSHA256);

        return (Convert.ToBase64String(encKey), Convert.ToBase64String(encIv));
    }
}
