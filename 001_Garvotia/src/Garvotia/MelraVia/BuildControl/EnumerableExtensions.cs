using System.Collections.Generic;
using System.Linq;

namespace Garvotia.MelraVia.BuildControl
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// True when the sequence is null or has no element.
        /// </summary>
        public static bool IsEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }
    }
}
