// Stand-in for the game's IL2CPP interop layer (Il2CppInterop, Il2CppSystem): plain managed objects and arrays.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>
        /// Each object's Pointer is a counter value that points at no memory. In the real interop
        /// layer it is the object's address in the IL2CPP heap.
        /// </summary>
        private static readonly ConditionalWeakTable<Il2CppObjectBase, object> Pointers = new();
        private static long lastPointer;

        /// <summary>The object's native address: one of its own for each object, never zero.</summary>
        public IntPtr Pointer => (IntPtr)Pointers.GetValue(this, _ => (IntPtr)Interlocked.Increment(ref lastPointer));

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"{GetType().Name} is not {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] items;

        protected Il2CppArrayBase(T[] items) => this.items = items;

        public int Length => items.Length;
        public int Count => items.Length;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        /// <summary>
        /// This returns the backing array itself, so writes to the result change this array. In the
        /// real layer the elements live in native memory, and the conversion copies them into a new
        /// managed array.
        /// </summary>
        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.items;
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }

        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }

    public static class DelegateSupport
    {
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Delegate =>
            @delegate as TIl2Cpp ?? (TIl2Cpp)Delegate.CreateDelegate(typeof(TIl2Cpp), @delegate.Target, @delegate.Method);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>
        /// This does nothing here. The real ClassInjector registers the managed type with the
        /// IL2CPP runtime so that native code can create and find it.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
    }

    public sealed class Type : Object
    {
        public Type(System.Type managed) => Managed = managed;

        public System.Type Managed { get; }
        public string Name => Managed.Name;
        public string FullName => Managed.FullName;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> items = new();

        public int Count => items.Count;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public void Add(T item) => items.Add(item);
        public bool Remove(T item) => items.Remove(item);
        public void Clear() => items.Clear();
        public bool Contains(T item) => items.Contains(item);

        public Enumerator GetEnumerator() => new(items);
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        public sealed class Enumerator : Il2CppSystem.Object
        {
            private readonly System.Collections.Generic.List<T> items;
            private int index = -1;

            internal Enumerator(System.Collections.Generic.List<T> items) => this.items = items;

            public T Current => items[index];
            public bool MoveNext() => ++index < items.Count;
        }
    }
}
