// Stand-in for Il2CppSystem: the game's own copies of a few .NET base types.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppSystem
{
    public partial class Type
    {
        /// <summary>
        /// Holds just a name; Il2CppSystem.Type describes a whole runtime type.
        /// </summary>
        public Type(string name) { Name = name; }
        public string Name { get; }
    }

    public enum DateTimeKind { Unspecified, Utc, Local }

    public partial struct DateTime
    {
        public DateTime(long ticks, DateTimeKind kind) { Ticks = ticks; Kind = kind; }
        public long Ticks { get; }
        public DateTimeKind Kind { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public partial class List<T> : IEnumerable<T>
    {
        readonly System.Collections.Generic.List<T> _items = new();
        public int Count => _items.Count;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public void Add(T item) => _items.Add(item);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
