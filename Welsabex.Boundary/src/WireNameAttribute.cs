namespace Welsabex.Boundary;

/// <summary>
/// The one spelling a wire enum member has on the wire; <see cref="WireEnumConverter{TEnum}"/> reads it.
/// </summary>
[AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
public sealed class WireNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
