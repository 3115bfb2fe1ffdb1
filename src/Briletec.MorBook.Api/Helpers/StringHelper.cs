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
                string textl = "";
                var ostalos = plainLength % 5;
                ostalos = ostalos > 0 ? ostalos - 1 : ostalos;

                for (var i = 0; i < tabCount; i++)
                {
                    textl += new string('\t', 1) + new string(' ', 1);
                }

                return value + textl + new string(' ', ostalos);
            }

            return value;
        }
    }
}
