/*
 * Hashes the UTF-8 bytes of a string with MD5 and returns the 16-byte digest as 32 uppercase hex
 * characters; "X2" pads each byte to two digits.
 */
using System.Security.Cryptography;
using System.Text;

public static class MD5Utils
{
    public static string GetMD5HashCode(string inputString)
    {
        MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
        byte[] inputBytes = Encoding.UTF8.GetBytes(inputString);

        byte[] hash = md5.ComputeHash(inputBytes);

        StringBuilder stringBuilder = new StringBuilder();

        foreach (byte b in hash)
        {
            stringBuilder.Append(b.ToString("X2"));
        }

        return stringBuilder.ToString();
    }
}
