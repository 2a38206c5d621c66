/*
 * Implements a hybrid key exchange. A client makes a random AES-256 key and IV, encrypts each one
 * separately with the server's RSA public key using OAEP with SHA-256, and sends both as Base64.
 * The server decrypts them with its private key, and the resulting pair is what symmetric message
 * encryption works from. Both ends must use the same padding mode or decryption fails.
 */
using System.Security.Cryptography;

namespace DraneZa.Server;

/// <summary>
/// Server-side encryption for session keys
/// </summary>
public class ServerEncryption : IDisposable
{
    private readonly RSA _rsa;

    /// <summary>
    /// Exports only the public half, in SubjectPublicKeyInfo PEM form, which is the form
    /// EncryptSessionKey's ImportFromPem reads.
    /// </summary>
    public string PublicKeyPem => _rsa.ExportSubjectPublicKeyInfoPem();

    public (byte[] Key, byte[] IV) DecryptSessionKey(string encryptedKeyBase64, string encryptedIvBase64)
    {
        var encryptedKey = Convert.FromBase64String(encryptedKeyBase64);
        var encryptedIv = Convert.FromBase64String(encryptedIvBase64);

        // Key and IV are decrypted one at a time. Each must have been encrypted under this key
        // pair's public half with OAEP-SHA256, otherwise Decrypt throws CryptographicException.
        var key = _rsa.Decrypt(encryptedKey, RSAEncryptionPadding.OaepSHA256);
        var iv = _rsa.Decrypt(encryptedIv, RSAEncryptionPadding.OaepSHA256);

        return (key, iv);
    }

    public void Dispose()
    {
        _rsa.Dispose();
    }
}

/// <summary>
/// Session crypto for encrypting/decrypting messages
/// </summary>
public class SessionCrypto : IDisposable
{
    private readonly byte[] _key;
    private readonly byte[] _iv;
    private readonly Aes _aes;

    public byte[] Encrypt(byte[] plaintext)
    {
        // Builds a fresh transform per call, so no chaining state carries over between messages.
        // TransformFinalBlock handles the whole buffer, padding included, in one step.
        using var encryptor = _aes.CreateEncryptor();
        return encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length);
    }

    public byte[] Decrypt(byte[] encrypted)
    {
        using var decryptor = _aes.CreateDecryptor();
        // Expects the exact output of Encrypt under the same key and IV. A truncated or altered
        // buffer typically fails the padding check and throws CryptographicException.
        return decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
    }

    public void Dispose()
    {
        _aes.Dispose();
    }
}

/// <summary>
/// Client-side encryption helpers
/// </summary>
public static class ClientEncryptionHelper
{
    public static (byte[] Key, byte[] IV) GenerateSessionKey()
    {
        using var aes = Aes.Create();
        aes.KeySize = 256;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.GenerateKey();
        aes.GenerateIV();
        // The key is 32 bytes and the IV 16 bytes. Both are read before the using statement
        // disposes the Aes instance.
        return (aes.Key, aes.IV);
    }

    public static (string EncryptedKeyBase64, string EncryptedIvBase64) EncryptSessionKey(string rsaPublicKeyPem, byte[] key, byte[] iv)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(rsaPublicKeyPem);

        // With a 2048-bit RSA key, OAEP-SHA256 accepts at most 256 - 2*32 - 2 = 190 bytes of
        // plaintext, well above the 32-byte key and the 16-byte IV.
        var encryptedKey = rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256);
        var encryptedIv = rsa.Encrypt(iv, RSAEncryptionPadding.OaepSHA256);

        return (Convert.ToBase64String(encryptedKey), Convert.ToBase64String(encryptedIv));
    }
}
