using System;

namespace Beldeno.Tools
{
    public static class StringTools
    {
        /// <summary>
        /// True when the string is a Guid in any of Guid.TryParse's forms.
        /// </summary>
        public static bool IsGuid(string value)
        {
            Guid guid;
            return Guid.TryParse(value, out guid);
        }
    }
}
