/*
 * Protects session messages with AES-CBC plus an HMAC-SHA256 tag, and provides the client-side
 * helpers that create and RSA-wrap the session key. Encrypt produces IV, tag and then ciphertext.
 * Decrypt splits the same layout and checks the tag over IV and ciphertext before decrypting,
 * returning null instead of throwing on the failures it handles.
 * ClientEncryptionHelper.GenerateSessionKey supplies the 32-byte key and 16-byte IV the
 * constructor accepts, and EncryptSessionKey wraps them for ServerEncryption.DecryptSessionKey.
 */
using System.Security.Cryptography;

namespace DraneZa.Server;

/// <summary>
/// Handles AES-256-CBC encryption/decryption for a session.
/// HMAC-SHA256 for authentication. Thread-safe for concurrent operations.
/// </summary>
public class SessionCrypto : IDisposable
{
    private readonly byte[] _key;
    /// <summary>
    /// Serializes Encrypt calls on one instance; Decrypt does not take it and builds its own Aes
    /// and HMAC objects on each call.
    /// </summary>
    private readonly object _lock = new();

    public SessionCrypto(byte[] key, byte[] iv)
    {
        if (key.Length != 32) throw new ArgumentException("Key musí být 32 bajtů pro AES-256");
        if (iv.Length != 16) throw new ArgumentException("IV musí být 16 bajtů pro AES-CBC");

        // Stores the caller's array reference, so Dispose clears the caller's bytes too.
        _key = key;
    }

    public byte[] Encrypt(byte[] plaintext)
    {
        lock (_lock)
        {
            using var aes = Aes.Create();
            aes.Key = _key;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            // A fresh random IV per message, carried in the output, so identical plaintexts give
            // different ciphertexts.
            aes.GenerateIV();

            byte[] ciphertext;
            using (var encryptor = aes.CreateEncryptor())
            {
                ciphertext = encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length);
            }

            // HMAC over IV+ciphertext
            byte[] hmac;
            using (var hmacSha = new HMACSHA256(_key))
            {
                var hmacInput = new byte[aes.IV.Length + ciphertext.Length];
                Buffer.BlockCopy(aes.IV, 0, hmacInput, 0, aes.IV.Length);
                Buffer.BlockCopy(ciphertext, 0, hmacInput, aes.IV.Length, ciphertext.Length);
                hmac = hmacSha.ComputeHash(hmacInput);
            }

            // Format: IV(16) + HMAC(32) + ciphertext
            var result = new byte[16 + 32 + ciphertext.Length];
            // Layout example: a 20-byte plaintext pads to 32 bytes of ciphertext, giving 16 + 32 +
            // 32 = 80 bytes.
            Buffer.BlockCopy(aes.IV, 0, result, 0, 16);
            Buffer.BlockCopy(hmac, 0, result, 16, 32);
            Buffer.BlockCopy(ciphertext, 0, result, 48, ciphertext.Length);

            return result;
        }
    }

    public byte[]? Decrypt(byte[] encrypted)
    {
        // Anything shorter cannot hold both IV and tag, so it is rejected without throwing.
        if (encrypted.Length < 48) return null; // Minimum: IV(16) + HMAC(32)

        try
        {
            var iv = new byte[16];
            var hmac = new byte[32];
            var ciphertext = new byte[encrypted.Length - 48];

            Buffer.BlockCopy(encrypted, 0, iv, 0, 16);
            Buffer.BlockCopy(encrypted, 16, hmac, 0, 32);
            Buffer.BlockCopy(encrypted, 48, ciphertext, 0, ciphertext.Length);

            // Verify HMAC
            byte[] computedHmac;
            using (var hmacSha = new HMACSHA256(_key))
            {
                var hmacInput = new byte[16 + ciphertext.Length];
                Buffer.BlockCopy(iv, 0, hmacInput, 0, 16);
                Buffer.BlockCopy(ciphertext, 0, hmacInput, 16, ciphertext.Length);
                computedHmac = hmacSha.ComputeHash(hmacInput);
            }

            // Constant-time comparison; it runs before decryption, so a message whose tag fails is
            // never passed to the CBC decryptor.
            if (!CryptographicOperations.FixedTimeEquals(hmac, computedHmac))
            {
                return null; // HMAC verification failed
            }

            using var aes = Aes.Create();
            aes.Key = _key;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var decryptor = aes.CreateDecryptor();
            return decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Zeroes the key bytes in place.
    /// </summary>
    public void Dispose()
    {
        // Clear key material from memory
        Array.Clear(_key, 0, _key.Length);
    }
}

/// <summary>
/// Session key exchange helper - handles RSA key wrapping for client encryption
/// </summary>
public static class ClientEncryptionHelper
{
    /// <summary>
    /// Random key and IV from the system cryptographic generator, sized to pass the SessionCrypto
    /// constructor checks.
    /// </summary>
    public static (byte[] key, byte[] iv) GenerateSessionKey()
    {
        var key = RandomNumberGenerator.GetBytes(32); // AES-256
        var iv = RandomNumberGenerator.GetBytes(16);  // AES-CBC
        return (key, iv);
    }

    /// <summary>
    /// Each value is wrapped separately with OAEP-SHA1, the padding DecryptSessionKey expects. The
    /// PEM must be a public key block such as PublicKeyPem produces.
    /// </summary>
    public static (string encryptedKeyBase64, string encryptedIvBase64) EncryptSessionKey(
        string rsaPublicKeyPem, byte[] key, byte[] iv)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(rsaPublicKeyPem);

        var encryptedKey = rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA1);
        var encryptedIv = rsa.Encrypt(iv, RSAEncryptionPadding.OaepSHA1);

        return (Convert.ToBase64String(encryptedKey), Convert.ToBase64String(encryptedIv));
    }
}
