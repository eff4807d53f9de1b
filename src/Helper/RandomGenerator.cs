/*
 * Builds a string of the requested length from cryptographically random characters; GetInt32's
 * upper bound is exclusive, so each character code falls from 65 to 121, and a size of zero gives
 * an empty string.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GardaRio.Helper
{
    public class RandomGenerator

    {
        public string GenerateRandomString(int size)
        {
            var output = new StringBuilder();

            for (var i = 0; i < size; i++)
            {
                output.Append((char)RandomNumberGenerator.GetInt32(65,122));
            }

            return output.ToString();
        }
    }
}
