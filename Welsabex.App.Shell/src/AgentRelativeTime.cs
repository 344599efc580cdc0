using System.Globalization;

namespace Welsabex.App.Shell;

// Relative timestamps for the Agent board. `now` arrives as a parameter, is the single
// reference instant, and the local zone an explicit argument — the bucket never reads the
// clock or the current zone. The largest unit filling its whole count wins; a future date
// (a clock skewed ahead of this machine's) is clamped to now rather than bucketed as a date
// that has not yet happened. Month and year are wall-clock calendar distances in the local
// zone.
public static class AgentRelativeTime
{
    public static Bucket BucketOf(DateTimeOffset date, DateTimeOffset asOf, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);

        // Clamp a future date to asOf, so `elapsed` and every count below are never negative.
        var floor = date < asOf ? date : asOf;
        var asOfLocal = TimeZoneInfo.ConvertTime(asOf, zone);
        var asOfWall = asOfLocal.DateTime;
        var asOfUtc = asOf.UtcDateTime;
        var floorUtc = floor.UtcDateTime;
        var elapsed = asOf - floor;

        // UTC calendar fields only estimate the count; Largest checks each candidate against real
        // local wall-clock steps. In UTC, asOf 1 Mar and floor 31 Jan estimate 2 months, but 1 Jan
        // falls before the floor, so 1 month stands.
        var years = asOfUtc.Year - floorUtc.Year;
        var months = 12 * years + asOfUtc.Month - floorUtc.Month;
        // Largest unit first; the first unit with a positive count is returned.
        foreach (var (unit, back, estimate) in new (Unit Unit, Func<int, DateTime> Back, int Estimate)[]
                 {
                     (Unit.Year, n => asOfWall.AddYears(-n), years),
                     (Unit.Month, n => asOfWall.AddMonths(-n), months),
                     (Unit.Week, n => asOfWall.AddDays(-7 * n), (int)(elapsed.TotalDays / 7)),
                     (Unit.Day, n => asOfWall.AddDays(-n), (int)elapsed.TotalDays),
                 })
        {
            // A step back past the representable range counts as not reached, so it stops the
            // count instead of throwing.
            var whole = Largest(n => Instant(back, n, zone) is { } instant && instant >= floor, estimate);
            if (whole > 0)
            {
                return Bucket.Of(unit, whole);
            }
        }

        // Round down, so 59.9 s is 59 seconds and anything under 1 s is the default (Now) bucket.
        var seconds = (long)Math.Floor(elapsed.TotalSeconds);
        return seconds >= 60
            ? seconds >= 3600
                ? Bucket.Of(Unit.Hour, (int)Math.Min(int.MaxValue, seconds / 3600))
                : Bucket.Of(Unit.Minute, (int)(seconds / 60))
            : seconds >= 1
                ? Bucket.Of(Unit.Second, (int)seconds)
                : default;
    }

    // Below 60 s the text tightens to "just now".
    public static string Since(DateTimeOffset date, DateTimeOffset asOf, TimeZoneInfo zone)
        => (asOf - date).TotalSeconds < 60 ? "just now" : BucketOf(date, asOf, zone).Text;

    // The largest whole unit count `reaches` still holds: from the `estimate`, step down
    // until it holds, then up while the next count does.
    private static int Largest(Func<int, bool> reaches, int estimate)
    {
        // A negative estimate starts at 0. Both loops assume `reaches` holds for every count below
        // one that holds.
        var count = Math.Max(0, estimate);
        while (count > 0 && !reaches(count))
        {
            count--;
        }

        while (reaches(count + 1))
        {
            count++;
        }

        return count;
    }

    // null when stepping back leaves the representable date range.
    private static DateTimeOffset? Instant(Func<int, DateTime> back, int n, TimeZoneInfo zone)
    {
        try
        {
            return Resolve(back(n), zone);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    // A wall date and its own offset in the zone. A wall date in an ambiguous band takes the
    // smaller of its offsets; one in a skipped band takes the smaller of the offsets twelve
    // hours either side of it.
    private static DateTimeOffset Resolve(DateTime wall, TimeZoneInfo zone)
    {
        // The zone queries read the value as a wall time of `zone` only when its kind is
        // Unspecified.
        wall = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
        TimeSpan offset;
        if (zone.IsAmbiguousTime(wall))
        {
            // The smaller offset gives the later of the two instants.
            offset = zone.GetAmbiguousTimeOffsets(wall).Min();
        }
        else if (zone.IsInvalidTime(wall))
        {
            var before = zone.GetUtcOffset(wall.AddHours(-12));
            var after = zone.GetUtcOffset(wall.AddHours(12));
            offset = before < after ? before : after;
        }
        else
        {
            offset = zone.GetUtcOffset(wall);
        }

        // Can throw ArgumentOutOfRangeException near the range edges; Instant turns that into
        // null.
        return new DateTimeOffset(wall, offset);
    }

    // The largest unit the count fills is the one buckets speak. Now is a zero count and the
    // empty value alike.
    public readonly record struct Bucket
    {
        public Unit Unit { get; }

        public int Count { get; }

        public string Text
            => this switch
            {
                { Unit: Unit.Year, Count: 1 } => "last year",
                { Unit: Unit.Month, Count: 1 } => "last month",
                { Unit: Unit.Week, Count: 1 } => "last week",
                { Unit: Unit.Day, Count: 1 } => "yesterday",
                { Unit: Unit.Now } => "now",
                { Count: 1 } => $"1 {Name(Unit)} ago",
                _ => string.Create(CultureInfo.InvariantCulture, $"{Count} {Name(Unit)}s ago"),
            };

        /// <summary>
        /// Non-positive counts and Unit.Now collapse to default, so default is the only Now bucket.
        /// </summary>
        internal static Bucket Of(Unit unit, int count) => count > 0 && unit is not Unit.Now ? new Bucket(unit, count) : default;

        private Bucket(Unit unit, int count)
        {
            Unit = unit;
            Count = count;
        }

        private static string Name(Unit unit)
            => unit switch
            {
                Unit.Second => "second",
                Unit.Minute => "minute",
                Unit.Hour => "hour",
                Unit.Day => "day",
                Unit.Week => "week",
                Unit.Month => "month",
                Unit.Year => "year",
                _ => "now",
            };
    }

    public enum Unit
    {
        /// <summary>
        /// Now must stay first (zero), because default(Bucket) has to mean Now.
        /// </summary>
        Now,
        Second,
        Minute,
        Hour,
        Day,
        Week,
        Month,
        Year,
    }
}
