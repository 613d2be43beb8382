// Stand-in for the IL2CPP interop layer: the game's native objects, arrays and nullables are
// plain managed ones here.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> where T : class
    {
        readonly T[] items;

        public Il2CppReferenceArray(long length)
        {
            items = new T[length];
        }

        public Il2CppReferenceArray(T[] items)
        {
            this.items = items;
        }

        public int Length => items.Length;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }
    }
}

namespace Il2CppSystem
{
    /// <summary>Base of the engine's and the game's objects.</summary>
    public class Object
    {
        static long lastPointer;

        /// <summary>Stands for the native object's address: one for each object.</summary>
        public IntPtr Pointer { get; } = new IntPtr(Interlocked.Increment(ref lastPointer));

        public Type GetIl2CppType() => new Type(GetType().FullName);

        public T TryCast<T>() where T : Object => this as T;
    }

    public class Type
    {
        public Type(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }
    }

    public class Nullable<T> : Object where T : struct
    {
        public Nullable() { }

        public Nullable(T value)
        {
            HasValue = true;
            Value = value;
        }

        public bool HasValue { get; }
        public T Value { get; }
    }
}
