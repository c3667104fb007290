/*
 * Recovers a box quantity from an encrypted device payload. TryResolve checks the payload's fields
 * and recomputes the expected IV from configurationID and device12nc, requiring an exact match. It
 * then decrypts the box ciphertext through the injected IAesCryptoService and passes the plaintext
 * to TryParseBoxQuantity. Every failure, whether returned or thrown, yields false with boxQuantity
 * at 0.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using FeaturesConfiguration;

namespace WorkflowAPI.Security
{
    public sealed class BoxQuantityResolver : IBoxQuantityResolver
    {
        /// <summary>
        /// Accepts the key and the number with or without quotes and with any spaces around the
        /// colon, so {"boxQuantity": "12"} and boxQuantity:12 both capture "12"; only digits are
        /// captured, so a sign never enters group 1.
        /// </summary>
        private static readonly Regex BoxQuantityPattern = new Regex(
            "\"?boxQuantity\"?\\s*:\\s*\"?(\\d+)\"?",
            RegexOptions.Compiled);

        private readonly IAesCryptoService _aes;

        public BoxQuantityResolver(IAesCryptoService aes)
        {
            _aes = aes ?? throw new ArgumentNullException(nameof(aes));
        }

        public bool TryResolve(DevicePayloadToDCSWithToken dcf, out int boxQuantity)
        {
            // Set before any check so that every false return, including the catch, leaves the
            // caller holding 0.
            boxQuantity = 0;

            // All eight values must be present; a missing one gives a plain false rather than an
            // exception.
            if (dcf == null
                || dcf.productionSettings == null
                || dcf.productionSettings.box == null
                || string.IsNullOrEmpty(dcf.productionSettings.box.ciphertext)
                || string.IsNullOrEmpty(dcf.iv)
                || string.IsNullOrEmpty(dcf.device12nc)
                || dcf.metadata == null
                || string.IsNullOrEmpty(dcf.metadata.configurationID))
            {
                return false;
            }

            try
            {
                // Guard against a mismatched IV/configurationID/12NC triple.
                string expectedIv = DeriveIvBase64(dcf.metadata.configurationID, dcf.device12nc);
                // The comparison is ordinal on the Base64 text, so an IV with the same bytes but
                // encoded differently still fails.
                if (!string.Equals(expectedIv, dcf.iv, StringComparison.Ordinal))
                {
                    return false;
                }

                // Decrypt takes both ciphertext and IV as Base64; invalid Base64 throws and ends
                // in the catch below.
                string plaintext = _aes.Decrypt(dcf.productionSettings.box.ciphertext, dcf.iv);
                if (string.IsNullOrEmpty(plaintext))
                {
                    return false;
                }

                return TryParseBoxQuantity(plaintext, out boxQuantity);
            }
            catch (Exception)
            {
                // Any crypto/parse failure is treated as "box not provided".
                return false;
            }
        }

        /// <summary>
        /// Tries the key pattern first, then the whole cleaned string, so a bare "7" yields 7; if
        /// the pattern matches but its digits overflow int, the result is false with no fallback.
        /// </summary>
        internal static bool TryParseBoxQuantity(string plaintext, out int boxQuantity)
        {
            boxQuantity = 0;

            // Plaintext may carry NUL/trailing-space padding; scrub it before any parse attempt.
            string cleaned = plaintext.TrimEnd('\0').Trim();

            Match match = BoxQuantityPattern.Match(cleaned);
            if (match.Success)
            {
                return int.TryParse(
                    match.Groups[1].Value,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out boxQuantity);
            }

            // Fallback: the decrypted value may be a bare integer that
            // isn't wrapped in JSON key/quotes.
            return int.TryParse(cleaned, NumberStyles.Integer, CultureInfo.InvariantCulture, out boxQuantity);
        }

        /// <summary>
        /// Hashes configurationId, one space and device12nc as UTF-8 with SHA-256 and keeps the
        /// first 16 bytes, one AES block, so the result is always 24 Base64 characters ending in
        /// "==".
        /// </summary>
        internal static string DeriveIvBase64(string configurationId, string device12nc)
        {
            byte[] concatenated = Encoding.UTF8.GetBytes(configurationId + " " + device12nc);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] first16 = new byte[16];
                Buffer.BlockCopy(sha.ComputeHash(concatenated), 0, first16, 0, 16);
                return Convert.ToBase64String(first16);
            }
        }
    }
}
