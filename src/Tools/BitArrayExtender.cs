/*
 * Renders a BitArray as a string of 0 and 1 digits in index order; for example, true, false, true
 * gives 101.
 */
namespace BluBoxControlServer.Tools
{
    using System;
    using System.Collections;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    public static class BitArrayExtender
    {
        public static string ConvertToString(this BitArray array)
        {
            var sb = new StringBuilder();

            foreach (bool b in array)
            {
                // Invariant culture keeps the digits the same in every locale, and an empty array
                // yields an empty string.
                sb.Append(Convert.ToInt32(b).ToString(CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }
    }
}
