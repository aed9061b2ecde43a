/*
 * Turns an enum type's values into a typed sequence, in the order Enum.GetValues returns them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DLCCompilerCLI
{
    public static class EnumUtils
    {
        public static IEnumerable<T> GetValues<T>()
        {
            return Enum.GetValues(typeof(T)).Cast<T>();
        }
    }
}
