/*
 * Turns text into Base64 ciphertext and back with Rijndael in CBC mode. Both methods derive the
 * key the same way: PasswordDeriveBytes combines the pass phrase with the ASCII salt bytes, the
 * named hash algorithm and the iteration count, and the first keySize / 8 bytes become the key,
 * while the ASCII init vector is the IV. Decrypt recovers the text only when given the same six
 * settings that Encrypt used.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
namespace VALBEZA.Data.Common
{
    class SecurityUtility
    {
        internal static string Encrypt(string plainText, string passPhrase, string saltValue, string hashAlgorithm, int passwordIterations, string initVector, int keySize)
        {
            string cipherText;
            // With the default 128-bit block size the IV must be exactly 16 bytes, or
            // CreateEncryptor throws.
            byte[] initVectorBytes = System.Text.Encoding.ASCII.GetBytes(initVector);
            byte[] cipherTextBytes;
            CryptoStream cryptoStream;
            ICryptoTransform encryptor;
            byte[] saltValueBytes = System.Text.Encoding.ASCII.GetBytes(saltValue);
            byte[] keyBytes;
            MemoryStream memoryStream;
            PasswordDeriveBytes password;
            byte[] plainTextBytes;
            plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            password = new PasswordDeriveBytes(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations);
            // For keySize 256 this takes 32 bytes; Rijndael accepts keys of 16, 24 or 32 bytes.
            keyBytes = password.GetBytes(keySize / 8);
            RijndaelManaged symmetricKey = new RijndaelManaged();
            symmetricKey.Mode = System.Security.Cryptography.CipherMode.CBC;
            encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);
            memoryStream = new MemoryStream();
            cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
            cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
            // FlushFinalBlock adds the PKCS7 padding, so the ciphertext length is the text's UTF-8
            // length rounded up to the next multiple of 16: 5 bytes give 16, and exactly 16 bytes
            // give 32.
            cryptoStream.FlushFinalBlock();
            cipherTextBytes = memoryStream.ToArray();
            memoryStream.Close();
            cryptoStream.Close();
            cipherText = Convert.ToBase64String(cipherTextBytes);
            return cipherText;
        }
        internal static string Decrypt(string cipherText, string passPhrase, string saltValue, string hashAlgorithm, int passwordIterations, string initVector, int keySize)
        {
            byte[] cipherTextBytes;
            CryptoStream cryptoStream;
            int decryptedByteCount;
            ICryptoTransform decryptor;
            byte[] initVectorBytes = System.Text.Encoding.ASCII.GetBytes(initVector);
            byte[] keyBytes;
            MemoryStream memoryStream;
            PasswordDeriveBytes password;
            string plainText;
            byte[] plainTextBytes;
            byte[] saltValueBytes = System.Text.Encoding.ASCII.GetBytes(saltValue);
            // Input that is not valid Base64 throws a FormatException here.
            cipherTextBytes = Convert.FromBase64String(cipherText);
            password = new PasswordDeriveBytes(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations);
            keyBytes = password.GetBytes(keySize / 8);
            RijndaelManaged symmetricKey = new RijndaelManaged();
            symmetricKey.Mode = System.Security.Cryptography.CipherMode.CBC;
            decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);
            memoryStream = new MemoryStream(cipherTextBytes);
            cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            // Padded plaintext is never longer than the ciphertext, so this buffer always has
            // room; a wrong key or altered ciphertext usually fails the padding check during the
            // reads below and throws a CryptographicException.
            plainTextBytes = new byte[cipherTextBytes.Length + 1];
            // Read until the stream ends, as one Read may return fewer bytes than asked for; the
            // byte count limits how many bytes are turned back into text below.
            decryptedByteCount = 0;
            int read;
            while ((read = cryptoStream.Read(plainTextBytes, decryptedByteCount, plainTextBytes.Length - decryptedByteCount)) > 0)
                decryptedByteCount += read;
            memoryStream.Close();
            cryptoStream.Close();
            plainText = System.Text.Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
            return plainText;
        }
    }
}
