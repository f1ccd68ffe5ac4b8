// Stand-in for the AES helper of the vendor SDK (LOEngineSDK) used by the League debug window.
// AES-CBC with PKCS7 padding; key and IV are the UTF-8 bytes of the given strings, cut or
// zero-padded to a valid AES key size and to the 16-byte block; the cipher text is Base64.
using System;
using System.Security.Cryptography;
using System.Text;

namespace LOEngineSDK
{
    public static class EncryptHelper
    {
        public static string AESEncrypt(string data, string iv, string key)
        {
            using (Aes aes = Create(iv, key))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(data);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public static string AESDecrypt(string data, string iv, string key)
        {
            using (Aes aes = Create(iv, key))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] cipher = Convert.FromBase64String(data);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        private static Aes Create(string iv, string key)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            int keySize = keyBytes.Length <= 16 ? 16 : keyBytes.Length <= 24 ? 24 : 32;
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = Fit(keyBytes, keySize);
            aes.IV = Fit(Encoding.UTF8.GetBytes(iv), 16);
            return aes;
        }

        private static byte[] Fit(byte[] bytes, int size)
        {
            byte[] result = new byte[size];
            Array.Copy(bytes, result, Math.Min(bytes.Length, size));
            return result;
        }
    }
}
