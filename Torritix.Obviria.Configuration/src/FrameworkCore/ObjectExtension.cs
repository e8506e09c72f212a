using System;
using System.Collections.Generic;

namespace Torritix.Obviria.FrameworkCore
{
    /// <summary>
    /// Helpers grouped by the type they work on.
    /// </summary>
    public static class ObjectExtension
    {
        public static class System_Type
        {
            /// <summary>
            /// Returns the types that declare <paramref name="type"/>, the nearest first.
            /// </summary>
            public static IEnumerable<Type> DeclaringTypes(Type type)
            {
                for (var declaringType = type.DeclaringType; declaringType != null; declaringType = declaringType.DeclaringType)
                {
                    yield return declaringType;
                }
            }
        }

        public static class System_Collections_IEnumerable
        {
            /// <summary>
            /// Runs <paramref name="action"/> on each item of <paramref name="items"/>.
            /// </summary>
            public static void Execute<T>(IEnumerable<T> items, Action<T> action)
            {
                foreach (var item in items)
                {
                    action(item);
                }
            }
        }
    }
}
