/*
 * Wraps a raw byte pointer as a sequence, so data in unmanaged memory can be read with foreach and
 * LINQ. Each enumerable stores only the pointer, plus a length where it takes one, and passes them
 * to a matching iterator on every GetEnumerator call, so each enumeration starts again from the
 * same address. The generic variant yields T values, the object variant yields IPtrObject items
 * and can also report their offsets, and the string variant yields strings. The memory behind the
 * pointer must stay valid while any enumerator is in use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.Contracts;

namespace CodeTrack.Common.Communication
{
    public class PtrEnumerable<T> : IEnumerable<T>
    {
        private unsafe byte* _Ptr;
        private long _Length;

        public unsafe PtrEnumerable(byte* ptr, long length = -1)
        {
            _Length = length;
            _Ptr = ptr;
        }

        public unsafe IEnumerator<T> GetEnumerator()
        {
            return new PtrArrayIterator<T>(_Ptr, _Length);
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class PtrObjectEnumerable<T> : IEnumerable<T> where T : IPtrObject
    {
        /// <summary>
        /// Length is not stored; each read walks the whole sequence through GetPointers and counts
        /// the items, so its cost grows with the item count.
        /// </summary>
        public int Length
        {
            get
            {
                return GetPointers().Count();
            }
        }

        public unsafe byte* Ptr;
        public unsafe PtrObjectEnumerable(byte* ptr)
        {
            Ptr = ptr;
        }
        public unsafe IEnumerator<T> GetEnumerator()
        {
            // The object iterator is created with -1 for its length, since this type takes only a
            // start pointer.
            return new PtrObjectArrayIterator<T>(Ptr, -1);
        }

        /// <summary>
        /// Drives the iterator by hand to yield each item's CurrentOffset; the cast holds because
        /// GetEnumerator here returns a PtrObjectArrayIterator.
        /// </summary>
        public IEnumerable<long> GetPointers()
        {
            var enm = (PtrObjectArrayIterator<T>)GetEnumerator();
            while (enm.MoveNext())
            {
                yield return enm.CurrentOffset;
            }
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class PtrStringEnumerable : IEnumerable<string>
    {
        private unsafe byte* _Ptr;
        private long _Length;
        public unsafe PtrStringEnumerable(byte* ptr, long length = -1)
        {
            _Length = length;
            _Ptr = ptr;
        }

        public unsafe IEnumerator<string> GetEnumerator()
        {
            return new PtrStringArrayIterator(_Ptr, _Length);
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
