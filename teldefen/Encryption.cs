/*
 * Encrypts and decrypts strings for the stored passwords and SNMPv3 keys. PasswordDeriveBytes
 * stretches the pass phrase into a 32-byte key for Rijndael in CBC mode with a constant IV, and
 * the ciphertext is carried as Base64 text. Encrypt and Decrypt must be given the same pass
 * phrase, and Decrypt throws on input that is not Base64 or does not decrypt to valid padding.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace teldefen
{
    public static class Encryption
    {
        private const string initVector = "IV_PLACEHOLDER16";
        /// <summary>
        /// 256 bits gives the 32-byte key requested below; initVector must encode to exactly 16
        /// bytes, RijndaelManaged's default block size.
        /// </summary>
        private const int keysize = 256;

        public static string Encrypt(string plainText, string passPhrase)
        {
            //using UTF8 encoding but could use ASCII if needed.
            byte[] initVectorBytes = Encoding.UTF8.GetBytes(initVector);
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null);
            byte[] KeyBytes = password.GetBytes(keysize / 8);
            RijndaelManaged rijndael = new RijndaelManaged();
            rijndael.Mode = CipherMode.CBC;
            ICryptoTransform encryptor = rijndael.CreateEncryptor(KeyBytes, initVectorBytes);

            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);

            cs.Write(plainTextBytes, 0, plainTextBytes.Length);
            // Writes the final padded block: output is rounded up to a multiple of 16, so a 5-byte
            // password becomes 16 bytes, or 24 Base64 characters.
            cs.FlushFinalBlock();

            byte[] cipherTextBytes = ms.ToArray();
            ms.Close();
            cs.Close();

            return Convert.ToBase64String(cipherTextBytes);
        }
        public static string Decrypt(string cipherText, string passPhrase)
        {
            byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
            PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null);
            byte[] KeyBytes = password.GetBytes(keysize / 8);
            RijndaelManaged rijndael = new RijndaelManaged();
            rijndael.Mode = CipherMode.CBC;
            ICryptoTransform decryptor = rijndael.CreateDecryptor(KeyBytes, initVectorBytes);
            //we need to alloc a memory stream for our encrypted data
            MemoryStream ms = new MemoryStream(cipherTextBytes);
            CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);

            // The plaintext is never longer than the ciphertext, so this buffer is large enough;
            // DecryptedCount then trims it to the bytes actually produced.
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];

            int DecryptedCount = cs.Read(plainTextBytes, 0, plainTextBytes.Length);
            ms.Close();
            cs.Close();

            return Encoding.UTF8.GetString(plainTextBytes, 0, DecryptedCount);
        }
    }
}
