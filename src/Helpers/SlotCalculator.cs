using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dorravel.Workspace.App.Tuition.Helpers;

/// <summary>
/// Pure calendar arithmetic for the booking engine: a weekly availability grid, set-based exceptions,
/// and timezone-correct conversion. No database access - the engine loads the rules.
/// </summary>
public sealed record AvailabilityRule(int Weekday, TimeSpan Start, TimeSpan End);
/// <summary>
/// Windows are in UTC. IsExtra adds bookable time; otherwise the window removes it, even where it
/// only partly overlaps a slot.
/// </summary>
public sealed record AvailabilityException(DateTime StartUtc, DateTime EndUtc, bool IsExtra);

public static class SlotCalculator
{
    /// <summary>
    /// Minute precision, so two starts in the same minute share a key. The invariant culture keeps
    /// the digits and calendar the same on every host.
    /// </summary>
    public const string SlotKeyFormat = "yyyyMMddHHmm";

    /// <summary>The clashproof key of one tutor's one slot.</summary>
    public static string SlotKey(Guid tutor, DateTime slotStartUtc) =>
        $"{tutor:N}:{slotStartUtc.ToString(SlotKeyFormat, CultureInfo.InvariantCulture)}";

    /// <summary>Parses a 24h "HH:mm" string. 24:00 (end of day) is allowed, nothing else over 23.</summary>
    public static bool TryParseTime(string text, out TimeSpan time)
    {
        time = default;
        // A null input becomes empty and fails the two-part check. Single digits pass, so "9:5"
        // reads as 09:05.
        var parts = (text ?? "").Trim().Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var h) || !int.TryParse(parts[1], out var m))
            return false;
        // 24:00 gives a one-day TimeSpan, so a rule can end at the next local midnight.
        if (h < 0 || m < 0 || m > 59 || h > 24 || (h == 24 && m != 0)) return false;
        time = new TimeSpan(h, m, 0);
        return true;
    }

    /// <summary>
    /// Returns null for blank ids and for ids this host's time zone data does not know.
    /// </summary>
    public static TimeZoneInfo? FindTimeZone(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        try { return TimeZoneInfo.FindSystemTimeZoneById(id.Trim()); }
        catch (Exception) { return null; }   // unknown on this host == invalid
    }

    /// <summary>
    /// Local wall-clock to UTC. A nonexistent time (spring-forward gap) moves forward to the first
    /// instant that exists; an ambiguous one (fall-back) takes the earlier of the two occurrences.
    /// </summary>
    public static DateTime LocalToUtc(DateTime local, TimeZoneInfo zone)
    {
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // Steps forward up to eight times, 15 minutes each, so by at most two hours.
        for (var i = 0; i < 8 && zone.IsInvalidTime(local); i++) local = local.AddMinutes(15);
        if (zone.IsAmbiguousTime(local))
        {
            // The earlier occurrence carries the larger offset, so subtracting the maximum gives
            // the earlier UTC instant.
            var largerOffset = zone.GetAmbiguousTimeOffsets(local).Max();
            // converting zone time to UTC means subtracting the offset
            return DateTime.SpecifyKind(local - largerOffset, DateTimeKind.Utc);
        }
        return TimeZoneInfo.ConvertTimeToUtc(local, zone);
    }

    /// <summary>
    /// The slot starts a tutor is free: weekly rules minus blocked windows plus extra windows,
    /// chopped to the slot grid and clipped to [fromUtc, toUtc).
    /// </summary>
    public static SortedSet<DateTime> FreeSlots(
        TimeZoneInfo zone,
        IEnumerable<AvailabilityRule> rules,
        IEnumerable<AvailabilityException> exceptions,
        int slotMinutes,
        DateTime fromUtc,
        DateTime toUtc)
    {
        var free = new SortedSet<DateTime>();
        // A zero or negative slot length, or an empty range, gives an empty set.
        if (slotMinutes <= 0 || toUtc <= fromUtc) return free;

        var slot = TimeSpan.FromMinutes(slotMinutes);
        // Materialised because rules are scanned once per day and exceptions twice.
        var ruleList = rules.ToList();
        var exceptionList = exceptions.ToList();

        // walk local dates one day either side of the range - a local day's rules can fall on
        // a neighbouring UTC date
        var localFrom = TimeZoneInfo.ConvertTimeFromUtc(fromUtc, zone).Date.AddDays(-1);
        var localTo = TimeZoneInfo.ConvertTimeFromUtc(toUtc, zone).Date.AddDays(1);

        for (var day = localFrom; day <= localTo; day = day.AddDays(1))
        {
            // DayOfWeek has Sunday as 0, so Sunday maps to 6 and Monday to 0.
            var weekday = ((int)day.DayOfWeek + 6) % 7;   // Mon=0..Sun=6
            // Rules with End at or before Start are skipped, so no window crosses local midnight.
            foreach (var rule in ruleList.Where(r => r.Weekday == weekday && r.End > r.Start))
                AddWindow(free, LocalToUtc(day + rule.Start, zone), LocalToUtc(day + rule.End, zone), slot, fromUtc, toUtc);
        }

        // extra windows first, then blocked ones always win over them
        foreach (var ex in exceptionList.Where(e => e.IsExtra))
            AddWindow(free, ex.StartUtc, ex.EndUtc, slot, fromUtc, toUtc);

        // Any overlap removes a slot. On a 30-minute grid, a block from 10:15 to 10:45 removes
        // both 10:00 and 10:30.
        foreach (var blocked in exceptionList.Where(e => !e.IsExtra))
            free.RemoveWhere(start => start < blocked.EndUtc && start + slot > blocked.StartUtc);

        return free;
    }

    /// <summary>Slots that are free now: nothing held them when the caller snapshotted takenSlotsUtc.</summary>
    public static List<DateTime> OpenStarts(
        TimeZoneInfo zone,
        IEnumerable<AvailabilityRule> rules,
        IEnumerable<AvailabilityException> exceptions,
        ISet<DateTime> takenSlotsUtc,
        int slotMinutes,
        int durationMinutes,
        DateTime fromUtc,
        DateTime toUtc,
        DateTime earliestStartUtc,
        DateTime latestStartUtc)
    {
        var needed = SlotsNeeded(slotMinutes, durationMinutes);
        // A non-positive slot or duration gives no starts.
        if (needed <= 0) return new();

        var slot = TimeSpan.FromMinutes(slotMinutes);
        // the needed slots beyond the range so a start right at its edge can still see its tail
        var free = FreeSlots(zone, rules, exceptions, slotMinutes, fromUtc, toUtc + slot * needed);
        // Slots already held drop out before the contiguity check, so a held slot also breaks any
        // start whose span covers it.
        free.ExceptWith(takenSlotsUtc);

        var open = new List<DateTime>();
        foreach (var start in free)
        {
            if (start < fromUtc || start >= toUtc) continue;
            // Both bounds are inclusive.
            if (start < earliestStartUtc || start > latestStartUtc) continue;

            var allFree = true;
            // A start qualifies only if every following slot it needs is also free.
            for (var i = 1; i < needed && allFree; i++) allFree = free.Contains(start + slot * i);
            if (allFree) open.Add(start);
        }
        return open;
    }

    /// <summary>How many grid slots a booking occupies - a 45-minute lesson on a 30-minute grid is two.</summary>
    public static int SlotsNeeded(int slotMinutes, int durationMinutes)
    {
        if (slotMinutes <= 0 || durationMinutes <= 0) return 0;
        return (int)Math.Ceiling(durationMinutes / (double)slotMinutes);
    }

    /// <summary>
    /// On a 30-minute grid, a 45-minute lesson at 10:00 gives 10:00 and 10:30. Bad inputs give an
    /// empty list.
    /// </summary>
    public static List<DateTime> SlotsOf(DateTime startUtc, int slotMinutes, int durationMinutes) =>
        Enumerable.Range(0, SlotsNeeded(slotMinutes, durationMinutes))
            .Select(i => startUtc.AddMinutes(slotMinutes * i)).ToList();

    /// <summary>
    /// A slot counts only if it fits wholly inside the window. For 09:10 to 10:00 on a 30-minute
    /// grid, only 09:30 is added.
    /// </summary>
    private static void AddWindow(SortedSet<DateTime> free, DateTime startUtc, DateTime endUtc, TimeSpan slot, DateTime fromUtc, DateTime toUtc)
    {
        // first grid mark at or after the window start - the grid is plain UTC modulo the slot length
        for (var s = CeilingToGrid(startUtc, slot); s + slot <= endUtc; s += slot)
        {
            // A slot that only partly overlaps the range start is still kept.
            if (s + slot <= fromUtc || s >= toUtc) continue;   // outside the queried range
            free.Add(s);
        }
    }

    private static DateTime CeilingToGrid(DateTime utc, TimeSpan slot)
    {
        // Ticks count from the DateTime epoch, so a 30-minute grid sits on :00 and :30 UTC. For
        // example, 08:10 rounds up to 08:30.
        var remainder = utc.Ticks % slot.Ticks;
        return DateTime.SpecifyKind(remainder == 0 ? utc : utc.AddTicks(slot.Ticks - remainder), DateTimeKind.Utc);
    }
}
