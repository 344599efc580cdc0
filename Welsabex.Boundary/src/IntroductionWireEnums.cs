using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// How the introduction is presented. No spelling is named by this build yet, so every word reads
/// as <see cref="Unknown"/>.
/// </summary>
[JsonConverter(typeof(WireEnumConverter<IntroductionPresentation>))]
public enum IntroductionPresentation
{
    Unknown,
}

/// <summary>
/// A journey action a coach step runs. No spelling is named by this build yet, so every word reads
/// as <see cref="Unknown"/>.
/// </summary>
[JsonConverter(typeof(WireEnumConverter<IntroductionJourneyAction>))]
public enum IntroductionJourneyAction
{
    Unknown,
}
