/*
 * Records the device's calendar day in a time zone, as Valid with the zone's text or Fault with a
 * reason, depending on whether AgentQueryEnvironment parses the zone; From takes both the instant
 * and the zone from a TimeProvider.
 */
using System;
using System.Globalization;

namespace Welsabex.App.Shell;

public abstract record DeviceDay
{
    private readonly DateOnly _today;

    private DeviceDay(DateOnly today)
    {
        _today = today;
    }

    public DateOnly Today => _today;

    public static DeviceDay From(TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        return For(clock.GetUtcNow(), clock.LocalTimeZone);
    }

    public static DeviceDay For(DateTimeOffset now, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // Both branches compute the day the same way, so Today is set even when the zone is
        // rejected.
        return AgentQueryEnvironment.Parse(CultureInfo.InvariantCulture, zone).Match<DeviceDay>(
            environment => new Valid(environment.TimeZone, SprintZones.Today(now, zone)),
            fault => new Fault(fault.Reason, SprintZones.Today(now, zone)));
    }

    public sealed record Valid(string TimeZone, DateOnly Today) : DeviceDay(Today);

    public sealed record Fault(string Reason, DateOnly Today) : DeviceDay(Today);
}
