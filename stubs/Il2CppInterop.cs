/*
 * Stand-in for the IL2CPP interop layer: the base of every wrapped game object, with a native
 * pointer unique to each object and TryCast, and the struct and reference arrays that the game's
 * fields are, here plain managed arrays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _next;

        /// <summary>Stands for the native object's address: unique per object, never zero.</summary>
        public IntPtr Pointer { get; } = new IntPtr(Interlocked.Increment(ref _next) * 16);

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        readonly T[] _items;

        protected Il2CppArrayBase(T[] items) => _items = items;

        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }
}
