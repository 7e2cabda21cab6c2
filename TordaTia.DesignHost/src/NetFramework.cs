// What the code uses from .NET Core that .NET Framework 4.8 lacks: the marker type that init accessors (and so
// records) compile against, and the deconstruction of dictionary entries in foreach.
using System.Collections.Generic;

namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit { }
}

namespace TordaTia.DesignHost
{
    internal static class NetFramework
    {
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> entry, out TKey key, out TValue value)
        {
            key = entry.Key;
            value = entry.Value;
        }
    }
}
