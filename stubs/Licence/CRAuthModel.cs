// Stand-in for the licence model CRAuthModel (missing): it accepts no key. See README, "Stand-ins".
// decode_key/decode_key2 refuse every key (false, no checksum, no expiry, no feature bits), so every check
// ends in its refusal.
// Pwd2Rex32/Rex322Pwd are the encoding of the passwords and PINs that the program stores (the service's
// database password in rcoll_serv_conf.xml, a crypto contact's PIN). The original encoding is missing; this
// is one of the stand-in's own: the UTF-8 bytes XOR'd with the bytes of "RCollector", as upper-case hex.
// "" stays "". It is no check and no hidden string of the code passes through it.
using System;

namespace ixvobex
{
    public class CRAuthModel
    {
        /// <summary>
        /// Feature bits of the first key byte. No caller names a value.
        /// </summary>
        public enum ERCollOption { }

        /// <summary>
        /// Feature bits of the second key byte, as CRWorkerTr.check_auth tests them.
        /// </summary>
        public enum ERCollOption2 { RC_FEATURE_BYTE2_FNS211 = 32 }

        /// <summary>
        /// Feature bits of the third key byte, as CRWorkerTr.check_auth tests them.
        /// </summary>
        public enum ERCollOption3 { RC_FEATURE_BYTE3_NOTAR234 = 1 }

        public static string ERCollOption2ToStr(ERCollOption2 opt)
        {
            switch (opt)
            {
                case ERCollOption2.RC_FEATURE_BYTE2_FNS211: return "211-П";
            }
            return opt.ToString();
        }

        public static string ERCollOption3ToStr(ERCollOption3 opt)
        {
            switch (opt)
            {
                case ERCollOption3.RC_FEATURE_BYTE3_NOTAR234: return "Нотариат 234-ФЗ";
            }
            return opt.ToString();
        }

        /// <summary>
        /// The stand-in keeps no state, so there is nothing to prepare.
        /// </summary>
        public static void init()
        {
        }

        /// <summary>
        /// Refuses every key: no checksum, an expiry that has always passed.
        /// </summary>
        public static bool decode_key(string encoded_key, out byte[] crc, out DateTime valid_to)
        {
            crc = null;
            valid_to = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// Refuses every key: no checksum, an expiry that has always passed, no feature bits.
        /// </summary>
        public static bool decode_key(string encoded_key, out byte[] crc, out DateTime valid_to, out byte features)
        {
            features = 0;
            return decode_key(encoded_key, out crc, out valid_to);
        }

        /// <summary>
        /// Refuses every key: no checksum, an expiry that has always passed, no feature bits.
        /// </summary>
        public static bool decode_key2(string encoded_key, out byte[] crc, out DateTime valid_to,
            out byte features1, out byte features2, out byte features3)
        {
            features2 = 0;
            features3 = 0;
            return decode_key(encoded_key, out crc, out valid_to, out features1);
        }

        /// <summary>
        /// CRC-32 (IEEE) of the UTF-8 bytes of the text, 4 bytes, low byte first.
        /// </summary>
        public static void my_crc32(string text, out byte[] crc)
        {
            uint c = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(text ?? ""))
            {
                c ^= b;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? (c >> 1) ^ 0xEDB88320 : c >> 1;
                }
            }
            crc = BitConverter.GetBytes(~c);
        }

        /// <summary>
        /// True only when both checksums are present and equal byte for byte.
        /// </summary>
        public static bool compare_crc(byte[] crc1, byte[] crc2)
        {
            if (crc1 == null || crc2 == null || crc1.Length != crc2.Length)
            {
                return false;
            }
            for (int i = 0; i < crc1.Length; i++)
            {
                if (crc1[i] != crc2[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static readonly byte[] pwd_mask = System.Text.Encoding.ASCII.GetBytes("RCollector");

        /// <summary>
        /// The stored form back to the password: hex pairs XOR'd with the mask, read as UTF-8.
        /// </summary>
        public static string Rex322Pwd(string coded)
        {
            byte[] b = new byte[coded.Length / 2];
            for (int i = 0; i < b.Length; i++)
            {
                b[i] = (byte)(Convert.ToByte(coded.Substring(2 * i, 2), 16) ^ pwd_mask[i % pwd_mask.Length]);
            }
            return System.Text.Encoding.UTF8.GetString(b);
        }

        /// <summary>
        /// The password to its stored form: UTF-8 bytes XOR'd with the mask, as upper-case hex.
        /// </summary>
        public static string Pwd2Rex32(string pwd)
        {
            byte[] b = System.Text.Encoding.UTF8.GetBytes(pwd);
            for (int i = 0; i < b.Length; i++)
            {
                b[i] ^= pwd_mask[i % pwd_mask.Length];
            }
            return BitConverter.ToString(b).Replace("-", "");
        }
    }
}
