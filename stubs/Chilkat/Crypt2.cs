// Stand-in for Chilkat's Crypt2 (not served): the members that the program calls, as AES from
// System.Security.Cryptography (PaddingScheme 0 is PKCS#7; strings are UTF-8; "hex" or "base64" encodings).
using System;
using System.Security.Cryptography;
using System.Text;

namespace Chilkat
{
    public class Crypt2
    {
        /// <summary>
        /// This stub always encrypts with AES and ignores CryptAlgorithm, whereas Chilkat's Crypt2
        /// also offers other algorithms such as Blowfish, DES and 3DES.
        /// </summary>
        public string CryptAlgorithm = "aes";
        public string CipherMode = "cbc";
        public int KeyLength = 256;
        public int PaddingScheme;
        public string EncodingMode = "base64";
        byte[] iv = new byte[16], key = new byte[32];

        public void SetEncodedIV(string ivStr, string encoding) { iv = Decode(ivStr, encoding); }
        public void SetEncodedKey(string keyStr, string encoding) { key = Decode(keyStr, encoding); }

        public string EncryptStringENC(string str)
        {
            byte[] data = Encoding.UTF8.GetBytes(str);
            using (ICryptoTransform t = Aes().CreateEncryptor()) return Encode(t.TransformFinalBlock(data, 0, data.Length));
        }

        public string DecryptStringENC(string str)
        {
            byte[] data = Decode(str, EncodingMode);
            using (ICryptoTransform t = Aes().CreateDecryptor()) return Encoding.UTF8.GetString(t.TransformFinalBlock(data, 0, data.Length));
        }

        Aes Aes()
        {
            Aes aes = System.Security.Cryptography.Aes.Create();
            aes.KeySize = KeyLength;
            aes.Mode = CipherMode.ToLowerInvariant() == "ecb" ? System.Security.Cryptography.CipherMode.ECB : System.Security.Cryptography.CipherMode.CBC;
            // Padding is fixed to PKCS#7 here, so PaddingScheme has no effect in this stub, unlike
            // Chilkat.
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            aes.IV = iv;
            return aes;
        }

        string Encode(byte[] data)
        {
            return EncodingMode.ToLowerInvariant() == "hex" ? BitConverter.ToString(data).Replace("-", "") : Convert.ToBase64String(data);
        }

        static byte[] Decode(string s, string encoding)
        {
            if (encoding.ToLowerInvariant() != "hex") return Convert.FromBase64String(s);
            byte[] b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(2 * i, 2), 16);
            return b;
        }
    }
}
