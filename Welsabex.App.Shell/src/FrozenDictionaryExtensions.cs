/*
 * Returns a new frozen Guid-keyed map with one entry added or replaced, leaving the original
 * unchanged.
 */
using System.Collections.Frozen;

namespace Welsabex.App.Shell;

internal static class FrozenDictionaryExtensions
{
	internal static FrozenDictionary<Guid, TValue> SetItem<TValue>(this FrozenDictionary<Guid, TValue> map, Guid key, TValue value)
	{
		var dict = map.ToDictionary();
		// An existing key is overwritten rather than duplicated.
		dict[key] = value;
		return dict.ToFrozenDictionary();
	}
}
