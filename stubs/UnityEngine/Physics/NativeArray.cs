// Stand-in for Unity.Collections NativeArray<T> and Allocator (Unity's native containers): a plain managed array.
using System;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    /// <summary>A fixed-length array; IsCreated until disposed. Copies share the same storage, as in Unity.</summary>
    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] _items;

        public NativeArray(int length, Allocator allocator)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            _items = new T[length];
        }

        public int Length => _items?.Length ?? 0;

        public bool IsCreated => _items != null;

        public T this[int index]
        {
            get { return Items[index]; }
            set { Items[index] = value; }
        }

        public void Dispose()
        {
            if (_items == null) throw new ObjectDisposedException("The NativeArray has already been deallocated.");
            _items = null;
        }

        private T[] Items => _items ?? throw new ObjectDisposedException("The NativeArray has been deallocated.");
    }
}
