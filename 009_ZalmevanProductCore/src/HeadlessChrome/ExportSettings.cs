/*
 * Holds PDF export options (paper size and orientation as ints, footer, zoom and an optional
 * password) and manages whether the password is encrypted. The isEncrypted flag records whether
 * password currently holds SecurityHelper ciphertext, and SecurePassword and GetOriginalPassword
 * read it so they don't encrypt twice or decrypt plain text. Get produces a dictionary view with
 * the password masked, and GetSettings returns a copy with the password removed.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.Common.Utils;
using System.Linq;
using System.Reflection;

namespace Zalmevan.ProductCore.HeadlessChrome
{
    public class ExportSettings
    {
        /// <summary>
        /// The properties are nullable so that Load can treat null as a value that was not
        /// supplied.
        /// </summary>
        public int? size { get; set; } = 1;
        public int? orientation { get; set; } = 1;
        public string? footer { get; set; }
        public string? password { get; set; }
        public bool? isPasswordProtected { get; set; } = false;
        public bool? isEncrypted { get; set; } = false;
        public int? zoom { get; set; }

        public ExportSettings()
        {

        }

        /// <summary>
        /// Stores the enum values as ints, with A3 and Landscape as defaults. A call with no
        /// arguments binds to the parameterless constructor instead, which keeps size and
        /// orientation at 1.
        /// </summary>
        public ExportSettings(PaperSize size = PaperSize.A3, PaperOrientation orientation = PaperOrientation.Landscape)
        {
            this.size = (int)size;
            this.orientation = (int)orientation;
        }

        /// <summary>
        /// Changes the password only in the direction asked and only from the opposite state, so
        /// calling it twice with true encrypts once; an empty password is never touched.
        /// </summary>
        public void SecurePassword(bool toEncrypt = true)
        {
            if (!password.IsNullOrEmpty())
            {
                if (isEncrypted == false && toEncrypt)
                {
                    password = SecurityHelper.EncryptToString(password!);
                    isEncrypted = true;
                }
                else if (isEncrypted == true && !toEncrypt)
                {
                    password = SecurityHelper.Decrypt(password!);
                    isEncrypted = false;
                }
            }
        }

        public void UpdatePassword(string key = "")
        {
            password = key;
            SecurePassword();
        }

        /// <summary>
        /// Returns plain text without changing stored state: an empty or unencrypted password comes
        /// back as stored, and an encrypted one is decrypted.
        /// </summary>
        public string GetOriginalPassword()
        {
            return password.IsNullOrEmpty() || isEncrypted != true ? password! : SecurityHelper.Decrypt(this.password!);
        }

        private PropertyInfo[] GetProps()
        {
           return GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
        }

        /// <summary>
        /// Returns a name-to-value dictionary of every public instance property, with the password
        /// replaced by one asterisk per character, so abc becomes ***.
        /// </summary>
        public object Get()
        {
            var nonSensitiveData = GetProps().ToDictionary(
                prop => prop.Name,
                prop => prop.Name == "password" && prop.GetValue(this) is string pwd && pwd != null
                    ? new string('*', pwd.Length) // Mask the password
                    : prop.GetValue(this) // Keep other values unchanged
            );


            return nonSensitiveData;
        }
        /// <summary>
        /// True when the password is made only of asterisks, which is the form Get produces.
        /// </summary>
        private bool IsMaskedPassword()
        {
            return password is not null && !password.IsNullOrEmpty() && password.All(c => c == '*');
        }
        private void ResetPassword()
        {
            password = null;
            isPasswordProtected = false;
        }
        /// <summary>
        /// Works on a copy from DeepCopy, so this instance keeps its password, while the returned
        /// copy has password null and isPasswordProtected false.
        /// </summary>
        public ExportSettings GetSettings(bool isEncrypt = true) {

            
            ExportSettings LSettings = this.DeepCopy();

            LSettings.ResetPassword();

            if (isEncrypt)
            {
                LSettings.SecurePassword();

            }
           
                return LSettings;
        }
        /// <summary>
        /// Copies every non-null public property from other onto this instance, so a null in other
        /// leaves the current value in place; a null other does nothing.
        /// </summary>
        private void Load(ExportSettings? other)
        {
            if (other == null) return;

            var properties = GetProps();
            foreach (var prop in properties)
            {
                var existingValue = prop.GetValue(this);
                var otherValue = prop.GetValue(other);

                if (otherValue is not null)
                {
                    prop.SetValue(this, otherValue);
                }
            }
        }
    }
}
