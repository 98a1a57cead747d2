/*
 * Declares ExtensionAttribute so that extension methods compile on a framework that lacks it, then
 * adds three array helpers. Append concatenates two arrays, Include adds items not already
 * present, and Exclude drops listed items.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Method | AttributeTargets.Class)]
    public sealed class ExtensionAttribute : Attribute { }
}

namespace instrumentation_setup
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// A null array counts as empty, e.g. [1,2] and [3] give [1,2,3], and two nulls give an
        /// empty array.
        /// </summary>
        public static T[] Append<T>(this T[] left, T[] right)
        {
            T[] newArray = new T[(left == null ? 0 : left.Length) + (right == null ? 0 : right.Length)];
            if (left != null)
            {
                Array.Copy(left, newArray, left.Length);
            }
            if (right != null)
            {
                Array.Copy(right, 0, newArray, (left == null ? 0 : left.Length), right.Length);
            }
            return newArray;
        }

        /// <summary>
        /// Keeps left's order and its duplicates, and adds each right item only if no equal item is
        /// built yet. For example, [1,2] with [2,3,3] gives [1,2,3]. Built elements must be
        /// non-null for Equals, and right must be non-null.
        /// </summary>
        public static T[] Include<T>(this T[] left, T[] right)
        {
            System.Collections.Generic.List<T> toBuild = new System.Collections.Generic.List<T>((left == null ? new T[0] : left));
            foreach (T item in right)
            {
                if (!toBuild.Exists((element) => { return element.Equals(item); }))
                {
                    toBuild.Add(item);
                }
            }
            return toBuild.ToArray();
        }
        /// <summary>
        /// Keeps from's order, e.g. [1,2,3,2] excluding [2] gives [1,3]. Elements of exclude must
        /// be non-null for Equals.
        /// </summary>
        public static T[] Exclude<T>(this T[] from, T[] exclude)
        {
            System.Collections.Generic.List<T> toBuild = new System.Collections.Generic.List<T>();

            foreach (T item in from)
            {
                if (!Array.Exists<T>(exclude, delegate (T element) { return element.Equals(item); }))
                {
                    toBuild.Add(item);
                }
            }
            return toBuild.ToArray();
        }
    }
}
