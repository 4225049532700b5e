/*
 * Turns a string into a lowercase hex MD5 digest, using a shared provider and ASCII encoding by
 * default.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Sage.Utilities
{
    static public class HashHelper
    {
        static public string ComputeHash(string value)
        {
            return HashHelper.ComputeHash(HashHelper.DefaultMD5, HashHelper.DefaultEncoding, value);
        }

        static public string ComputeHash(MD5CryptoServiceProvider md5, Encoding encoding, string value)
        {
            byte[] arrayBytes;
            lock (md5)
            {
                arrayBytes = md5.ComputeHash(encoding.GetBytes(value));
            }
            // BitConverter yields "AB-01" for the bytes 0xAB, 0x01. Removing the dashes and
            // lowercasing gives "ab01", 32 characters for a 16-byte MD5 digest.
            string strHash = BitConverter.ToString(arrayBytes);
            return strHash.Replace("-", "").ToLower();
        }

        static public MD5CryptoServiceProvider DefaultMD5 = new MD5CryptoServiceProvider();
        static public Encoding DefaultEncoding = Encoding.ASCII;
    }
}
