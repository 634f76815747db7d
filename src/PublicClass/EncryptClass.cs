/*
 * One static DES decryption: Base64 text in, UTF-8 text out, with the same short string supplying
 * both the key and the IV.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Service.PublicClass
{
    /// <summary>
    /// 加密解密。
    /// </summary>
    public class EncryptClass
    {
        /// <summary>
        /// DES解密(CBC,PKCS7),密钥与向量均为key的ASCII字节
        /// </summary>
        /// <param name="text">Base64密文</param>
        /// <param name="key">8位密钥</param>
        /// <returns>UTF-8明文</returns>
        public static string Decrypt(string text, string key)
        {
            // Text that is not valid Base64 throws FormatException here, before any cryptography
            // runs.
            byte[] data = Convert.FromBase64String(text);
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
            {
                // DES takes exactly 8 key bytes, so a key of any other length makes this setter
                // throw; characters outside ASCII become '?' bytes.
                des.Key = Encoding.ASCII.GetBytes(key);
                des.IV = Encoding.ASCII.GetBytes(key);
                using (ICryptoTransform decryptor = des.CreateDecryptor())
                {
                    // With a wrong key, the padding check usually throws CryptographicException
                    // rather than giving garbled text.
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
                }
            }
        }
    }
}
