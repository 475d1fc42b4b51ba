using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RenneVex
{
    public class AES
    {
        // AES-CBC with zero padding; key and iv are text (32 and 16 characters), the data Base64.
        public String AESDecrypt(String base64, String key, String iv)
        {
            byte[] data = Convert.FromBase64String(base64);
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.Zeros;
                using (ICryptoTransform decryptor = aes.CreateDecryptor(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(iv)))
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
                }
            }
        }

        // The decrypted text of a file that holds AESDecrypt's Base64 text; "" when there is no file.
        public String GET_DES_FromFile(String path, String key, String iv)
        {
            if (!File.Exists(path))
            {
                return "";
            }
            return AESDecrypt(File.ReadAllText(path).Trim(), key, iv);
        }
    }
}
