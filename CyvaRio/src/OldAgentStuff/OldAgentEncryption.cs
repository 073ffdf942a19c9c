/*
 * Encrypts and decrypts strings with AES and carries the ciphertext as Base64. Both directions
 * build the same 32-byte key with PasswordDeriveBytes from a passphrase and salt computed from
 * fixed strings. They also build the same 16-byte IV from GenerateInitVector, so text encrypted
 * here decrypts here without any stored state. TryDecrypt wraps Decrypt and turns any failure into
 * a false result.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CyvaRio.OldAgentStuff
{
    public class OldAgentEncryption : IOldAgentEncryption
    {
        #region Methods

        /// <summary>
        /// Keeps SHA1CryptoServiceProvider from being trimmed, because the hash is named only by
        /// the string passed to PasswordDeriveBytes.
        /// </summary>
        [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(SHA1CryptoServiceProvider))]
        public string Encrypt(string plainText)
        {
            //Derive key
            var hashAlgorithm = "SHA1";
            var passwordIterations = 2;
            var keySize = 256;

            //Generate init vector
            var initVectorText = GenerateInitVector();

            //Pass phrase
            var passphrase = GetPassPhrase();
            //Salt
            var salt = GetSalt();
            // The 16-character IV string becomes 16 ASCII bytes, which is the AES block size.
            var initVectorBytes = Encoding.ASCII.GetBytes(initVectorText);
            var saltBytes = Encoding.ASCII.GetBytes(salt);
            var derivedKey = new PasswordDeriveBytes(passphrase, saltBytes, hashAlgorithm, passwordIterations);
            // keySize / 8 gives 256 / 8 = 32 bytes, an AES-256 key. The hash name, iteration count
            // and size must match Decrypt exactly, or the two keys differ.
            var key = derivedKey.GetBytes(keySize / 8);

            using (var aesAlg = Aes.Create())
            {
                return Convert.ToBase64String(EncryptStringToBytes_Aes(plainText, key, initVectorBytes));
            }
        }
        [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(SHA1CryptoServiceProvider))]
        public string Decrypt(string cipherText)
        {
            //Derive key
            var hashAlgorithm = "SHA1";
            var passwordIterations = 2;
            var keySize = 256;
            //Generate init vector
            var initVectorText = GenerateInitVector();
            //Pass phrase

            var passphrase = GetPassPhrase();
            //Salt
            var salt = GetSalt();
            var initVectorBytes = Encoding.ASCII.GetBytes(initVectorText);
            //Setup keys
            var saltBytes = Encoding.ASCII.GetBytes(salt);
            // Input that is not Base64 throws FormatException here, which TryDecrypt turns into
            // false.
            var cipherTextBytes = Convert.FromBase64String(cipherText);
            var derivedKey = new PasswordDeriveBytes(passphrase, saltBytes, hashAlgorithm, passwordIterations);
            var key = derivedKey.GetBytes(keySize / 8);

            return DecryptStringFromBytes_Aes(cipherTextBytes, key, initVectorBytes);


        }
        /// <summary>
        /// Every exception is caught, including bad Base64, bad padding and the
        /// ArgumentNullException for empty input, and each is reported as false with text set to
        /// null.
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
        /// Builds a fixed string: "@", then the digits 1 through 8, with a letter after each digit
        /// except 8. The letter is uppercase after odd digits and lowercase after even ones, giving
        /// 1 + 8 + 7 = 16 characters.
        /// </summary>
        private static string GenerateInitVector()
        {
            var vectorText = new StringBuilder("@");
            for (var i = 1; i <= 8; i++)
            {
                vectorText.Append(i);
                if (i == 8) break;
                if (i % 2 == 0)
                    vectorText.Append((char)(97 + i));
                else
                    vectorText.Append((char)(65 + i));
            }
            return vectorText.ToString();
        }

        /// <summary>
        /// Maps each character of a fixed seed to the char whose code is that character's code
        /// raised to an exponent, modulo 255, so the output keeps the seed's length. The exponent
        /// is the code of the mirrored character modulo 19, so it ranges from 0 to 18. An exponent
        /// of 0 yields code 1.
        /// </summary>
        private static string GetPassPhrase()
        {
            var s = Int64.MaxValue.ToString() + "PASSPHRASE_PLACEHOLDER" + Int32.MaxValue;


            var result = new StringBuilder();

            for (var i = 0; i < s.Length; i++)
            {
                var character = s[i];

                var exponent = s[s.Length - 1 - i] % 19;
                var modCalc = (ushort)(Math.Pow(character, exponent) % 255);

                var modChar = (char)modCalc;

                result.Append(modChar);
            }

            return result.ToString();
        }

        /// <summary>
        /// Uses the same mapping as GetPassPhrase, with the seed parts in reverse order and
        /// exponents taken modulo 17.
        /// </summary>
        private static string GetSalt()
        {
            var s = Int32.MaxValue.ToString() + "SALT_PLACEHOLDER" + Int64.MaxValue;


            var result = new StringBuilder();

            for (var i = 0; i < s.Length; i++)
            {
                var character = s[i];

                var exponent = s[s.Length - 1 - i] % 17;
                var modCalc = (ushort)(Math.Pow(character, exponent) % 255);

                var modChar = (char)modCalc;

                result.Append(modChar);
            }

            return result.ToString();
        }
        /// <summary>
        /// Null or empty plain text throws ArgumentNullException, so an empty string cannot be
        /// encrypted.
        /// </summary>
        private static byte[] EncryptStringToBytes_Aes(string plainText, byte[] key, byte[] iv)
        {
            // Check arguments.
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException(nameof(plainText));
            if (key == null || key.Length == 0)
                throw new ArgumentNullException(nameof(key));
            if (iv == null || iv.Length == 0)
                throw new ArgumentNullException(nameof(iv));

            using var aesAlg = Aes.Create();
            aesAlg.Key = key;
            aesAlg.IV = iv;

            // Create an encryptor to perform the stream transform.
            var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

            using var msEncrypt = new MemoryStream();
            // StreamWriter writes with its default UTF-8 encoding. Disposing the writer and the
            // CryptoStream before ToArray flushes the final padded block, which ToArray would
            // otherwise miss.
            using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
            using (var swEncrypt = new StreamWriter(csEncrypt))
            {
                //Write all data to the stream.
                swEncrypt.Write(plainText);
            }
            return msEncrypt.ToArray();
        }
        private static string DecryptStringFromBytes_Aes(byte[] cipherText, byte[] key, byte[] iv)
        {
            // Check arguments.
            if (cipherText == null || cipherText.Length <= 0)
                throw new ArgumentNullException(nameof(cipherText));
            if (key == null || key.Length <= 0)
                throw new ArgumentNullException(nameof(key));
            if (iv == null || iv.Length <= 0)
                throw new ArgumentNullException(nameof(iv));

            // Create an Aes object
            // with the specified key and IV.
            using var aesAlg = Aes.Create();
            aesAlg.Key = key;
            aesAlg.IV = iv;

            // Create a decryptor to perform the stream transform.
            var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

            // Create the streams used for decryption.
            using var msDecrypt = new MemoryStream(cipherText);
            // Padding is checked as the last block is read, so ReadToEnd can throw
            // CryptographicException for a mismatched key or damaged input.
            using var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);
            using var srDecrypt = new StreamReader(csDecrypt);

            // Read the decrypted bytes from the decrypting stream
            // and place them in a string.
            var plaintext = srDecrypt.ReadToEnd();

            return plaintext;
        }
        #endregion
    }
}
