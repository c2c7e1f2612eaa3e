/*
 * Small string helpers: null-or-empty tests and ordinal, case-insensitive comparisons.
 */
using System;

namespace CyleNia.ZenbeLio
{
    public static class StringExtensions
    {
        public static bool HasValue(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        public static bool DoesNotHaveValue(this string value)
        {
            return !value.HasValue();
        }

        public static bool EqualsIgnoreCase(this string value, string toCompare)
        {
            return string.Equals(value, toCompare, StringComparison.OrdinalIgnoreCase);
        }

        public static bool StartWithIgnoreCase(this string value, string toCompare)
        {
            // A null value throws NullReferenceException and a null toCompare
            // ArgumentNullException; EqualsIgnoreCase instead accepts nulls, two nulls comparing
            // equal.
            return value.StartsWith(toCompare, StringComparison.OrdinalIgnoreCase);
        }
    }
}
