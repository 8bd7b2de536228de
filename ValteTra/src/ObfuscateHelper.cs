/*
 * XORs each character's code with the key, so applying XorIt twice with the same key returns the
 * input; only the key's low 16 bits affect the result.
 */
namespace ValteTra
{
    using System.Text;

    public class ObfuscateHelper
    {
        public static string XorIt(string input, int key)
        {
            StringBuilder sb = new StringBuilder(input);
            StringBuilder result = new StringBuilder(input.Length);
            for (int i = 0; i < input.Length; i++)
            {
                char c = sb[i];
                result.Append((char)(c ^ key));
            }

            return result.ToString();
        }
    }
}
