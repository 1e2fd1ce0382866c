/*
 * Wraps one shared AesCrypto instance that encrypts and decrypts strings, as raw bytes or as
 * Base64 text. The static constructor points to crypto.config in the security plugin's config
 * directory and initializes from it. An existing file supplies the key and IV; otherwise a new
 * AesCrypto is created and its key and IV are saved there for later runs. Initialization failures
 * are only logged. Encrypt methods log and rethrow, while Decrypt methods log and fall back to
 * returning their input.
 */
using Zalmevan.ProductCore.AppEnvironment;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;


namespace Zalmevan.ProductCore.Essentials.Security
{
    public class SecurityHelper
    {
        static string cryptoFilePath;
        static AesCrypto aesCrypto;
        static bool isInitialized=false;

        static SecurityHelper() {
            // Joins the path with a backslash separator.
            cryptoFilePath = AppEnvironment.Plugins.Plugin.Security.configDirectory + "\\crypto.config";
           Initialize();


        }
        /// <summary>
        /// isInitialized is set only after success, so a failed attempt leaves it false and a later
        /// call to Initialize tries again.
        /// </summary>
        internal static void Initialize() {

            try
            {
                if (!isInitialized)
                {
                    if (File.Exists(cryptoFilePath))
                    {
                        var config = ConfigHelper.Load(cryptoFilePath, false);
                        string key = config["key"].ToString();
                        string iv = config["iv"].ToString();                        
                        aesCrypto = new AesCrypto(key, iv);
                    }
                    else
                    {
                        // The file is written only on this branch, so an existing file is never
                        // overwritten here.
                        aesCrypto = new AesCrypto();
                        Dictionary<string, object> config = new Dictionary<string, object>();
                        config["key"] = aesCrypto.GetKey();
                        config["iv"] = aesCrypto.GetInitVector();
                        ConfigHelper.Save(cryptoFilePath, config);
                    }
                    isInitialized = true;
                }
            }
            catch (Exception e) {
                Common.Utils.Log.Exception(e);
            }
        }
        public static byte[] Encrypt(string plainText) {

            try
            {
                
               byte[] cipherText = aesCrypto.Encrypt(plainText);
                
                return cipherText;

            }
            catch (Exception e) {
                Common.Utils.Log.Exception(e,"ERROR WHILE ENCRYPTING");
                      throw;
            }
        }


        /// <summary>
        /// Base64 output lets the ciphertext be stored as text; Decrypt(string) reverses it.
        /// </summary>
        public static string EncryptToString(string plainText)
        {
            try {
                var encryptedBytes = aesCrypto.Encrypt(plainText);

                return Convert.ToBase64String(encryptedBytes);
            }
            catch (Exception e)
            {
                Common.Utils.Log.Exception(e, "String Conversion Error while Encryption");
                throw;
            }

        }
        /// <summary>
        /// On failure the input bytes are read as ASCII and returned, so bytes that were never
        /// encrypted come back as text.
        /// </summary>
        public static string Decrypt(byte[] cipherText) {
            try
            {
                String decryptedText=aesCrypto.Decrypt(cipherText);
                return decryptedText;
            }
            catch (Exception e) {
                Common.Utils.Log.Exception(e, "ERROR WHILE DECRYPTION");
                return ASCIIEncoding.ASCII.GetString(cipherText);
            }
        }
        /// <summary>
        /// Bad Base64 or a failed decryption returns the input unchanged, so callers get no signal
        /// that decryption did not happen.
        /// </summary>
        public static string Decrypt(String cipherText) {
            try
            {
               
                var encryptedBytes = Convert.FromBase64String(cipherText);
                String decryptedText = aesCrypto.Decrypt(encryptedBytes);

                return decryptedText;
            }
            catch (Exception e)
            {
                Common.Utils.Log.Exception(e, "String Conversion Error while Decryption");
                return cipherText;
            }

        }
    }
}
