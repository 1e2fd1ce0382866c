/*
 * Turns plain strings into stored mask values and reads them back. A value that should be
 * protected is encrypted with SecurityHelper and wrapped as bell prefix, display text and cipher
 * text, separated by semicolons. A value that is left in plain form has any bell characters
 * replaced, so it can never look encrypted. IsEncrypted, GetDisplayText and DecodeMaskValue
 * recognise the prefix and split a stored value back into its display text and decrypted text.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zalmevan.ProductCore.Essentials.Security
{
    public class SecurityCryptoMask
    {
        /// <summary>
        /// The BEL control character (code 7) starts every encrypted mask, so normal text is
        /// unlikely to begin with it by chance.
        /// </summary>
        public static readonly char bellCharacter = Convert.ToChar(7); // Term for \u0007 escape character
        public static readonly string AesEncryptedMaskPrefix = $"{bellCharacter};a#e#s";
        /// <summary>
        /// Fills {0} with the display text and {1} with the cipher text. For example, display text
        /// "#forbidden#" and cipher text "XYZ" give the BEL character followed by
        /// ";a#e#s;#forbidden#;XYZ;".
        /// </summary>
        public static readonly string AesEncryptedMaskPrefixWithDisplayText = AesEncryptedMaskPrefix + ";{0};{1};";

        public static string GetEncodedText(string text, bool shouldEncrypt, string displayText = "#forbidden#")
        {
            // Normalizing first means a plain text value that began with a BEL character cannot be
            // taken for an encrypted mask later.
            text = NormalizePlainText(text);
            bool isEncrypted = false;
            if (shouldEncrypt)
            {
                text = SecurityHelper.EncryptToString(text);
                isEncrypted = true;
            }
            return isEncrypted ? AesEncryptedMaskPrefixWithDisplayText.FormatWith(displayText, text) : text;
        }

        public static string NormalizePlainText(string text)
        {
            // Null and empty strings are returned unchanged; every BEL character becomes the
            // literal text "[BEL]".
            return string.IsNullOrEmpty(text) ? text : text.Replace(bellCharacter.ToString(), "[BEL]");
        }

        public static bool IsEncrypted(string text)
        {
            // A null value counts as not encrypted.
            return text?.StartsWith(AesEncryptedMaskPrefix) ?? false;
        }

        public static string GetDisplayText(string encryptedText)
        {
            var result = DecryptWithDisplayText(encryptedText);
            return result.displayText;
        }

        private static (string displayText, string decryptedText) DecryptWithDisplayText(string maskValue)
        {   
            // Builds a pattern that matches the whole value and captures the display text and the
            // cipher text between the semicolons. The first lazy group stops at the earliest
            // semicolon that still lets the rest match, so a display text that contains a
            // semicolon gets split there.
            string encPrefixPattern = "^" + AesEncryptedMaskPrefixWithDisplayText.FormatWith("(.*?)", "(.*?)") + "$";
            Match match = Regex.Match(maskValue, encPrefixPattern);
            if (match.Success)
            {                
                var displayText = match.Groups[1].Value;
                var encryptedText = match.Groups[2].Value;                
                return (displayText, SecurityHelper.Decrypt(encryptedText));
            }
            else
            {
                Log.Error("Can't get displayText from encrypted text : " + maskValue);
            }
            // A value that doesn't match yields "-" for both parts rather than null.
            return ("-", "-");
        }

        /// <summary>
        /// Returns null for null or empty input and when decryption throws. Text without the prefix
        /// is returned as it is. A prefixed value with the wrong layout returns "-".
        /// </summary>
        public static string DecodeMaskValue(string maskValue)
        {
            try
            {
                if (!maskValue.IsNullOrEmpty())
                {
                    if (maskValue.StartsWith(AesEncryptedMaskPrefix))
                        return DecryptWithDisplayText(maskValue).decryptedText;                    
                    else
                        return maskValue;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }        
    }
}
