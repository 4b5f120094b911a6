// net48 stand-in for System.Collections.Generic.IReadOnlySet<T> (.NET 5): a class, not an interface, so that net48's HashSet<T> (which cannot implement it) converts to it implicitly.
using System.Collections;

namespace System.Collections.Generic;

/// <summary>
/// Read-only view of a set. <c>IReadOnlySet&lt;T&gt; s = new HashSet&lt;T&gt;(...)</c> compiles unchanged: the
/// conversion wraps the set without copying, so the view sees the set's comparer and contents.
/// </summary>
public abstract class IReadOnlySet<T> : IReadOnlyCollection<T>
{
    public abstract int Count { get; }

    public abstract bool Contains(T item);

    public abstract IEnumerator<T> GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public static implicit operator IReadOnlySet<T>?(HashSet<T>? set) => set is null ? null : new HashSetView(set);

    private sealed class HashSetView(HashSet<T> set) : IReadOnlySet<T>
    {
        public override int Count => set.Count;
        public override bool Contains(T item) => set.Contains(item);
        public override IEnumerator<T> GetEnumerator() => set.GetEnumerator();
    }
}
