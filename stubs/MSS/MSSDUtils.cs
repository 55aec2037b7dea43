// Stand-in for the field-sales system's MSSDUtils library: a working replacement of the string,
// conversion and decryption helpers that the driver calls, written from its calls.
// Decrypt_MSS uses AES-256-CBC (PKCS7): the text is Base64 of a 16-byte IV followed by the
// cipher text, and the key is SHA-256 of the UTF-8 bytes of password + key.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MSSDUtils
{
    public static class cStrings
    {
        public const char sMSSSEPACL = '\a';
        public const char sMSSSEP2 = '\x02';
        public const char sMSSETX = '\x03';
        public const string sEOT = "\x04";
        public const char sMSSSEPNRLIN = '\x0B';

        public static string sysLeft(this string s, int iLen)
        {
            return s.Length <= iLen ? s : s.Substring(0, iLen);
        }

        public static string sysMiddle(this string s, int iStart)
        {
            return iStart >= s.Length ? "" : s.Substring(iStart);
        }

        public static string sysExtractString(this string s, int iField, char cSep)
        {
            return sysExtractString(s, iField, cSep.ToString());
        }

        public static string sysExtractString(this string s, int iField, string sSep)
        {
            string[] aFields = (s ?? "").Split(new[] { sSep }, StringSplitOptions.None);
            return iField >= 1 && iField <= aFields.Length ? aFields[iField - 1] : "";
        }

        public static string sysQuotedStr(this string s)
        {
            return "'" + s.Replace("'", "''") + "'";
        }

        public static string sysBreakString(this string s, int iSize, int iPart)
        {
            return sysLeft(sysMiddle(s, (iPart - 1) * iSize), iSize);
        }
    }

    public static class cConversions
    {
        public static int sysStringToInt(this string s)
        {
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : 0;
        }

        public static double sysStringToDouble(this string s)
        {
            return double.TryParse((s ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
        }

        // Reads the text as yyyyMMdd; MinValue when it is not a date.
        public static DateTime sysMSSDateToDateTime(this string s)
        {
            return pParse(s, "yyyyMMdd");
        }

        public static DateTime sysMSSDateTimeToDateTime(this string s)
        {
            return pParse(s, "yyyyMMddHHmmss");
        }

        private static DateTime pParse(string s, string sFormat)
        {
            return DateTime.TryParseExact(cStrings.sysLeft(s ?? "", sFormat.Length), sFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt) ? dt : DateTime.MinValue;
        }

        // "HHmm" or "HHmmss" as "HH:mm", or "HH:mm:ss" when bSeconds is true.
        public static string sysMSSTimeFormated(this string s, bool bSeconds)
        {
            string sTime = (s ?? "").Replace(":", "").PadRight(6, '0');
            return sTime.Substring(0, 2) + ":" + sTime.Substring(2, 2) + (bSeconds ? ":" + sTime.Substring(4, 2) : "");
        }

        public static string sysDateToStringStamp(this DateTime dt, bool bTime)
        {
            return dt.ToString(bTime ? "yyyyMMddHHmmss" : "yyyyMMdd", CultureInfo.InvariantCulture);
        }
    }

    public static class cEncryption
    {
        public static bool Decrypt_MSS(string sText, string sPassword, string sKey, out string sPlain, out string sMsg)
        {
            sPlain = "";
            sMsg = "";
            try
            {
                byte[] aData = Convert.FromBase64String(sText);
                using (Aes oAes = Aes.Create())
                using (SHA256 oSha = SHA256.Create())
                {
                    oAes.Key = oSha.ComputeHash(Encoding.UTF8.GetBytes(sPassword + sKey));
                    oAes.IV = aData.Take(16).ToArray();
                    using (ICryptoTransform oDec = oAes.CreateDecryptor())
                        sPlain = Encoding.UTF8.GetString(oDec.TransformFinalBlock(aData, 16, aData.Length - 16));
                }
                return true;
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return false;
            }
        }
    }
}
