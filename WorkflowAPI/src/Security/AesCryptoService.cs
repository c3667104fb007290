using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WorkflowAPI.Security
{
    /// <summary>
    /// AES decryption of single-block ciphertexts.
    ///
    /// Parameters:
    ///   - Cipher:             AES
    ///   - Key size:           128 bits (16-byte key, Base64)
    ///   - Mode:               CBC
    ///   - Padding:            None  (callers pass exactly-one-block plaintexts)
    ///   - Output charset:     UTF-8
    /// </summary>
    public sealed class AesCryptoService : IAesCryptoService
    {
        /// <summary>
        /// This always holds exactly 16 bytes once a constructor returns, and nothing reassigns it.
        /// </summary>
        private readonly byte[] _key;

        /// <summary>
        /// Creates a service using the built-in default Base64 key.
        /// </summary>
        public AesCryptoService() : this("<BASE64_AES_KEY>")
        {
        }

        /// <summary>
        /// Creates a service using a caller-supplied Base64-encoded AES key.
        /// </summary>
        /// <param name="keyBase64">16-byte AES key encoded as Base64.</param>
        public AesCryptoService(string keyBase64)
        {
            // A null, empty or whitespace key fails at construction, so a bad configuration
            // surfaces before any Decrypt call.
            if (string.IsNullOrWhiteSpace(keyBase64))
            {
                throw new InvalidOperationException("AES key is not configured.");
            }

            try
            {
                _key = Convert.FromBase64String(keyBase64);
            }
            catch (FormatException ex)
            {
                throw new InvalidOperationException("AES key is not a valid Base64 string.", ex);
            }

            // AES also accepts 24- or 32-byte keys. This class allows only 128 bits, matching the
            // KeySize set in Decrypt.
            if (_key.Length != 16)
            {
                throw new InvalidOperationException("AES key must be exactly 16 bytes (128 bits).");
            }
        }

        /// <inheritdoc />
        public string Decrypt(string ciphertextBase64, string ivBase64)
        {
            if (string.IsNullOrEmpty(ciphertextBase64))
            {
                throw new ArgumentException("Ciphertext must be provided.", nameof(ciphertextBase64));
            }

            if (string.IsNullOrEmpty(ivBase64))
            {
                throw new ArgumentException("IV must be provided.", nameof(ivBase64));
            }

            // Malformed Base64 throws FormatException straight to the caller. Unlike the key, it
            // is not wrapped.
            byte[] ciphertext = Convert.FromBase64String(ciphertextBase64);
            byte[] iv = Convert.FromBase64String(ivBase64);

            if (iv.Length != 16) // AES block size
            {
                throw new InvalidOperationException("AES IV must be exactly 16 bytes.");
            }

            using (Aes aes = Aes.Create("AesManaged"))
            {
                // KeySize must be set before Key, because setting KeySize discards any key already
                // assigned.
                aes.KeySize = 128; 
                aes.Mode = CipherMode.CBC;
                // With no padding, the ciphertext length must be a multiple of 16 bytes, or
                // reading the stream throws CryptographicException.
                aes.Padding = PaddingMode.None; 
                aes.Key = _key;
                aes.IV = iv;

                // Bytes that are not valid UTF-8 become U+FFFD instead of throwing. A wrong key
                // therefore yields unreadable text, not an exception.
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                using (MemoryStream msDecrypt = new MemoryStream(ciphertext))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (StreamReader reader = new StreamReader(csDecrypt, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false)))
                {
                    string plaintext = reader.ReadToEnd();

                    // With PaddingMode.None the decoded block is the raw encrypted message;
                    // strip any NUL padding the producer left at the end so the resolver
                    // can run its regex against a clean string.
                    return plaintext.TrimEnd('\0');
                }
            }
        }
    }
}
