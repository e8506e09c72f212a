using System;
using System.Collections.Generic;

namespace Torritix.Obviria.FrameworkCore
{
    public static class FluentExtension
    {
        /// <summary>
        /// Passes <paramref name="value"/> to <paramref name="function"/>.
        /// </summary>
        public static TResult Pipe<T, TResult>(this T value, Func<T, TResult> function)
        {
            return function(value);
        }

        /// <summary>
        /// Removes the items that match from <paramref name="list"/> and returns them.
        /// </summary>
        public static List<T> MoveAll<T>(this List<T> list, Predicate<T> match)
        {
            var moved = list.FindAll(match);
            list.RemoveAll(match);
            return moved;
        }
    }
}
