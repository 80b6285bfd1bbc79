/*
 * Shared constants; the three hash-name strings are what AES.CreateHashKey compares,
 * case-sensitively, to pick key derivation.
 */
namespace PelveVik
{
    static class Constants
    {
        public const int debuglevel = 3;
        
        public class cryptographicHash{

            public const string md5 = "MD5";
            public const string sha256 = "SHA256";
            public const string sha1 = "SHA1";
        }
        
    }
    
}
