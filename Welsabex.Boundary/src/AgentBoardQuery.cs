using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// What the board is asked for when a snapshot is taken.
///
/// The panel's locale and time zone are sent on every snapshot request instead of being left to
/// the host to guess.
///
/// The query is typed so that what is sent is checked before it leaves. A value with no wire
/// spelling is refused, and so is an unreadable sprint pick. The type exists to make such a
/// request impossible.
/// </summary>
public sealed record AgentBoardQuery
{
	/// <summary>
	/// Only TryCreate builds a query and every setter is private init, so each instance has passed
	/// its checks.
	/// </summary>
	private AgentBoardQuery() { }

	[JsonPropertyName("doneWindow")]
	public AgentDoneWindow DoneWindow { get; private init; }

	[JsonPropertyName("generation")]
	public long Generation { get; private init; }

	[JsonPropertyName("locale")]
	public string Locale { get; private init; } = string.Empty;

	[JsonPropertyName("provider")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public AgentProvider? Provider { get; private init; }

	[JsonPropertyName("selectedTaskID")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? SelectedTaskID { get; private init; }

	/// <summary>
	/// The client's current sprint pick. It is <see cref="SprintFilter.All"/> when the view has not
	/// been narrowed. It goes on the wire as <see cref="SprintFilterKey"/>.
	/// </summary>
	[JsonIgnore]
	public SprintFilter SprintFilter { get; private init; } = SprintFilter.All;

	/// <summary>
	/// JsonInclude is what lets the serializer write this internal member. A null key leaves
	/// sprintFilter off the wire.
	/// </summary>
	[JsonInclude]
	[JsonPropertyName("sprintFilter")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	internal SprintFilter SprintFilterKey => SprintFilter.OnTheWire;

	[JsonPropertyName("timeZone")]
	public string TimeZone { get; private init; } = string.Empty;

	/// <summary>Builds a query, refusing one the host would only dismiss.</summary>
	///
	/// <exception cref="ArgumentException">
	/// <paramref name="doneWindow"/>, <paramref name="provider"/> or <paramref name="sprintFilter"/>
	/// has no wire spelling, <paramref name="locale"/> is not a language tag the host accepts, or
	/// <paramref name="timeZone"/> is blank.
	/// </exception>
	public static AgentBoardQuery Create(
		long generation,
		AgentDoneWindow doneWindow,
		AgentProvider? provider,
		string? selectedTaskId,
		string locale,
		string timeZone,
		SprintFilter? sprintFilter = null)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(generation);

		// A refusal becomes an ArgumentException whose parameter name is the refused field.
		return TryCreate(
			generation,
			doneWindow,
			provider,
			selectedTaskId,
			locale,
			timeZone,
			sprintFilter)
			.Match(
				query => query,
				refusal => throw new ArgumentException(refusal.Reason, refusal.Field));
	}

	/// <summary>
	/// Builds a query without throwing, naming the first member the host would dismiss.
	/// </summary>
	///
	/// <exception cref="ArgumentNullException">
	/// <paramref name="locale"/> or <paramref name="timeZone"/> is <c>null</c>.
	/// </exception>
	public static AgentBoardQueryResult TryCreate(
		long generation,
		AgentDoneWindow doneWindow,
		AgentProvider? provider,
		string? selectedTaskId,
		string locale,
		string timeZone,
		SprintFilter? sprintFilter = null)
	{
		// A null locale or time zone is a caller error, so it throws instead of being refused.
		ArgumentNullException.ThrowIfNull(locale);
		ArgumentNullException.ThrowIfNull(timeZone);

		AgentBoardQueryResult Refuse(string field, string reason)
			=> new AgentBoardQueryResult.Refused(field, reason);

		// The checks run in this order and stop at the first failure, so only one field is ever
		// named.
		if (generation < 0)
		{
			return Refuse("generation", $"The generation must be non-negative; it was {generation}.");
		}

		if (string.IsNullOrWhiteSpace(timeZone))
		{
			return Refuse("timeZone", "The time zone must name an IANA zone; it was blank.");
		}

		if (!IsLanguageTag(locale))
		{
			return Refuse(
				"locale",
				$"\"{locale}\" is not a language tag the host accepts: two or three ASCII letters, "
					+ "then subtags of one to eight ASCII letters or digits, each after a hyphen.");
		}

		if (Unspellable(doneWindow, AgentDoneWindow.Unknown) is { } windowProblem)
		{
			return Refuse("doneWindow", windowProblem);
		}

		// A null provider is not checked and is left off the wire when written.
		if (provider is { } pick && Unspellable(pick, AgentProvider.Unknown) is { } pickProblem)
		{
			return Refuse("provider", pickProblem);
		}

		// A null pick fails this pattern and becomes All below.
		if (sprintFilter is { IsUnreadable: true })
		{
			return Refuse(
				"sprintFilter",
				"An unreadable sprint pick has no wire spelling and cannot be sent.");
		}

		return new AgentBoardQueryResult.Built(new AgentBoardQuery
		{
			DoneWindow = doneWindow,
			Generation = generation,
			Locale = locale,
			Provider = provider,
			SelectedTaskID = selectedTaskId,
			SprintFilter = sprintFilter ?? SprintFilter.All,
			TimeZone = timeZone,
		});
	}

	/// <summary>A pick with no spelling on the wire is no pick at all; this names it.</summary>
	private static string? Unspellable<TEnum>(TEnum value, TEnum unknown)
		where TEnum : struct, Enum
	{
		// IsDefined catches numbers cast to the enum outside its declared members. Unknown is
		// declared but still has no spelling.
		if (Enum.IsDefined(value) && !EqualityComparer<TEnum>.Default.Equals(value, unknown))
		{
			return null;
		}

		// An undefined value prints as its number, for example AgentDoneWindow.99.
		return $"{typeof(TEnum).Name}.{value} has no wire spelling and cannot be sent.";
	}

	/// <summary>
	/// Whether <paramref name="tag"/> is a language tag the host accepts. A tag is accepted when it
	/// starts with two or three ASCII letters and is followed only by hyphen-separated subtags of
	/// one to eight ASCII letters or digits.
	/// </summary>
	public static bool IsLanguageTag(string tag)
	{
		ArgumentNullException.ThrowIfNull(tag);

		// "en-US" splits into "en" and "US" and passes. "en-" leaves an empty last subtag and
		// fails. "" gives a single empty prefix and fails.
		string[] subtags = tag.Split('-');
		int prefix = subtags[0].Length;

		bool Letters(string subtag) => subtag.All(char.IsAsciiLetter);
		bool LettersOrDigits(string subtag) => subtag.All(char.IsAsciiLetterOrDigit);

		return prefix is >= 2 and <= 3
			&& Letters(subtags[0])
			&& subtags.Skip(1).All(subtag =>
				subtag is { Length: >= 1 and <= 8 } && LettersOrDigits(subtag));
	}
}
