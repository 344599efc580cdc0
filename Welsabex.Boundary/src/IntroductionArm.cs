/*
 * An empty record, so its JSON form is an object with no properties.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

public sealed record IntroductionArm
{
}
