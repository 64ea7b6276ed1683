/*
 * Extension helpers for sequences. They cover indexed iteration over generic and non-generic
 * enumerables, a median of doubles, and sequence or single-value equality that tolerates null.
 * They also provide null-safe emptiness tests and splitting a sequence into fixed-size batches for
 * a callback. Each method works alone; none shares state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace calbelor.common.EnumeratorExtensions
{
    public static class EnumeratorExtension
    {
        /// <summary>
        /// IEnumerableの各要素に対して指定したアクションを実行する拡張メソッド
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> enumerable, Action<int, T> act)
        {
            // The index counts items in enumeration order starting at 0. It is passed to the
            // action before the item.
            int i = 0;
            foreach (var item in enumerable)
            {
                act.Invoke(i, item);
                i++;
            }
        }

        /// <summary>
        /// Non-generic counterpart, for collections that only implement
        /// System.Collections.IEnumerable. Items arrive as object.
        /// </summary>
        public static void ForEach<T>(this System.Collections.IEnumerable enumerable, Action<int, object> act)
        {
            int i = 0;
            foreach (var item in enumerable)
            {
                act.Invoke(i, item);
                i++;
            }
        }

        /// <summary>
        /// 中央値
        /// </summary>
        public static double Median(this IEnumerable<double> source)
        {
            if (!source.Any())
            {
                throw new InvalidOperationException("Cannot compute median for an empty set.");
            }
            // This is a deferred query. Each Count and ElementAt call below enumerates and sorts
            // the source again, so the source must yield the same items each time.
            var sortedList = from number in source orderby number select number;

            // For an even count the two middle items are at itemIndex-1 and itemIndex. Example:
            // {4,1,3,2} sorts to 1,2,3,4, count 4, itemIndex 2, result (3+2)/2 = 2.5. For {5,1,3}
            // itemIndex is 1 and the result is 3.
            int itemIndex = sortedList.Count() / 2;

            if (sortedList.Count() % 2 == 0)
            {
                // Even number of items in list.
                return ((sortedList.ElementAt(itemIndex) + sortedList.ElementAt(itemIndex - 1)) / 2);
            }
            else
            {
                // Odd number of items in list.
                return sortedList.ElementAt(itemIndex);
            }
        }

        /// <summary>
        /// Null を含めても等価性を比較できる。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="first"></param>
        /// <param name="second"></param>
        /// <returns></returns>
        public static bool SequenceEqualNullable<T>(this IEnumerable<T> first, IEnumerable<T> second, bool eq_null = true)
        {
            // Two null sequences count as equal only when eq_null is true. Exactly one null is
            // always unequal.
            if (first == null && second == null) { return eq_null; }
            if (first == null || second == null) { return false; }
            using (var e1 = first.AsEnumerable().GetEnumerator())
            using (var e2 = second.AsEnumerable().GetEnumerator())
            {
                var comparer = EqualityComparer<T>.Default;
                while (e1.MoveNext())
                {
                    // A failing MoveNext means second is shorter than first, which gives false.
                    // Items are compared with the default comparer for T, which accepts null
                    // items.
                    if (!(e2.MoveNext() && comparer.Equals(e1.Current, e2.Current)))
                    {
                        return false;
                    }
                }
                // All items of first matched. Any item left in second means second is longer, so
                // the sequences differ.
                if (e2.MoveNext())
                {
                    return false;
                }
                return true;
            }
        }

        public static bool EqualsNullable<T>(this T first, T second)
        {
            // The default comparer handles null on either side, so no NullReferenceException
            // arises when first is null.
            return EqualityComparer<T>.Default.Equals(first, second);
        }

        public static bool HasValues<TSource>(this IEnumerable<TSource> source)
        {
            // A null source is treated as having no values instead of throwing.
            if(source == null) { return false; }
            if (!source.Any()) { return false; }
            return true;
        }

        public static bool HasValues<TSource>(this IEnumerable<TSource> source, Func<TSource, bool> predicate)
        {
            if (source == null) { return false; }
            // True only when at least one item satisfies predicate. A null source gives false.
            if (!source.Any(predicate)) { return false; }
            return true;
        }

        /// <summary>
        /// Calls action with consecutive batches of at most bucketSize items, in source order.
        /// Example: five items with bucketSize 2 give batches [a,b], [c,d], [e].
        /// </summary>
        public static void BulkProcess<TSource>(this IEnumerable<TSource> source, int bucketSize, Action<List<TSource>> action)
        {
            if (source == null) { throw new ArgumentException("source is null"); }
            if (bucketSize < 1) { throw new ArgumentOutOfRangeException("illegal bucketSize=" + bucketSize); }
            if (action == null) { throw new ArgumentException("action is null"); }
            List<TSource> sinkBuff = new List<TSource>(bucketSize);
            foreach (var each in source)
            {
                sinkBuff.Add(each);
                if(sinkBuff.Count >= bucketSize)
                {
                    // The action gets a new list because the buffer is cleared and refilled next.
                    // The action may keep or change its batch.
                    action(new List<TSource>(sinkBuff));
                    sinkBuff.Clear();
                }
            }
            // Sends the final partial batch. An empty source never calls action.
            if(sinkBuff.Count > 0)
            {
                action(new List<TSource>(sinkBuff));
                sinkBuff.Clear();
            }
        }
    }
}
