/*
 * Extension helpers for any object, string or sequence: null and empty tests, and a ForEach that
 * calls the action on each item in enumeration order. A null sequence throws when enumerated.
 */
using System;
using System.Collections.Generic;

namespace Utilities.Extensions
{
    public static class ObjectExtensions
    {
        public static bool IsNull(this object value)
        {
            return value == null;
        }

        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
            {
                action(item);
            }
        }
    }
}
