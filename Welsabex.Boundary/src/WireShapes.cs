using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// The empty object `{}` a case without fields carries on the wire.
internal sealed record WireEmptyObject
{
    /// <summary>
    /// Private, so Instance is the only value and NoneKey always hands out that one.
    /// </summary>
    private WireEmptyObject()
    {
    }

    public static WireEmptyObject Instance { get; } = new WireEmptyObject();
}

/// The `{"id": ...}` payload a sprint case carries on the wire.
internal sealed record WireIdPayload([property: JsonPropertyName("id")] string Id);
