using System;
using System.Collections.Generic;

namespace CodeTrack.Common
{
    public static class Extensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            // A null sequence is a no-op, not an exception.
            if (items == null) return;
            foreach (var item in items)
                action(item);
        }

        /// <summary>
        /// Merges lists that are each ordered by <paramref name="key"/> into <paramref name="target"/>, keeping that order
        /// (on equal keys the earlier list comes first).
        /// </summary>
        public static void ZipOrdered<T>(Func<T, IComparable> key, List<T> target, params List<T>[] sources)
        {
            // Sources are only read, and target is appended to, not cleared. Each step calls key
            // once per unfinished source, so n items from k lists cost up to n·k calls.
            var positions = new int[sources.Length];
            while (true)
            {
                int next = -1;
                IComparable nextKey = null;
                for (int i = 0; i < sources.Length; i++)
                {
                    if (positions[i] >= sources[i].Count) continue;
                    var k = key(sources[i][positions[i]]);
                    // The strict < keeps the earlier list's item on equal keys.
                    if (next == -1 || k.CompareTo(nextKey) < 0)
                    {
                        next = i;
                        nextKey = k;
                    }
                }
                if (next == -1) return;
                target.Add(sources[next][positions[next]++]);
            }
        }
    }
}
