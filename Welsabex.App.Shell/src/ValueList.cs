using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// An immutable sequence with deep value equality — record equality falls to Array's
/// reference identity.
[CollectionBuilder(typeof(ValueList), nameof(ValueList.Create))]
[JsonConverter(typeof(ValueListConverterFactory))]
public sealed class ValueList<T> : IReadOnlyList<T>, IEquatable<ValueList<T>>
{
    public static ValueList<T> Empty { get; } = new([]);
    private readonly T[] _items;

    /// <summary>
    /// The array is kept without a copy. Create and the converter only pass arrays that nothing
    /// else holds.
    /// </summary>
    internal ValueList(T[] items) => _items = items;

    public int Count => _items.Length;
    public T this[int index] => _items[index];
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    /// <summary>
    /// Elements are compared in order with T's default equality.
    /// </summary>
    public bool Equals(ValueList<T>? other) => other is not null && _items.SequenceEqual(other._items);
    public override bool Equals(object? obj) => Equals(obj as ValueList<T>);
    /// <summary>
    /// Equal lists always have equal lengths, so this agrees with Equals. Lists with the same Count
    /// share a hash.
    /// </summary>
    public override int GetHashCode() => _items.Length;
}

public static class ValueList
{
    /// <summary>
    /// Every empty list is the one shared Empty instance. A non-empty span is copied into a new
    /// array.
    /// </summary>
    public static ValueList<T> Create<T>(ReadOnlySpan<T> items) =>
        items.IsEmpty ? ValueList<T>.Empty : new([.. items]);
}

/// Writes a value list as its JSON array; reading an empty array (or null) falls back
/// to the shared Empty value.
public sealed class ValueListConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(ValueList<>);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(
            typeof(Converter<>).MakeGenericType(typeToConvert.GetGenericArguments()[0]))!;

    private sealed class Converter<T> : JsonConverter<ValueList<T>>
    {
        /// <summary>
        /// Read is called for a JSON null too, so a null property reads as Empty rather than null.
        /// </summary>
        public override bool HandleNull => true;

        public override ValueList<T> Read(
            ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType == JsonTokenType.Null
                ? ValueList<T>.Empty
                : JsonSerializer.Deserialize<T[]>(ref reader, options) is { Length: > 0 } items
                    ? new ValueList<T>(items)
                    : ValueList<T>.Empty;

        public override void Write(
            Utf8JsonWriter writer, ValueList<T> value, JsonSerializerOptions options) =>
            JsonSerializer.Serialize(writer, value?.ToArray(), options);
    }
}
