/*
 * Packs a backup file into a zip archive and unpacks it again with DotNetZip, adding WinZip
 * AES-256 encryption when a password is given. Also turns a stored encrypted key into its full
 * password form. Both archive methods log and return false on any failure rather than throwing.
 */
using System;
using System.IO;
using Ionic.Zlib;
using Ionic.Zip;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Common;
using Zalmevan.ProductCore.Essentials.Security;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Backup
{
    public class EncryptionHelper
    {
        /// <summary>
        /// Registers code-page encodings once per process; .NET Core does not offer them by
        /// default, and the zip library may need them.
        /// </summary>
        static EncryptionHelper() => System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        public static bool EncryptBackup(string sourcepath, string destinationpath, string password)
        {
            try
            {
                DirectoryUtil.CreateDirectoryIfNotExist(Path.GetDirectoryName(destinationpath));
                using (ZipFile zip = new())
                {
                    // The file is stored without compression, and Zip64 is always on so archives
                    // larger than 4 GB still save.
                    zip.CompressionLevel = CompressionLevel.None;
                    zip.UseZip64WhenSaving = Zip64Option.Always;
                    if (!password.IsNullOrEmpty())
                    {
                        zip.Password = password;
                        zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                    }
                    zip.AddFile(sourcepath, "\\");
                    zip.Save(destinationpath);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error occured while zipping the Files");
                return false;
            }
        }
        public static bool DecryptBackup(string sourcepath, string destinationpath, string password)
        {
            try
            {
                // The destination is treated as a directory and created first; every entry is
                // extracted below it.
                DirectoryUtil.CreateDirectoryIfNotExist(destinationpath);
                using (ZipFile zip = ZipFile.Read(sourcepath))
                {
                    if (!password.IsNullOrEmpty())
                    {
                        zip.Password = password;
                        zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                    }
                    zip.ExtractAll(destinationpath + "\\");
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error occured while unzipping the Files");
                return false;
            }
        }

        public static string GetFullKey(string maskedkey)
        {
            // Returns null for an empty key. Otherwise it returns the decrypted key with "_ad"
            // appended, e.g. a key that decrypts to "abc" gives "abc_ad".
            if (maskedkey.IsNullOrEmpty()) return null;
            else
            {
                var decreptedKey = SecurityHelper.Decrypt(maskedkey) + "_ad";
                return decreptedKey;
            }
        }
    }
}
