/*
 * Encrypts and decrypts strings with TripleDES in ECB mode. The key text's ASCII bytes are hashed
 * with MD5, and the 16-byte hash becomes the cipher key. Encrypt turns UTF-8 bytes into Base64
 * ciphertext and Decrypt reverses the steps, so both calls need the same key text. Each method
 * returns null or empty input unchanged and returns null when anything inside the try fails.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Daldevel.Utils
{
    public static class EncryptionUtils
    {
        public static string Decrypt(string encryptedString, string key)
        {
            if (String.IsNullOrEmpty(encryptedString))
            {
                return encryptedString;
            }

            try
            {
                TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
                MD5CryptoServiceProvider hashMD5 = new MD5CryptoServiceProvider();

                // Key to generate cryption startup.
                string szKey = key;

                // Assigne the key.
                byte[] pwdhash = hashMD5.ComputeHash(ASCIIEncoding.ASCII.GetBytes(szKey));
                // A 16-byte key gives TripleDES its two-key form, where the first 8 bytes also
                // serve as the third subkey.
                des.Key = pwdhash;

                // The mode and the default PKCS7 padding must match Encrypt. With a wrong key or
                // altered input, unpadding fails and null is returned.
                des.Mode = CipherMode.ECB;

                // Converts the entry string in array of bytes.
                byte[] bytesExpDecrypt = Convert.FromBase64String(encryptedString);

                // Decrypts
                byte[] bytesDecrypt = des.CreateDecryptor().TransformFinalBlock(bytesExpDecrypt, 0, bytesExpDecrypt.Length);

                // Returns un byte convert in string.
                string strOut = Encoding.UTF8.GetString(bytesDecrypt);

                return strOut;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string Encrypt(string str, string key)
        {
            if (String.IsNullOrEmpty(str))
            {
                return str;
            }

            try
            {
                // PKCS7 padding rounds the output up to the next 8-byte block. For example, 5
                // UTF-8 bytes encrypt to 8 bytes, which Base64 renders as 12 characters, and 8
                // bytes grow to 16.
                TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
                MD5CryptoServiceProvider hashMD5 = new MD5CryptoServiceProvider();

                // Assigne the key.
                byte[] pwdhash = hashMD5.ComputeHash(ASCIIEncoding.ASCII.GetBytes(key));
                // A null key throws inside the try and so yields null.
                des.Key = pwdhash;

                des.Mode = CipherMode.ECB;

                // Converts the entry string in array of bytes.
                byte[] bytesExpEncrypt = UTF8Encoding.UTF8.GetBytes(str);

                // Returns a string converted in byte.
                return Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(bytesExpEncrypt, 0, bytesExpEncrypt.Length));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
