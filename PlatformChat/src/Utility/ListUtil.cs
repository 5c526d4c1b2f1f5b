/*
 * Returns the shared empty ImmutableList as an IList, so adding to it throws
 * NotSupportedException.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace PlatformChat.Utility
{
    public static class ListUtil
    {
        public static IList<T> EmptyList<T>()
        {
            return ImmutableList<T>.Empty;
        }
    }
}
