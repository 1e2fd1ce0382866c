/*
 * Creates a self-signed certificate with a 4096-bit exportable key through CryptContext and writes
 * it to disk as two files. One is a password-protected PFX that carries the private key, and the
 * other is a .cert file that holds only the public certificate. Generate returns true on success.
 * Any exception is logged and returned as false, so callers get no exception detail.
 */
using Zalmevan.ProductCore.Essentials.Certificate.Crypto;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.Certificate;

public class Certificate
    {
        public static bool Generate(string name, int validityInYears, string exportPath, string password)
        {
            try
            {
                using (var ctx = new CryptContext())
                {
                    ctx.Open();

                    X509Certificate2 cert = ctx.CreateSelfSignedCertificate(
                        new SelfSignedCertProperties
                        {
                            IsPrivateKeyExportable = true,
                            KeyBitLength = 4096, // Generate a big one because we can
                            Name = new X500DistinguishedName("cn=" + name),
                            ValidFrom = DateTime.Today.AddDays(-1), // Yesterday (to accommodate other time zones)
                            ValidTo = DateTime.Today.AddYears(validityInYears)
                        }
                    );

                    // Export to file
                    byte[] certData = cert.Export(X509ContentType.Cert);
                    // The PFX export includes the private key, which is why IsPrivateKeyExportable
                    // is set above; the password protects that key inside the file.
                    byte[] privateKeyData = cert.Export(X509ContentType.Pfx, password);
                    // CreateDirectory does nothing if the directory already exists, and it creates
                    // any missing parent directories.
                    Directory.CreateDirectory(exportPath);

                    // Paths are joined with a backslash, so exportPath "C:\certs" with name "svc"
                    // gives C:\certs\svc.pfx and C:\certs\svc.cert. FileMode.Create overwrites any
                    // existing file with the same name.
                    WriteCertFile(exportPath + "\\" + name + ".pfx", privateKeyData);
                    WriteCertFile(exportPath + "\\" + name + ".cert", certData);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }

        private static void WriteCertFile(string fileLocation, byte[] content)
        {
            using (FileStream stream = new FileStream(fileLocation, FileMode.Create))
            {
                foreach (var value in content)
                {
                    stream.WriteByte(value);
                }

                stream.Seek(0, SeekOrigin.Begin);
                stream.Close();
            }
        }
    }
