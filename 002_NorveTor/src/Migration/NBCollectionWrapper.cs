/*
 * Moves items between the engine's COM collection type INBCollection and ordinary .NET
 * collections. Items are read by a zero-based ulong index up to GetCount(), and the dynamic casts
 * bind each COM item to the requested generic type at run time. When converting out of a COM
 * collection with a converter, each source item is released right after conversion, so the caller
 * keeps only converted results.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NBEngineLib;

namespace NorveTor.Migration
{
    public static class NBCollectionWrapper
    {
        /// <summary>
        /// Passes each item to dispose and then clears the collection. With a null dispose the
        /// collection is only cleared, and a null collection does nothing.
        /// </summary>
        public static void ReleaseAll<TSource>(INBCollection sourceNBCollection, Action<TSource> dispose)
        {
            if (null == sourceNBCollection)
            {
                return;
            }
            if (null != dispose)
            {
                for (ulong Index = 0; Index < sourceNBCollection.GetCount(); Index++)
                {
                    dynamic curItem = sourceNBCollection.At(Index);
                    dispose(curItem);
                }
            }
            sourceNBCollection.Clear();
        }

        public static INBCollection ConvertAll<TSource, TDest>(IEnumerable<TSource> enumerableSource, Converter<TSource, TDest> converter)
        {
            if (null == enumerableSource || null == enumerableSource.GetEnumerator())
            {
                return null;
            }
            // Returns null only for a null source; an empty source yields a new, empty COM
            // collection. With no converter, the source values are added as they are.
            INBCollection destCollection = (NBCollection)Activator.CreateInstance(NBEngineLib.ComObject.GetTypeFromCLSID(new Guid("E2C2C754-98C1-4CAB-9C12-5D2DC26885B2")));
            IEnumerator<TSource> enumerable = enumerableSource.GetEnumerator();

            if (null == converter)
            {
                while (enumerable.MoveNext())
                {
                    destCollection.Add(enumerable.Current);
                }
                return destCollection;
            }

            while (enumerable.MoveNext())
            {
                destCollection.Add(converter(enumerable.Current));
            }
            return destCollection;
        }

        public static void ConvertAll<TSource, TDest>(INBCollection sourceNBCollection, ICollection<TDest> destCollection, Converter<TSource, TDest> converter)
        {
            if (null == sourceNBCollection)
            {
                return;
            }
            // A null or read-only destination throws ArgumentNullException. A null source returns
            // before this check.
            if (null == destCollection || destCollection.IsReadOnly)
            {
                throw new ArgumentNullException();
            }
            if (null == converter)
            {
                for (ulong Index = 0; Index < sourceNBCollection.GetCount(); Index++)
                {
                    destCollection.Add((dynamic)sourceNBCollection.At(Index));
                }
                return;
            }

            for (ulong Index = 0; Index < sourceNBCollection.GetCount(); Index++)
            {
                TSource curItem = (dynamic)sourceNBCollection.At(Index);
                // Null items are skipped, so the destination can gain fewer items than GetCount()
                // reports.
                if (null != curItem)
                {
                    destCollection.Add(converter(curItem));
                    NBEngineLib.ComObject.Release(curItem);
                }
            }
        }

        /// <summary>
        /// Counts must match and each source item must equal some destination item. Only presence
        /// is checked, not multiplicity: [a, a, b] against [a, b, b] returns true.
        /// </summary>
        public static bool Equals<T>(ICollection<T> sourceNBCollection, List<T> destCollection)
        {
            if (null == sourceNBCollection || null == destCollection || sourceNBCollection.Count != destCollection.Count)
            {
                return false;
            }

            foreach (T source in sourceNBCollection)
            {
                if (!destCollection.Exists(
                    delegate(T destItem)
                    {
                        return source.Equals(destItem);
                    }
                    )
                   )
                {
                    return false;
                }
            }

            return true;
        }
    }
}
