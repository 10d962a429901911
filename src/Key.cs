using System;
using System.Security.Cryptography;
using System.Text;

namespace RENDANOR.MesSyII.Lib
{
    public class Key
    {
        /// <summary>
        /// MD5 of the input's ASCII bytes as 32 lower-case hex digits.
        /// </summary>
        public static string GetMd5Hash(string input)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.ASCII.GetBytes(input)));
        }
    }
}
