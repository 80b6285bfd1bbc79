/*
 * Helpers that turn text into Base64 ciphertext and back. DES uses the ASCII key bytes directly as
 * both key and IV in ECB mode. AES and AES256 both run Rijndael with a key derived by
 * AES.CreateHashKey, an IV of zero bytes and zero padding, so AES.Decrypt reverses the output of
 * either Encrypt. A missing key throws to the caller, while failures inside the cipher work are
 * logged through Global.log and returned as an empty string. Base64 only re-encodes UTF-16 text.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace PelveVik.Utils
{
    public static class DES
    {
        /// <summary>
        /// The key must be exactly 8 ASCII characters, because DES takes a 64-bit key and the IV
        /// argument must match the 8-byte block; any other length makes CreateEncryptor throw
        /// inside the try, and the result is empty.
        /// </summary>
        public static string EncryptECB(string orginalstr, string key)
        {
            // This check is outside the try, so a null or empty key reaches the caller as
            // ArgumentNullException instead of being logged.
            if (String.IsNullOrEmpty(key))
                throw new ArgumentNullException("  No Key For Encryption\n");

            byte[] keyArray = Encoding.ASCII.GetBytes(key);
            String encryptStr = string.Empty;
            try
            {
                // Empty text is rejected inside the try, so it is logged and yields an empty
                // string.
                if (String.IsNullOrEmpty(orginalstr))
                    throw new ArgumentNullException("  No String For Encryption\n");

                DESCryptoServiceProvider cryptoSP = new DESCryptoServiceProvider();
                cryptoSP.Mode = CipherMode.ECB;
                MemoryStream stream = new MemoryStream();   //定义内存流
                CryptoStream cStream = new CryptoStream(stream, cryptoSP.CreateEncryptor(keyArray, keyArray), CryptoStreamMode.Write);//加密流
                // StreamWriter encodes the text as UTF-8 without a byte-order mark.
                StreamWriter sWriter = new StreamWriter(cStream);//在加密流上使用写入器
                sWriter.Write(orginalstr);      //把加密串写入写入器
                sWriter.Flush();
                // The writer is flushed first so all buffered text is in the CryptoStream before
                // FlushFinalBlock writes the last padded block.
                cStream.FlushFinalBlock();      //强制写入 流缓存
                sWriter.Flush();
                // GetBuffer returns the whole internal buffer, which can be longer than the data,
                // so Length bounds the bytes encoded. For example, 5 characters pad to one 8-byte
                // block, which is 12 Base64 characters.
                encryptStr = Convert.ToBase64String(stream.GetBuffer(), 0, (int)stream.Length);
                 
            }
            catch (Exception ex)
            {
				Global.log.PrintText("PluginError - DES Encrypt....." + ex.Message);
            }
            return encryptStr;
        }
        
        
        public static string DecryptECB(string encryptStr, string key)
        {   

            // Unlike EncryptECB, the key is not checked first; a null key makes
            // Encoding.ASCII.GetBytes throw before the try, so that exception reaches the caller.
            byte[] keyArray = Encoding.ASCII.GetBytes(key);
            String decryptStr = string.Empty;
            try
            {
                if (String.IsNullOrEmpty(encryptStr))
                    throw new ArgumentNullException("  No String For Decryption\n");

                DESCryptoServiceProvider cryptoSP = new DESCryptoServiceProvider();     //实例化des加密类对象
                cryptoSP.Mode = CipherMode.ECB;    //CIPHER MODE类型为ECB
                // Invalid Base64 throws here. That error and any other decryption error are
                // logged, and an empty string is returned.
                MemoryStream mm = new MemoryStream(Convert.FromBase64String(encryptStr));//定义内存流
                CryptoStream cStream = new CryptoStream(mm, cryptoSP.CreateDecryptor(keyArray, keyArray), CryptoStreamMode.Read);  //加密流
                StreamReader sReader = new StreamReader(cStream);   //在加密流上使用读取器

                // StreamReader honours a byte-order mark and otherwise reads UTF-8, which matches
                // what EncryptECB wrote.
                decryptStr = sReader.ReadToEnd();   //读取串
            }
            catch (Exception ex)
            {
                Global.log.PrintText("PluginError - DES Decrypt....." + ex.Message);
            }
            return decryptStr;
        }
    }

    static class Base64
    {
        /// <summary>
        /// Encodes the UTF-16LE bytes of the text. For example, "A" becomes bytes 41 00 and then
        /// "QQA=", which differs from Base64 of UTF-8 text, so only Base64Decode reverses it.
        /// </summary>
        internal static String Base64Encode(String plainText)
        {
            var plainTextBytes = System.Text.Encoding.Unicode.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// A FormatException from malformed input is not caught here.
        /// </summary>
        internal static String Base64Decode(String base64EncodedData)
        {
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.Unicode.GetString(base64EncodedBytes);
        }
    }
    
    
    
    static class AES
    {
        /// <summary>
        /// type selects the key derivation in CreateHashKey; the default SHA256 yields a 32-byte
        /// key, so a 256-bit cipher key.
        /// </summary>
        static public string Encrypt(string orginalstr, string key, string type = Constants.cryptographicHash.sha256)
        {
            string encryptStr = string.Empty;
            if (String.IsNullOrEmpty(key))
                throw new ArgumentNullException("  No Key For Encryption\n");

            try
            {
                if (String.IsNullOrEmpty(orginalstr))
                    throw new ArgumentNullException("  No String For Encryption\n");

                // Rijndael.Create defaults to CBC mode and a 128-bit block, and Decrypt depends on
                // the same defaults.
                using (Rijndael aes = Rijndael.Create())
                {

                    // Setting Key throws for any length other than 16, 24 or 32 bytes; because
                    // this is inside the try, that failure is logged and an empty string is
                    // returned.
                    aes.Key = CreateHashKey(key, type);
                    // 设置偏移量
                    aes.IV = new byte[16];
                    // 填充模式
                    aes.Padding = PaddingMode.Zeros;

                    ICryptoTransform encryptor = aes.CreateEncryptor();
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (CryptoStream cStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                        {

                            using (StreamWriter sWriter = new StreamWriter(cStream))
                            {
                                // Disposing the writer closes the CryptoStream, which writes the
                                // final zero-padded block, so the bytes are read only after this
                                // using block. MemoryStream.ToArray still works once the stream is
                                // closed. For example, "hello" (5 bytes) pads to one 16-byte
                                // block, which is 24 Base64 characters.
                                sWriter.Write(orginalstr);
                            }



                            // 通过流读出加密数据转为byte[]数组
                            encryptStr = Convert.ToBase64String(memoryStream.ToArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("PluginError - AES Encrypt....." + ex.Message);
            }

            return encryptStr;
        }

        /// <summary>
        /// Needs the same key text and type that were used to encrypt.
        /// </summary>
        static public string Decrypt(string encryptStr, string key, string type = Constants.cryptographicHash.sha256)
        {
            string decryptStr = string.Empty;
            if (String.IsNullOrEmpty(key))
                throw new ArgumentNullException("  No Key For Encryption\n");
            try
            {
                if (String.IsNullOrEmpty(encryptStr))
                    throw new ArgumentNullException("  No String For Decryption\n");

                using (Rijndael aes = Rijndael.Create())
                {

                    // 待解密数据的key，需要和加密的key一致
                    aes.Key = CreateHashKey(key, type);
                    // 设置偏移量
                    aes.IV = new byte[16];

                    // 填充模式
                    aes.Padding = PaddingMode.Zeros;
                    ICryptoTransform decryptor = aes.CreateDecryptor();
                    using (MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(encryptStr)))
                    {
                        using (CryptoStream cStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            // 获取解密后的内容

                            using (StreamReader sReader = new StreamReader(cStream))
                            {
                                decryptStr = sReader.ReadToEnd();
                            }


                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("PluginError - AES Decrypt....." + ex.Message);
            }
            // Zero padding leaves '\0' characters after the text, so trailing NULs are trimmed;
            // text that itself ended in '\0' loses those characters too.
            return decryptStr.TrimEnd('\0');
        }

        /// <summary>
        /// Matches type exactly and case-sensitively against the Constants names: MD5 gives 16
        /// bytes, SHA256 gives 32, and SHA1 is cut from 20 to 16. Any other string, such as
        /// "sha256", falls through to the raw ASCII key bytes, which must then be 16, 24 or 32
        /// bytes long. A null type throws NullReferenceException, and non-ASCII key characters all
        /// encode as '?'.
        /// </summary>
        public static byte[] CreateHashKey(string key, string type)
        {
            if (type.Equals(Constants.cryptographicHash.md5))
            {

                MD5 md5 = MD5.Create();
                byte[] inputBuffer = Encoding.ASCII.GetBytes(key);
                byte[] hashKey = md5.ComputeHash(inputBuffer);

                return hashKey;
            }

            else if (type.Equals(Constants.cryptographicHash.sha256))
            {

                SHA256 sha256 = SHA256.Create();
                byte[] inputBuffer = Encoding.ASCII.GetBytes(key);
                byte[] hashKey = sha256.ComputeHash(inputBuffer);

                return hashKey;
            }
            else if (type.Equals(Constants.cryptographicHash.sha1))
            {

                SHA1 sha1 = SHA1.Create();
                byte[] inputBuffer = Encoding.ASCII.GetBytes(key);
                byte[] hashKey = sha1.ComputeHash(inputBuffer);
                // AES takes a 128-bit key: the first 16 bytes of the 20-byte hash
                Array.Resize(ref hashKey, 16);

                return hashKey;
            }
            else
            {

                byte[] inputBuffer = Encoding.ASCII.GetBytes(key);
                return inputBuffer;
            }
        }
    }

    /// <summary>
    /// Same cipher setup as AES.Encrypt, except that the key and IV are passed explicitly to
    /// CreateEncryptor and the full exception text is logged. For given inputs its output is
    /// identical, so AES.Decrypt reads it back.
    /// </summary>
    class AES256
    {
        static public string Encrypt(string orginalstr, string key, string type = Constants.cryptographicHash.sha256)
        {
            string encryptStr = string.Empty;
            if (String.IsNullOrEmpty(key))
                throw new ArgumentNullException("  No Key For Encryption\n");

            try
            {
                if (String.IsNullOrEmpty(orginalstr))
                    throw new ArgumentNullException("  No String For Encryption\n");

                using (Rijndael aes = Rijndael.Create())
                {

                    aes.Key = AES.CreateHashKey(key, type);
                    // 设置偏移量
                    aes.IV = new byte[16];
                    // 填充模式
                    aes.Padding = PaddingMode.Zeros;

                    ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (CryptoStream cStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                        {

                            using (StreamWriter sWriter = new StreamWriter(cStream))
                            {
                                sWriter.Write(orginalstr);
                            }



                            // 通过流读出加密数据转为byte[]数组
                            encryptStr = Convert.ToBase64String(memoryStream.ToArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("PluginError - AES256 Encrypt....."+ex.ToString());
            }

            return encryptStr;
        }

      
    }
}
