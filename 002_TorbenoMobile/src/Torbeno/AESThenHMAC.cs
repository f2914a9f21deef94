using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Torbeno
{
    /// <summary>
    /// Authenticated encryption with a password: AES-256-CBC (PKCS7), then HMAC-SHA256 over all
    /// bytes before the tag. Message layout (Base64 as text): [non-secret payload] [crypt salt 8 B]
    /// [auth salt 8 B] [IV 16 B] [cipher text] [tag 32 B]; the AES and HMAC keys are derived from
    /// the password and their salt with PBKDF2 (HMAC-SHA1, 10000 iterations, 256 bit).
    /// </summary>
    public static class AESThenHMAC
    {
        private const int BlockBitSize = 128;
        private const int KeyBitSize = 256;
        private const int SaltBitSize = 64;
        private const int Iterations = 10000;
        private const int MinPasswordLength = 12;

        /// <summary>
        /// Returns the UTF-8 text of the message, or null when its tag does not match (wrong
        /// password or altered message). Text that is no Base64 throws FormatException.
        /// </summary>
        public static string SimpleDecryptWithPassword(string encryptedMessage, string password, int nonSecretPayloadLength = 0)
        {
            if (string.IsNullOrWhiteSpace(encryptedMessage))
            {
                throw new ArgumentException("Encrypted Message Required!", "encryptedMessage");
            }

            var plainText = DecryptWithPassword(Convert.FromBase64String(encryptedMessage), password, nonSecretPayloadLength);
            return plainText == null ? null : Encoding.UTF8.GetString(plainText);
        }

        private static byte[] DecryptWithPassword(byte[] encryptedMessage, string password, int nonSecretPayloadLength)
        {
            if (string.IsNullOrWhiteSpace(password) || password.Length < MinPasswordLength)
            {
                throw new ArgumentException(string.Format("Must have a password of at least {0} characters!", MinPasswordLength), "password");
            }
            if (encryptedMessage == null || encryptedMessage.Length == 0)
            {
                throw new ArgumentException("Encrypted Message Required!", "encryptedMessage");
            }

            var saltLength = SaltBitSize / 8;
            if (encryptedMessage.Length < nonSecretPayloadLength + 2 * saltLength)
            {
                return null;
            }
            var cryptSalt = new byte[saltLength];
            var authSalt = new byte[saltLength];
            Array.Copy(encryptedMessage, nonSecretPayloadLength, cryptSalt, 0, saltLength);
            Array.Copy(encryptedMessage, nonSecretPayloadLength + saltLength, authSalt, 0, saltLength);

            var cryptKey = Rfc2898DeriveBytes.Pbkdf2(password, cryptSalt, Iterations, HashAlgorithmName.SHA1, KeyBitSize / 8);
            var authKey = Rfc2898DeriveBytes.Pbkdf2(password, authSalt, Iterations, HashAlgorithmName.SHA1, KeyBitSize / 8);

            return SimpleDecrypt(encryptedMessage, cryptKey, authKey, nonSecretPayloadLength + 2 * saltLength);
        }

        private static byte[] SimpleDecrypt(byte[] encryptedMessage, byte[] cryptKey, byte[] authKey, int nonSecretPayloadLength)
        {
            using (var hmac = new HMACSHA256(authKey))
            {
                var tagLength = hmac.HashSize / 8;
                var ivLength = BlockBitSize / 8;
                if (encryptedMessage.Length < tagLength + nonSecretPayloadLength + ivLength)
                {
                    return null;
                }

                var sentTag = new byte[tagLength];
                Array.Copy(encryptedMessage, encryptedMessage.Length - tagLength, sentTag, 0, tagLength);
                var calcTag = hmac.ComputeHash(encryptedMessage, 0, encryptedMessage.Length - tagLength);
                // Compared in constant time, so the time taken tells nothing about the tag.
                if (!CryptographicOperations.FixedTimeEquals(sentTag, calcTag))
                {
                    return null;
                }

                using (var aes = Aes.Create())
                {
                    aes.KeySize = KeyBitSize;
                    aes.BlockSize = BlockBitSize;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    var iv = new byte[ivLength];
                    Array.Copy(encryptedMessage, nonSecretPayloadLength, iv, 0, ivLength);
                    var cipherOffset = nonSecretPayloadLength + ivLength;
                    var cipherLength = encryptedMessage.Length - cipherOffset - tagLength;

                    using (var decryptor = aes.CreateDecryptor(cryptKey, iv))
                    using (var plainTextStream = new MemoryStream())
                    {
                        using (var decrypterStream = new CryptoStream(plainTextStream, decryptor, CryptoStreamMode.Write))
                        {
                            decrypterStream.Write(encryptedMessage, cipherOffset, cipherLength);
                        }
                        return plainTextStream.ToArray();
                    }
                }
            }
        }
    }
}
