/*
 * Signs and verifies text with RSA over SHA-1, and decrypts AES-encrypted queries. DecryptQuery
 * first calls DecryptKey. DecryptKey opens the private-key certificate, reads the Base64
 * ciphertext in key.config and RSA-decrypts it into JSON holding "key" and "iv". AesCrypto then
 * uses both to decrypt the Base64 input. The certificate and key file are read again on every
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Security;

using Newtonsoft.Json;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Debugger;

public class QueryDecoder
{
    private static readonly string asymmetrickeyPath = Plugin.Security.configDirectory+ "\\privatekey.pfx";
    
    private static readonly string symmetrickeyPath = Plugin.Security.configDirectory+ "\\key.config";
    
    public static byte[] SignData(string data, RSACryptoServiceProvider rsa)
    {
        var dataToSign = Encoding.UTF8.GetBytes(data);
        HashAlgorithm hasher = new SHA1Managed();
        var signature = rsa.SignData(dataToSign, hasher);
        return signature;
    }

    public static bool VerifySignature(string data, byte[] signature, RSACryptoServiceProvider rsa)
    {
        var signedData = Encoding.UTF8.GetBytes(data);
        HashAlgorithm hasher = new SHA1Managed();
        var matchesSignature = rsa.VerifyData(signedData, hasher, signature);
        return matchesSignature;
    }

    private static string DecryptKey()
    {
        var certificate = new X509Certificate2(asymmetrickeyPath,"<certificate-password>");
        
        using var rsaPrivateKey =  (RSACryptoServiceProvider)certificate.PrivateKey;
        
        var ciphertextString = File.ReadAllText(symmetrickeyPath); 
        byte[] ciphertext = Convert.FromBase64String(ciphertextString);
        // false selects PKCS#1 v1.5 padding rather than OAEP, so key.config must have been
        // encrypted with that padding.
        byte[] data = rsaPrivateKey.Decrypt(ciphertext, false);
        string plainText = Encoding.UTF8.GetString(data);
        
        return plainText;
    }

    public static string DecryptQuery(string encryptedText)
    {   // Retrieve symmetrickey using asymmetrickey
        // JSON lacking "key" or "iv" makes the indexer below throw KeyNotFoundException, and
        // nothing here catches it.
        var symKey = JsonConvert.DeserializeObject<Dictionary<string, string>>(DecryptKey());
        
        // Decrypt encoded query using symmetrickey
        var aes = new AesCrypto(symKey["key"], symKey["iv"]);

        return aes.Decrypt(Convert.FromBase64String(encryptedText));
    }
}
