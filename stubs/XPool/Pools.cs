// Replacement for MackySoft.XPool's collection pools (ListPool, ArrayPool), which no registry serves.
using System.Collections.Generic;

namespace MackySoft.XPool.Collections
{
    /// <summary>
    /// A pool of lists.
    /// </summary>
    public class ListPool<T>
    {
        private readonly Stack<List<T>> pool = new Stack<List<T>>();

        /// <summary>
        /// The shared pool.
        /// </summary>
        public static ListPool<T> Shared { get; } = new ListPool<T>();

        /// <summary>
        /// A list from the pool, or a new one when the pool is empty.
        /// </summary>
        public List<T> Rent()
        {
            return pool.Count > 0 ? pool.Pop() : new List<T>();
        }

        /// <summary>
        /// Clears a list and puts it back into the pool.
        /// </summary>
        public void Return(List<T> list)
        {
            list.Clear();
            pool.Push(list);
        }
    }

    /// <summary>
    /// A pool of arrays, handing on to System.Buffers.ArrayPool.
    /// </summary>
    public class ArrayPool<T>
    {
        /// <summary>
        /// The shared pool.
        /// </summary>
        public static ArrayPool<T> Shared { get; } = new ArrayPool<T>();

        /// <summary>
        /// An array of at least the given length.
        /// </summary>
        public T[] Rent(int minimumLength)
        {
            return System.Buffers.ArrayPool<T>.Shared.Rent(minimumLength);
        }
    }
}
