/*
 * Describes one positional change to a list of CardPresentation values: remove, insert or replace
 * at an index. Callers handle these changes through Match, with one callback per case, rather than
 * by checking types.
 */
namespace Welsabex.App.Shell;

public abstract record CardListEdit
{
    /// <summary>
    /// The private constructor means only the three nested records can derive from this type, so
    /// the three Match callbacks cover every possible edit.
    /// </summary>
    private CardListEdit()
    {
    }

    /// <summary>
    /// Each subtype calls exactly one callback and passes its own fields to it.
    /// </summary>
    public abstract T Match<T>(
        Func<int, T> remove,
        Func<int, CardPresentation, T> insert,
        Func<int, CardPresentation, T> replace);

    public sealed record Remove(int Index) : CardListEdit
    {
        public override T Match<T>(
            Func<int, T> remove,
            Func<int, CardPresentation, T> insert,
            Func<int, CardPresentation, T> replace) => remove(Index);
    }

    public sealed record Insert(int Index, CardPresentation Card) : CardListEdit
    {
        public override T Match<T>(
            Func<int, T> remove,
            Func<int, CardPresentation, T> insert,
            Func<int, CardPresentation, T> replace) => insert(Index, Card);
    }

    public sealed record Replace(int Index, CardPresentation Card) : CardListEdit
    {
        public override T Match<T>(
            Func<int, T> remove,
            Func<int, CardPresentation, T> insert,
            Func<int, CardPresentation, T> replace) => replace(Index, Card);
    }
}
