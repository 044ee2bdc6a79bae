/*
 * Extension methods map bools to "Si"/"No" text and back.
 */
using System;

namespace System
{
    public static class GlobalHelpers
    {
        public const string DefaultDivisa = "USD";
        public static bool ToBool(this string value)
        {
            // Null or any text other than "si", ignoring case, gives false.
            return value?.ToLowerInvariant() == "si";
        }

        public static string ToBoolString(this bool value)
        {
            return value ? "Si" : "No";
        }
    }
}
