/*
 * Encrypts and decrypts byte payloads with AES-GCM under keys derived from one secret that the
 * static constructor loads once and every call shares. Each encryption draws a fresh salt and IV,
 * runs PBKDF2 on the shared secret to get a 32-byte AES key and a separate 32-byte HMAC key, and
 * packs the output as salt, IV, tag, ciphertext and an HMAC of the ciphertext. Decryption reads
 * the same layout back, derives the keys again from the stored salt, checks the HMAC, and only
 * then runs AES-GCM decryption. The public entry points log any failure and return an empty array
 * or string instead of throwing.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Zalmevan.Common
{
    public class EncryptionService
    {
        #region Variables
        // Constants for fixed sizes
        private static readonly int KeySize = 32; // AES-GCM key size for 256-bit encryption
        /// <summary>
        /// All of these sizes and the iteration count set the wire layout and the key derivation,
        /// so changing any of them makes data encrypted earlier unreadable.
        /// </summary>
        private static readonly int IVSize = 12; // AES-GCM IV size
        private static readonly int TagSize = 16; // AES-GCM tag size
        private static readonly int SaltSize = 32; // Salt size for key derivation
        private static readonly int PBKDF2Iterations = 10000; // Iterations for key derivation
        /// <summary>
        /// Matches the 32-byte output of HMACSHA256.
        /// </summary>
        private static readonly int HmacSize = 32;
        /// <summary>
        /// A static counter shared by every caller of the class.
        /// </summary>
        private static int failedAttempts = 0;
        /// <summary>
        /// Local out variables named encryptionKey shadow this field, which is why the derivation
        /// calls qualify it with the class name.
        /// </summary>
        private static SecureString encryptionKey;
        #endregion

        #region Constructor
        static EncryptionService()
        {
            encryptionKey = LoadEncryptionKey();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the master secret from a string literal; every key this class derives starts from
        /// this value.
        /// </summary>
        private static SecureString LoadEncryptionKey()
        {
            string key = "ENCRYPTION_KEY_PLACEHOLDER";

            return key.ToSecureString(); // Convert to SecureString
        }
        private static byte[] GenerateRandomBytes(int size)
        {
            byte[] bytes = new byte[size];
            RandomNumberGenerator.Fill(bytes);
            return bytes;
        }

        /// <summary>
        /// Produces both keys from one PBKDF2 run, so the same secret and salt always give the same
        /// pair; decryption depends on this to rebuild the keys from the stored salt.
        /// </summary>
        private static void DeriveSeparateKeys(SecureString password, byte[] salt, out byte[] encryptionKey, out byte[] hmacKey)
        {
            byte[] passwordBytes = null;
            byte[] derivedKeys = null;
            IntPtr passwordPointer = IntPtr.Zero;

            try
            {
                passwordPointer = Marshal.SecureStringToBSTR(password);
                // A BSTR holds UTF-16 text, two bytes per character, so a 10-character secret
                // gives 20 bytes.
                passwordBytes = new byte[password.Length * 2];
                Marshal.Copy(passwordPointer, passwordBytes, 0, passwordBytes.Length);

                using var rfc2898DeriveBytes = new Rfc2898DeriveBytes(password: passwordBytes, salt: salt, iterations: PBKDF2Iterations, hashAlgorithm: HashAlgorithmName.SHA256);
                // 64 bytes are split in half: the first 32 become the AES key and the last 32
                // become the HMAC key.
                derivedKeys = rfc2898DeriveBytes.GetBytes(64);

                encryptionKey = new byte[KeySize];
                hmacKey = new byte[KeySize];

                Buffer.BlockCopy(derivedKeys, 0, encryptionKey, 0, 32);
                Buffer.BlockCopy(derivedKeys, 32, hmacKey, 0, 32);
            }
            finally
            {
                // Clear sensitive data
                if (passwordPointer != IntPtr.Zero) Marshal.ZeroFreeBSTR(passwordPointer);
                if (passwordBytes != null) Array.Clear(passwordBytes, 0, passwordBytes.Length);
                if (derivedKeys != null) Array.Clear(derivedKeys, 0, derivedKeys.Length);
            }
        }

        private static byte[] ComputeHmac(byte[] hmacKey, byte[] data)
        {
            using var hmac = new HMACSHA256(hmacKey);
            return hmac.ComputeHash(data);
        }

        private static byte[] EncryptBytes(byte[] plainBytes)
        {
            // A new salt on every call gives new keys, so encrypting the same input twice yields
            // different output.
            var salt = GenerateRandomBytes(SaltSize);
            DeriveSeparateKeys(EncryptionService.encryptionKey, salt, out var encryptionKey, out var hmacKey);

            var iv = GenerateRandomBytes(IVSize);

            // AES-GCM Encryption with HMAC authentication
            using var aesGcm = new AesGcm(encryptionKey);
            // AES-GCM output is the same length as the input, and the 16-byte tag is stored
            // separately.
            var cipherBytes = new byte[plainBytes.Length];
            var tag = new byte[TagSize];
            aesGcm.Encrypt(iv, plainBytes, cipherBytes, tag);

            // Compute HMAC of the ciphertext
            var cipherHash = ComputeHmac(hmacKey, cipherBytes);

            // Combine salt, IV, tag, cipherBytes, and cipherHash
            using var memoryStream = new MemoryStream();
            // Layout is 32 salt + 12 IV + 16 tag + n ciphertext + 32 HMAC, so a 10-byte input
            // becomes 102 bytes.
            memoryStream.Write(salt, 0, SaltSize); // Write salt
            memoryStream.Write(iv, 0, IVSize);    // Write IV
            memoryStream.Write(tag, 0, TagSize);  // Write AES-GCM tag
            memoryStream.Write(cipherBytes, 0, cipherBytes.Length); // Write cipher text
            memoryStream.Write(cipherHash, 0, HmacSize); // Write HMAC hash
            return memoryStream.ToArray(); // Return the combined bytes
        }

        /// <summary>
        /// Decrypts the payload and decodes it as UTF-8, returning an empty string when the input
        /// is null or empty or when decryption throws.
        /// </summary>
        public static string DecryptData(byte[] encryptedData) // Decrypt data into a UTF-8 string
        {
            if (encryptedData == null || encryptedData.Length == 0)
            {
                Log.Error("Error Occur While Decryption ---> Encrypted file cannot be null or empty.");
                return string.Empty;
            }
            try
            {
                var decryptedFile = DecryptBytes(encryptedData);
                return Encoding.UTF8.GetString(decryptedFile); // Return decrypted string

            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error Occur While Decryption");
                return string.Empty; // Return empty string in case of exception
            }
        }

        /// <summary>
        /// Reads the fields in the order EncryptBytes wrote them. An input shorter than 92 bytes
        /// gives the ciphertext array a negative length, and that throws, which the public callers
        /// catch.
        /// </summary>
        private static byte[] DecryptBytes(byte[] encryptedData)
        {
            using var memoryStream = new MemoryStream(encryptedData);

            var salt = new byte[SaltSize];
            // The salt has to be read first because the keys derived from it are needed before
            // anything can be checked.
            memoryStream.Read(salt, 0, SaltSize);

            DeriveSeparateKeys(EncryptionService.encryptionKey, salt, out var encryptionKey, out var hmacKey);

            var iv = new byte[IVSize];
            memoryStream.Read(iv, 0, IVSize);

            var tag = new byte[TagSize];
            memoryStream.Read(tag, 0, TagSize);

            // Read the ciphertext (remaining bytes minus HMAC)
            var cipherBytes = new byte[memoryStream.Length - memoryStream.Position - HmacSize];
            memoryStream.Read(cipherBytes, 0, cipherBytes.Length);

            // Read HMAC hash
            var storedHmac = new byte[HmacSize];
            memoryStream.Read(storedHmac, 0, HmacSize);

            // Verify HMAC
            var computedHmac = ComputeHmac(hmacKey, cipherBytes);
            // The HMAC is checked before AES-GCM runs, so a payload altered after encryption is
            // rejected here after the delay.
            if (!storedHmac.SequenceEqual(computedHmac))
            {
                ApplyBruteForceProtection();
                throw new CryptographicException("HMAC validation failed. Possible tampering detected.");
            }

            // AES-GCM Decryption
            using var aesGcm = new AesGcm(encryptionKey);
            var plainBytes = new byte[cipherBytes.Length];
            // AES-GCM also checks the tag and throws CryptographicException when it does not
            // match; that path skips the delay.
            aesGcm.Decrypt(iv, cipherBytes, tag, plainBytes);

            return plainBytes;
        }

        /// <summary>
        /// Blocks the calling thread for a delay of failedAttempts times 1000 ms, capped at 5000
        /// ms.
        /// </summary>
        private static void ApplyBruteForceProtection()
        {
            failedAttempts++;

            // Calculate delay (1 second per failed attempt, with a max of 5 seconds)
            var delayInMilliseconds = Math.Min(5000, failedAttempts * 1000);
            System.Threading.Thread.Sleep(delayInMilliseconds);

            failedAttempts = 0;
        }
        #endregion

        #region Public Methods
        // Function to Encrypt Data and return the combined encrypted bytes
        public static byte[] EncryptData(byte[] fileBytes)
        {
            // An empty array means either empty input or a failure, and callers cannot tell these
            // apart.
            if (fileBytes == null || fileBytes.Length == 0) // Check if data is not null or empty
            {
                Log.Error("Error Occur While Encryption ---> Data to encrypt cannot be null or empty.");
                return Array.Empty<byte>();
            }

            try
            {
                return EncryptBytes(fileBytes);
            }
            catch (Exception ex) // Handle exceptions
            {
                Log.Exception(ex, "Error Occur While Encryption");
                return Array.Empty<byte>();
            }
        }

        // Function to Decrypt File
        public static byte[] DecryptXLS(byte[] encryptedFile)
        {
            if (encryptedFile == null || encryptedFile.Length == 0)
            {
                Log.Error("Error Occur While Decryption ---> Encrypted file cannot be null or empty.");
                return Array.Empty<byte>();
            }

            try
            {
                return DecryptBytes(encryptedFile);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error Occur While Decryption");
                return Array.Empty<byte>();
            }
        }
        #endregion

    }
}
