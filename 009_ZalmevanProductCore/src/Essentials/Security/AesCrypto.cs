/*
 * Wraps one Aes instance so a string can be encrypted to bytes and decrypted back with the same
 * key and IV. The parameterless constructor keeps the random key and IV that Aes.Create supplies,
 * and GetKey and GetInitVector export them as Base64. The second constructor rebuilds an instance
 * from those two strings so the bytes can be decrypted later. Encrypt and Decrypt reuse the
 * instance's one IV on every call, so equal plain texts always give equal bytes.
 */
using Zalmevan.Common.Utils;
using System;
using System.IO;
using System.Security.Cryptography;

namespace Zalmevan.ProductCore.Essentials.Security
{
    class AesCrypto
    {
        Aes crypto;

        public AesCrypto()
        {
            crypto = Aes.Create();
            Log.Enabled($"KeyLength:{crypto.KeySize} IvLenght:{crypto.IV.Length}");
        }

        public AesCrypto(string key, string initVector)
        {
            crypto = Aes.Create();
            // Both strings must be valid Base64, and the decoded bytes must be a legal AES key
            // size and a 16-byte IV, or Convert or the Aes setters throw.
            crypto.Key = Convert.FromBase64String(key);
            crypto.IV = Convert.FromBase64String(initVector);
        }

        internal string GetKey()
        {
            return Convert.ToBase64String(crypto.Key);
        }

        internal string GetInitVector()
        {
            return Convert.ToBase64String(crypto.IV);
        }

        public byte[] Encrypt(string plainText)
        {
            byte[] encrypted;

            ICryptoTransform encryptor = crypto.CreateEncryptor(crypto.Key, crypto.IV);

            // Create the streams used for encryption.
            using (MemoryStream msStream = new())
            {
                using (CryptoStream csEncrypt = new(msStream, encryptor, CryptoStreamMode.Write))
                {
                    using (StreamWriter swEncrypt = new(csEncrypt))
                    {
                        //Write all data to the stream.
                        swEncrypt.Write(plainText);
                    }
                    // This is read only after the StreamWriter has been disposed, which closes the
                    // CryptoStream and writes the final padded block; ToArray still works on the
                    // closed MemoryStream.
                    encrypted = msStream.ToArray();
                }
            }

            // Return the encrypted bytes from the memory stream.
            return encrypted;
        }

        public string Decrypt(byte[] cipherText)
        {
            string plainText;

            ICryptoTransform encryptor = crypto.CreateDecryptor(crypto.Key, crypto.IV);

            // Create the streams used for decryption.
            using (MemoryStream msStream = new MemoryStream(cipherText))
            {
                using (CryptoStream csDecrypt = new CryptoStream(msStream, encryptor, CryptoStreamMode.Read))
                {
                    // StreamReader decodes as UTF-8 by default, which matches what StreamWriter
                    // wrote in Encrypt. A wrong key or IV usually shows up as a
                    // CryptographicException on the last block's padding.
                    using (StreamReader srStreamReader = new StreamReader(csDecrypt))
                    {
                        // Read the decrypted bytes from the decrypting StreamReader.
                        plainText = srStreamReader.ReadToEnd();
                    }
                }
            }

            return plainText;
        }
    }
}
