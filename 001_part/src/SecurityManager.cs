/*
 * Text helpers behind a static Singleton, in two pairs. AES-256 in CBC mode with PKCS7 padding
 * turns a UTF-8 string into Base64 ciphertext and back. GZip turns a UTF-8 string into Base64
 * compressed bytes and back. Each reverse method only accepts its partner's output: malformed
 * Base64 or wrong bytes throw from the Base64, cipher or GZip step.
 */
using System;
using System.IO;

using System.Text;
using System.Security.Cryptography;
using System.IO.Compression;

using UnityEngine;

public class SecurityManager : MonoBehaviour
{    
    // SINGLETON
    public static SecurityManager SharedInstance;
    public static SecurityManager Singleton { get { return SharedInstance; } }

    string key = "REPLACE_WITH_32_CHAR_AES_KEY_000"; // 32 characters for 256-bit encryption
    string iv = "REPLACE_16CH_IV_";
    public void Awake()
    {
        SharedInstance = this;
    }

    public string AESEncryption(string inputData)
    {
        using AesCryptoServiceProvider myAes = new AesCryptoServiceProvider();
        myAes.BlockSize = 128;
        myAes.KeySize = 256;
        // Key and IV are the ASCII bytes of the fields, so key must be exactly 32 bytes and iv
        // exactly 16, or the assignment throws.
        myAes.Key = Encoding.ASCII.GetBytes(key);
        myAes.IV = Encoding.ASCII.GetBytes(iv);
        myAes.Mode = System.Security.Cryptography.CipherMode.CBC;
        myAes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;

        byte[] inputBytes = Encoding.UTF8.GetBytes(inputData);
        using var encryptor = myAes.CreateEncryptor(myAes.Key, myAes.IV);
        
        // The ciphertext is the UTF-8 length rounded up to the next 16-byte block, where an exact
        // multiple gains a full block. For example, 5 bytes give 16 (24 Base64 chars) and 16 bytes
        // give 32 (44 chars).
        return Convert.ToBase64String(encryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length));
    }

    public string AESDecryption(string inputData)
    {
        using AesCryptoServiceProvider myAes = new AesCryptoServiceProvider();
        myAes.BlockSize = 128;
        myAes.KeySize = 256;
        myAes.Key = Encoding.ASCII.GetBytes(key);
        myAes.IV = Encoding.ASCII.GetBytes(iv);
        myAes.Mode = System.Security.Cryptography.CipherMode.CBC;
        myAes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;

        byte[] encryptedBytes = Convert.FromBase64String(inputData);
        // With no arguments, CreateDecryptor uses the Key and IV just set, matching the
        // encryptor's explicit ones.
        using var decryptor = myAes.CreateDecryptor();
        byte[] decryptedData = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);

        return Encoding.UTF8.GetString(decryptedData);
    }

    public string Compress(string inputData)
    {
        byte[] inputBytes = Encoding.UTF8.GetBytes(inputData);

        using (MemoryStream outputStream = new MemoryStream())
        {
            // The GZip stream is disposed before ToArray so its final block and footer reach
            // outputStream.
            using (GZipStream gzipStream = new GZipStream(outputStream, CompressionMode.Compress))
            {
                gzipStream.Write(inputBytes, 0, inputBytes.Length);
            }

            byte[] compressedBytes = outputStream.ToArray();

            return Convert.ToBase64String(compressedBytes);
        }
    }

    public string Decompress(string inputData)
    {

        using (MemoryStream inputStream = new MemoryStream(Convert.FromBase64String(inputData)))
        {
            using (GZipStream gzipStream = new GZipStream(inputStream, CompressionMode.Decompress))
            {
                // StreamReader decodes as UTF-8 by default, matching the encoding Compress used.
                using (StreamReader reader = new StreamReader(gzipStream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
