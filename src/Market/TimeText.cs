namespace TradingOverlay.Market;

/// <summary>
/// Formats instants for the clock, quote timestamps and the meta line, converting to the operator's
/// local zone first. The zone is asserted as local but never named, because the platform supplies no
/// name for an arbitrary zone, and inventing one would be fabricating data.
///
/// How stale is shown coarsely: seconds only within the first minute, then minutes, hours and days.
/// A quote that is half an hour old while the market is closed is routine, so a seconds-level counter
/// ticking upward would read as a defect while changing nothing the operator can act on.
/// </summary>
public static class TimeText
{
    public static string Clock(DateTimeOffset time)
    {
        DateTimeOffset local = TimeZoneInfo.ConvertTime(time, TimeZoneInfo.Local);
        return $"{local:HH:mm:ss} {ZoneAbbreviation(local)}";
    }

    /// <summary>A quote timestamp carries its local time and zone, since that is the moment it describes.</summary>
    public static string Stamp(DateTimeOffset time)
    {
        DateTimeOffset local = TimeZoneInfo.ConvertTime(time, TimeZoneInfo.Local);
        return $"{local:yyyy-MM-dd HH:mm:ss.fff} {ZoneAbbreviation(local)}";
    }

    /// <summary>
    /// The zone's abbreviation: Windows names "Eastern Daylight Time" and
    /// "Eastern Standard Time", which initial to EDT and EST, while the name actually in force is
    /// chosen by IsDaylightSavingTime. Where the name does not initial to two to five letters, this
    /// falls back to the numeric offset rather than failing to build a string.
    /// </summary>
    private static string ZoneAbbreviation(DateTimeOffset local)
    {
        TimeZoneInfo zone = TimeZoneInfo.Local;
        // The name is chosen for the shown instant, not for today, so a winter stamp viewed in
        // summer still reads as standard time.
        string name = zone.IsDaylightSavingTime(local) ? zone.DaylightName : zone.StandardName;
        // Words not starting with a letter add no initial, and an empty name yields none, which
        // falls to the offset.
        string initials = string.Concat(
            name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(word => char.IsLetter(word[0]))
                .Select(word => char.ToUpperInvariant(word[0])));
        // One initial is too few and six too many; either prints the offset instead, such as
        // "+05:30".
        return initials.Length is >= 2 and <= 5 ? initials : local.ToString("zzz");
    }

    /// <summary>How long ago, in words a reader needs rather than a counter that never stops.</summary>
    public static string Ago(DateTimeOffset time, DateTimeOffset now)
    {
        // A time ahead of now gives a negative age, which reads as "just now".
        TimeSpan age = now - time;
        if (age < TimeSpan.FromSeconds(2)) return "just now";
        // Casts truncate, so 59.9 s reads "59s ago" and 90 minutes "1 h ago".
        if (age < TimeSpan.FromMinutes(1)) return $"{(int)age.TotalSeconds}s ago";
        if (age < TimeSpan.FromHours(1)) return $"{(int)age.TotalMinutes} min ago";
        if (age < TimeSpan.FromDays(1)) return $"{(int)age.TotalHours} h ago";
        return $"{(int)age.TotalDays} d ago";
    }
}
