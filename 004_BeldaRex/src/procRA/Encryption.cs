using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using ZuModReg;

namespace procRA
{
    /// <summary>
    /// Licence helpers: the cipher of the licence settings, the trial dates and the check of a
    /// network licence code.
    /// </summary>
    public static class Encryption
    {
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("procRA.Encryption");

        /// <summary>
        /// AES with a key and IV derived (RFC 2898) from the key string. Encrypting gives base64;
        /// decrypting takes base64 and throws when the text was not encrypted with this key.
        /// </summary>
        public static string CryptRfc(string text, string key, bool encrypt)
        {
            using (Rfc2898DeriveBytes derived = new Rfc2898DeriveBytes(key, Salt, 1000))
            using (Aes aes = Aes.Create())
            {
                aes.Key = derived.GetBytes(32);
                aes.IV = derived.GetBytes(16);
                using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                {
                    byte[] data = encrypt ? Encoding.UTF8.GetBytes(text) : Convert.FromBase64String(text);
                    byte[] result = transform.TransformFinalBlock(data, 0, data.Length);
                    return encrypt ? Convert.ToBase64String(result) : Encoding.UTF8.GetString(result);
                }
            }
        }

        /// <summary>
        /// Throws when no install date has been recorded.
        /// </summary>
        public static DateTime ReadDateInstalled()
        {
            string s = new ModifyRegistry(Registry.LocalMachine).Read("DateInstalled");
            return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        /// <summary>
        /// Records now as the install date, once: a recorded date is kept, so running the
        /// installer helper again does not restart the trial.
        /// </summary>
        public static void WriteDateInstalled()
        {
            ModifyRegistry modReg = new ModifyRegistry(Registry.LocalMachine);
            if (modReg.Read("DateInstalled") == null)
            {
                modReg.Write("DateInstalled", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
            }
        }

        public static void WriteDateLastRun()
        {
            new ModifyRegistry(Registry.LocalMachine).Write("DateLastRun", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The machines a licence type allows (see LicenceType); int.MaxValue for unlimited,
        /// 0 where the type gives no number.
        /// </summary>
        public static int LicenceTypeToNumberLicences(LicenceType licenceType)
        {
            switch (licenceType)
            {
                case LicenceType.ZUSLS: return 4;
                case LicenceType.ZU05UL: return 5;
                case LicenceType.ZU10UL: return 10;
                case LicenceType.ZU15UL: return 15;
                case LicenceType.ZU20UL: return 20;
                case LicenceType.ZUSSL:
                case LicenceType.ZUA5UL: return int.MaxValue;
                case LicenceType.ZUSSULP:
                case LicenceType.ZUSSULS: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// A network licence code is its details, "product|licence type|expiry date or N/A|security
        /// level", encrypted with the licensee's name as the key. True when the code decrypts to
        /// exactly the details given; securityType is then the level it grants.
        /// </summary>
        public static bool ValidateCode(string licensedTo, ProductType productType, LicenceType licenceType, DateTime? expiry, string code, out LicenceSecurityType securityType)
        {
            securityType = LicenceSecurityType.Unknown;
            try
            {
                string[] details = CryptRfc(code, licensedTo, false).Split('|');
                if (details.Length != 4 || details[0] != productType.ToString() || details[1] != licenceType.ToString()
                    || (details[2] == "N/A" ? (DateTime?)null : DateTime.Parse(details[2], CultureInfo.InvariantCulture)) != expiry)
                {
                    return false;
                }
                securityType = (LicenceSecurityType)Enum.Parse(typeof(LicenceSecurityType), details[3]);
                return securityType != LicenceSecurityType.Unknown;
            }
            catch
            {
                return false;
            }
        }
    }
}
