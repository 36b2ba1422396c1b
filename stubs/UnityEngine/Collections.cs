// Stand-in for Unity.Collections.NativeArray<T>: a managed array with the native container's lifetime (IsCreated, Dispose).
using System;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] items;

        /// <summary>
        /// Both constructors ignore the allocator, while Unity rejects Invalid and None with an
        /// ArgumentException.
        /// </summary>
        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }
            items = (T[])array.Clone();
        }

        public NativeArray(int length, Allocator allocator)
        {
            items = new T[length];
        }

        public bool IsCreated => items != null;

        public int Length => Check().Length;

        public T this[int index]
        {
            get => Check()[index];
            set => Check()[index] = value;
        }

        public T[] ToArray() => (T[])Check().Clone();

        public void Dispose()
        {
            Check();
            items = null;
        }

        T[] Check()
        {
            if (items == null)
            {
                throw new ObjectDisposedException("The NativeArray has been disposed or was never created.");
            }
            return items;
        }
    }
}
