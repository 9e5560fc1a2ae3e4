// Stand-in for Il2CppInterop: the object base and the managed views of native arrays.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public partial class Il2CppObjectBase
    {
        static long _next = 0x10000;
        public IntPtr Pointer { get; private set; } = Next();
        static IntPtr Next() => new(Interlocked.Add(ref _next, 16));
        /// <summary>A field-by-field copy with a pointer of its own.</summary>
        internal Il2CppObjectBase CloneObject() { var o = (Il2CppObjectBase)MemberwiseClone(); o.Pointer = Next(); return o; }
        /// <summary>
        /// Unlike Il2CppInterop, which checks the native class and wraps the same native object as
        /// T, this is a managed as-cast, so it gives null unless the object already is a T.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public Il2CppSystem.Type GetIl2CppType() => new Il2CppSystem.Type(GetType().Name);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract partial class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) { Items = items; }
        public int Length => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        internal T[] ToArray() => (T[])Items.Clone();
    }

    public partial class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long length) : base(new T[length]) { }
        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
    }

    public partial class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long length) : base(new T[length]) { }
        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }
}
