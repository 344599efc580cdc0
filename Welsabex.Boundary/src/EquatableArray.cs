using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

#pragma warning disable 1591

namespace Welsabex.Boundary
{
    internal sealed class EquatableArray<T> : IReadOnlyList<T>, IEquatable<EquatableArray<T>>
    {
        private readonly T[] items;

        /// <summary>
        /// Keeps the given array, not a copy; changing it afterwards changes equality and the hash.
        /// </summary>
        internal EquatableArray(T[] items)
        {
            this.items = items;
        }

        public int Count => items.Length;
        public T this[int index] => items[index];

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // Content equality, which record equality needs from its members: every literal is its own array in
        // .NET, so the reference equality EqualityComparer falls back to can tell two equal literals apart.
        public bool Equals(EquatableArray<T>? other) => other is not null
            && Count == other.Count
            && items.SequenceEqual(other.items);

        public override bool Equals(object? other) => other is not null
            && other.GetType() == GetType()
            && Equals((EquatableArray<T>)other);

        /// <summary>
        /// Adds items in order, as SequenceEqual compares them, so equal contents hash alike; any
        /// two empty arrays are equal.
        /// </summary>
        public override int GetHashCode()
        {
            HashCode acc = new();
            foreach (T item in items)
                acc.Add(item);
            return acc.ToHashCode();
        }
    }
}
