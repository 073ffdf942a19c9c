/*
 * Encrypts and decrypts strings with AES, using a key and IV that are derived entirely inside the
 * class. A built-in pass phrase and salt go through PasswordDeriveBytes with SHA1 and two
 * iterations to produce a 256-bit key, and GenerateInitVector supplies the IV. Encrypt returns
 * Base64 text and Decrypt reverses it. Nothing random is stored with the ciphertext, so both
 * methods must derive identical material, and any change to these helpers makes earlier output
 * undecryptable. V1AgentSettings carries two string identifiers.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CyvaRio.V1Agent
{
    public class V1AgentEncryption : IV1AgentEncryption
    {
        /// <summary>
        /// PasswordDeriveBytes resolves the hash from the name "SHA1" at runtime, and this
        /// attribute keeps the provider type from being removed by trimming.
        /// </summary>
        [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(SHA1CryptoServiceProvider))]
        public string Encrypt(string plainText)
        {
            string hashName = "SHA1";
            int iterations = 2;
            int keySize = 256;

            // Initial vector producing
            var initialVector = GenerateInitVector();

            // Password producing
            var password = GetPassPhrase();

            // Salt producing
            var salt = GetSalt();

            byte[] initVectorBytes = Encoding.ASCII.GetBytes(initialVector);
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(salt);
            var derivedPassword = new PasswordDeriveBytes(password, saltValueBytes, hashName, iterations);
            // 256 / 8 = 32 bytes, which selects AES-256.
            byte[] keyBytes = derivedPassword.GetBytes(keySize / 8);

            using (var aesProvider = Aes.Create())
            {
                // EncryptStringToBytes_Aes builds its own Aes instance from these key and IV
                // bytes.
                byte[] cipherTextBytes = EncryptStringToBytes_Aes(plainText, keyBytes, initVectorBytes);

                return Convert.ToBase64String(cipherTextBytes);
            }
        }

        [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(SHA1CryptoServiceProvider))]
        public string Decrypt(string cipherText)
        {
            string hashName = "SHA1";
            int iterations = 2;
            int keySize = 256;

            // Initial vector producing
            var initialVector = GenerateInitVector();

            // Salt producing
            var salt = GetSalt();

            byte[] initVectorBytes = Encoding.ASCII.GetBytes(initialVector);
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(salt);
            // Text that is not Base64 throws FormatException and null throws
            // ArgumentNullException; TryDecrypt turns both into false.
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText); // Convert encrypted text

            // Password producing
            string password = GetPassPhrase();

            var derivedPassword = new PasswordDeriveBytes(password, saltValueBytes, hashName, iterations);
            // Must match Encrypt step for step, with the same salt, hash name, iteration count and
            // key length, or the padding check fails.
            byte[] keyBytes = derivedPassword.GetBytes(keySize / 8);
            string decrypt = DecryptStringFromBytes_Aes(cipherTextBytes, keyBytes, initVectorBytes);
            return decrypt;
        }

        /// <summary>
        /// Catches every exception, including empty input, bad Base64 and padding errors from
        /// corrupted data, and reports only false with null text.
        /// </summary>
        public bool TryDecrypt(string cipherText, out string text)
        {
            try
            {
                text = Decrypt(cipherText);
                return true;
            }
            catch
            {
                text = null;
                return false;
            }
        }

        /// <summary>
        /// Builds the IV text deterministically: after a leading '@', each i from 1 to 8 appends
        /// its digit, and each i below 8 then appends a letter offset by i from 'a' when i is even
        /// or from 'A' when it is odd. AES accepts only a 16-byte IV, so any edit here must keep
        /// the ASCII length at 16 or assigning aesAlg.IV throws.
        /// </summary>
        private static string GenerateInitVector()
        {
            var builder = new StringBuilder("@");
            for (int i = 1; i <= 8; i++)
            {
                builder.Append(i);
                if (i == 8)
                {
                    break;
                }

                if (i % 2 == 0)
                {
                    builder.Append((char)(97 + i));
                    continue;
                }

                builder.Append((char)(65 + i));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Raises each character to the power of its mirror character's code modulo 19, the mirror
        /// being the character at the same distance from the end, then reduces the result modulo
        /// 255, so every output char is 0 to 254; a mirror code of 38 gives exponent 0 and output
        /// 1.
        /// </summary>
        private static string GetPassPhrase()
        {
            string basePass = long.MaxValue + "PASSPHRASE_PLACEHOLDER" + int.MaxValue;
            var resPass = new StringBuilder();
            for (int i = 0; i < basePass.Length; i++)
            {
                char temp = basePass[i];
                int deg = basePass[basePass.Length - 1 - i] % 19;
                // Math.Pow works in double, so large powers are rounded before the modulo; the key
                // depends on exactly this arithmetic, and exact integer modular math would produce
                // a different pass phrase.
                char tempResult = (char)(Math.Pow(temp, deg) % 255);
                resPass.Append(tempResult);
            }

            return resPass.ToString();
        }

        private static string GetSalt()
        {
            // Uses the same scheme as GetPassPhrase, but with modulo 17 and the two numbers in the
            // opposite order.
            string baseSalt = int.MaxValue + "SALT_PLACEHOLDER" + long.MaxValue;
            var resSalt = new StringBuilder();
            for (int i = 0; i < baseSalt.Length; i++)
            {
                char temp = baseSalt[i];
                int deg = baseSalt[baseSalt.Length - 1 - i] % 17;
                char tempResult = (char)(Math.Pow(temp, deg) % 255);
                resSalt.Append(tempResult);
            }

            return resSalt.ToString();
        }

        private static byte[] EncryptStringToBytes_Aes(string plainText, byte[] key, byte[] iv)
        {
            // Check arguments.
            if (plainText is not { Length: > 0 })
            {
                // An empty string also throws here, so Encrypt("") fails.
                throw new ArgumentNullException(nameof(plainText));
            }

            if (key is not { Length: > 0 })
            {
                throw new ArgumentNullException(nameof(key));
            }

            if (iv is not { Length: > 0 })
            {
                throw new ArgumentNullException(nameof(iv));
            }

            // Create an Aes object
            // with the specified key and IV.
            using var aesAlg = Aes.Create();
            aesAlg.Key = key;
            // An IV of any length other than the block size makes this assignment throw
            // CryptographicException.
            aesAlg.IV = iv;

            // Create an encryptor to perform the stream transform.
            ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

            // Create the streams used for encryption.
            using var msEncrypt = new MemoryStream();
            using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
            {
                using (var swEncrypt = new StreamWriter(csEncrypt))
                {
                    // Write all data to the stream.
                    swEncrypt.Write(plainText);
                }

                // Read only after the writer's using block ends, because disposing the writer
                // flushes and closes the CryptoStream, which writes the final padded block;
                // reading earlier would lose it.
                return msEncrypt.ToArray();
            }
        }

        private static string DecryptStringFromBytes_Aes(byte[] cipherText, byte[] key, byte[] iv)
        {
            // Check arguments.
            if (cipherText is not { Length: > 0 })
            {
                throw new ArgumentNullException(nameof(cipherText));
            }

            if (key is not { Length: > 0 })
            {
                throw new ArgumentNullException(nameof(key));
            }

            if (iv is not { Length: > 0 })
            {
                throw new ArgumentNullException(nameof(iv));
            }

            // Create an Aes object
            // with the specified key and IV.
            using var aesAlg = Aes.Create();

            aesAlg.Key = key;
            aesAlg.IV = iv;

            // Create a decryptor to perform the stream transform.
            ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

            // Create the streams used for decryption.
            using var msDecrypt = new MemoryStream(cipherText);
            // A wrong key or corrupted data shows up as a CryptographicException from the padding
            // check during the read below.
            using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
            {
                using (var srDecrypt = new StreamReader(csDecrypt))
                {
                    // Read the decrypted bytes from the decrypting stream
                    // and place them in a string.
                    string plaintext = srDecrypt.ReadToEnd();

                    return plaintext;
                }
            }
        }
    }

    /// <summary>
    /// Holds the two identifiers as plain strings, with no conversion or validation.
    /// </summary>
    public class V1AgentSettings
    {
        public string AccountId { get; set; }

        public string AgentId { get; set; }
    }
}
