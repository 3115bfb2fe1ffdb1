/*
 * Pads a String-type value toward a target length with tab-and-space pairs, one pair per five
 * missing characters, followed by spaces numbering the remainder minus one. Example: "ab" with
 * length 14 is missing 12 characters, giving two "\t " pairs and one space. Other types, and
 * values already long enough, are returned unchanged.
 */
using Briletec.MorBook.Domain.Enums;

namespace Briletec.MorBook.Api.Helpers
{
    public static class StringHelper
    {
        public static string GetSpaceFilledValue(this string value, int length, PropertyType type)
        {
            if (length > (value?.Length ?? 0) && type == PropertyType.String)
            {
                var plainLength = length - (value?.Length ?? 0);
                var tabCount = plainLength / 5;
                string tabs = "";
                var spaceCount = plainLength % 5;
                spaceCount = spaceCount > 0 ? spaceCount - 1 : spaceCount;

                for (var i = 0; i < tabCount; i++)
                {
                    tabs += new string('\t', 1) + new string(' ', 1);
                }

                return value + tabs + new string(' ', spaceCount);
            }

            return value;
        }
    }
}
