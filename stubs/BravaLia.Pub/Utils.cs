// Stand-in for the maker's small helpers: card track encryption (DES under a key derived from the
// caller's, so that weak keys such as the all-zero placeholder work), date text, and truncation.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BravaLia.Pub
{
    public static class EncryptUtils
    {
        // The 15-character track text shown to the member, one-way: the last block of the text's
        // DES in CBC mode (so it depends on the whole text), first 15 hex digits.
        public static string DesEncryptCardTrack15(string text, byte[] key)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            DES des = Des(key);
            des.Mode = CipherMode.CBC;
            des.IV = new byte[8];
            using (ICryptoTransform t = des.CreateEncryptor())
                return BitConverter.ToString(t.TransformFinalBlock(data, 0, data.Length), data.Length / 8 * 8).Replace("-", "").Substring(0, 15);
        }

        // The track as stored in HYK_HYXX.CDNR: DES of the text, in hex, and back.
        public static string DesEncryptCardTrackSecondly(string text, byte[] key)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            using (ICryptoTransform t = Des(key).CreateEncryptor())
                return BitConverter.ToString(t.TransformFinalBlock(data, 0, data.Length)).Replace("-", "");
        }

        public static string DesDecryptCardTrackSecondly(string hex, byte[] key)
        {
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            using (ICryptoTransform t = Des(key).CreateDecryptor())
                return Encoding.ASCII.GetString(t.TransformFinalBlock(data, 0, data.Length));
        }

        static DES Des(byte[] key)
        {
            DES des = DES.Create();
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.PKCS7;
            using (MD5 md5 = MD5.Create())
                des.Key = md5.ComputeHash(key).Take(8).ToArray();
            return des;
        }
    }

    public static class FormatUtils
    {
        public static string DatetimeToString(DateTime time) { return time.ToString("yyyy-MM-dd HH:mm:ss"); }
    }

    public static class MathUtils
    {
        public static int Truncate(double value) { return (int)Math.Truncate(value); }
    }
}
