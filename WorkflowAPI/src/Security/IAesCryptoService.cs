namespace WorkflowAPI.Security
{
    public interface IAesCryptoService
    {
        /// <summary>
        /// Decrypts a Base64 ciphertext with a Base64 IV and returns the UTF-8 plaintext.
        /// </summary>
        string Decrypt(string ciphertextBase64, string ivBase64);
    }
}
