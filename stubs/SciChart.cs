// Stand-in for SciChart (not served here): the one extension that src/ calls.
using System.Collections.Generic;
using System.Linq;

namespace SciChart.Core.Extensions
{
    public static class EnumerableExtensions
    {
        public static bool IsEmpty<T>(this IEnumerable<T> enumerable) => !enumerable.Any();
    }
}
