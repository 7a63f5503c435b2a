using System.Security.Cryptography;
using System.Text;

namespace Evrario.Utils
{
    public static class StringExtensions
    {
        /// <summary>
        /// The MD5 of the UTF-8 text as 32 lower-case hex digits; null stays null.
        /// </summary>
        public static string CalculateMD5Hash(this string input)
        {
            if (input == null)
            {
                return null;
            }

            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(input));
            StringBuilder builder = new StringBuilder();
            foreach (byte b in hash)
            {
                builder.Append(b.ToString("x2"));
            }
            return builder.ToString();
        }
    }
}
