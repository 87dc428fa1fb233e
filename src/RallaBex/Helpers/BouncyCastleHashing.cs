/*
 * Encrypts stored values and hashes passwords, both through BouncyCastle's PKCS#5 v2 generator
 * over SHA-256. Encrypt and Decrypt must get the same secret; the random salt travels inside the
 * Base64 text, so encrypting one value twice gives different strings. Hashes carry neither salt
 * nor round count, so the caller must pass the same ones to check a password.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace RallaBex.Helpers
{
    public class BouncyCastleHashing
    {
        public static string salt_and_pepper = "<salt-and-pepper>";

        /// <summary>
        /// One generator shared by all instances supplies the salts.
        /// </summary>
        private static readonly SecureRandom random = new SecureRandom();

        // AES-256-CBC with key and IV derived from the secret (PBKDF2) over a random salt that leads the output
        public string Encrypt(string text, string secret)
        {
            byte[] salt = new byte[16];
            random.NextBytes(salt);
            byte[] sealed_text = CreateCipher(true, secret, salt).DoFinal(Encoding.UTF8.GetBytes(text));
            // Layout: 16 salt bytes, then the ciphertext padded up to whole 16-byte blocks; e.g. 5
            // bytes of text give 16 + 16 = 32 bytes, 44 Base64 characters.
            byte[] output = new byte[salt.Length + sealed_text.Length];
            salt.CopyTo(output, 0);
            sealed_text.CopyTo(output, salt.Length);
            return Convert.ToBase64String(output);
        }

        public string Decrypt(string text, string secret)
        {
            // "" is passed through so an absent preference can be handed in directly; other text
            // must be Base64 of at least 16 bytes, or this throws.
            if (text == "")
            {
                return "";
            }
            byte[] input = Convert.FromBase64String(text);
            byte[] salt = new byte[16];
            Array.Copy(input, salt, salt.Length);
            byte[] plain = CreateCipher(false, secret, salt).DoFinal(input, salt.Length, input.Length - salt.Length);
            return Encoding.UTF8.GetString(plain);
        }

        private static IBufferedCipher CreateCipher(bool encrypt, string secret, byte[] salt)
        {
            Pkcs5S2ParametersGenerator generator = new Pkcs5S2ParametersGenerator(new Sha256Digest());
            generator.Init(Encoding.UTF8.GetBytes(secret), salt, 1000);
            IBufferedCipher cipher = CipherUtilities.GetCipher("AES/CBC/PKCS7Padding");
            // One derivation yields a 256-bit key and a 128-bit IV, so the same secret and salt
            // always rebuild the same cipher.
            cipher.Init(encrypt, generator.GenerateDerivedParameters("AES", 256, 128));
            return cipher;
        }

        // PBKDF2 (HMAC-SHA256) of the password; size is the hash length in bits
        public string CreatePasswordHash_Single(string password, string salt, int iterations, int size)
        {
            return Convert.ToBase64String(Pbkdf2(password, salt, iterations, size));
        }

        public bool ValidatePassword_Single(string password, string hash, string salt, int iterations, int size)
        {
            // Compares in time independent of where the bytes differ; a hash that is not Base64
            // throws.
            return Org.BouncyCastle.Utilities.Arrays.FixedTimeEquals(Convert.FromBase64String(hash), Pbkdf2(password, salt, iterations, size));
        }

        private static byte[] Pbkdf2(string password, string salt, int iterations, int size)
        {
            Pkcs5S2ParametersGenerator generator = new Pkcs5S2ParametersGenerator(new Sha256Digest());
            generator.Init(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(salt), iterations);
            // size is in bits, so 128 gives a 16-byte key, 24 Base64 characters.
            return ((KeyParameter)generator.GenerateDerivedMacParameters(size)).GetKey();
        }
    }
}
