using CloudPackManager.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CloudPackManager.Services
{
    static class Encryption
    {
        public static byte[] getHashBuffer(string Text)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(Text ?? "");
            return md5.ComputeHash(inputBytes);
        }

        public static string getHashData(this string Text)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(Text ?? "");

            string base64 = Convert.ToBase64String(md5.ComputeHash(inputBytes));

            return Assistant.ReplaceInvalidChars(base64.Replace("=", ""));
        }

        public static byte[] getSHA256(string text)
        {
            System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(text ?? "");
            return sha.ComputeHash(inputBytes);
        }

        public static string Encrypt(this string content)
        {
            return Encrypt(content, WPServer.Instance.Token.id);
        }

        public static string Encrypt(this string content, string password)
        {
            content = (content ?? "").Trim();
            if (string.IsNullOrWhiteSpace(password))
                return content;

            byte[] IV = getHashBuffer(password.Trim());
            List<byte> sha_bytes = getSHA256(string.Join("", password.Reverse())).ToList();
            byte[] encrypted;
            using (Aes aes = Aes.Create())
            {
                aes.Key = sha_bytes.ToArray();
                aes.IV = IV;

                // Create encryptor object
                ICryptoTransform cryptoTransform = aes.CreateEncryptor(aes.Key, aes.IV);

                // Encryption will be done in memory, so we use MemoryStream object
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    // CryptoStream object ensures that all operations will be done with our ICryptoTransform object (cryptor)
                    using (System.Security.Cryptography.CryptoStream cs = new CryptoStream(ms, cryptoTransform, System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        // StreamWriter is used to write all content to the CryptoStream
                        using (System.IO.StreamWriter sW = new System.IO.StreamWriter(cs))
                        {
                            sW.Write(content ?? "");
                        }   // Now we have encrypted text bytes in the MemoryStream object

                        encrypted = ms.ToArray();
                    }
                }
            }

            return Convert.ToBase64String(encrypted);
        }

        public static bool IsEncrypt(this string content)
        {
            if (content.StartsWith("Encrypted -"))
                return true;
            return false;
        }

        public static string Decrypt(this string content)
        {
            return Decrypt(content, WPServer.Instance.Token.id);
        }

        public static string Decrypt(this string content, string password, bool isCheckEncrypted = true)
        {
            string org_text = content;
            if (string.IsNullOrWhiteSpace(password))
                return content;

            if (content.StartsWith("Encrypted -"))
                content = content.Replace("Encrypted - ", "");
            else if (isCheckEncrypted)
                return content;

            byte[] IV = getHashBuffer(password.Trim());
            List<byte> sha_bytes = getSHA256(string.Join("", password.Reverse())).ToList();

            // The result of our decryption
            string plaintext = "";
            try
            {
                byte[] cipherText = Convert.FromBase64String(content);
                using (Aes aes = Aes.Create())
                {
                    aes.Key = sha_bytes.ToArray();
                    aes.IV = IV;

                    // Create decryptor object
                    ICryptoTransform cryptoTransform = aes.CreateDecryptor(aes.Key, aes.IV);

                    // decryption will be done in memory, so we use a MemoryStream
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(cipherText))
                    {
                        // CryptoStream object ensures that all operations will be done with the cryptor object
                        using (System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(ms, cryptoTransform, System.Security.Cryptography.CryptoStreamMode.Read))
                        {
                            // StreamReader is used in order we read all from the CryptoStream

                            // Until the end of file
                            using (System.IO.StreamReader sR = new System.IO.StreamReader(cs))
                            {
                                // Read all chars, convert to string
                                plaintext = sR.ReadToEnd();
                            }
                        }
                    }
                }

                return plaintext;
            }
            catch
            {
                return org_text;
            }
        }
    }
}
