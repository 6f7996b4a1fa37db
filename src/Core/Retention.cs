namespace BradaBex.Core;

public static class Retention
{
    /// <summary>
    /// Tiered retention per file: always keep the newest entry and everything younger than keepAllDays;
    /// then the newest entry per hour up to keepHourlyDays (when set); then the newest entry per day
    /// up to keepDailyDays. Returns the entries that should be deleted.
    /// </summary>
    public static List<PbEntry> ToDelete(IEnumerable<PbEntry> entries, DateTime now, int keepAllDays, int keepDailyDays, int keepHourlyDays = 0)
    {
        var del = new List<PbEntry>();
        foreach (var g in entries.GroupBy(e => e.Key))
        {
            var list = g.OrderByDescending(e => e.Time).ToList(); // newest first
            var keepDays = new HashSet<DateTime>();
            var keepHour = new HashSet<(DateTime d, int h)>();
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                var age = now - e.Time;
                var hourKey = (e.Time.Date, e.Time.Hour);
                // The newest entry of each file and anything younger than keepAllDays is kept. It
                // also claims its hour and day, so older entries in the same hour or day are not
                // kept for them.
                if (i == 0 || age.TotalDays < keepAllDays) { keepDays.Add(e.Time.Date); keepHour.Add(hourKey); continue; }
                // HashSet.Add returns false for an hour already claimed, so only the newest entry
                // per hour survives within keepHourlyDays.
                if (keepHourlyDays > 0 && age.TotalDays < keepHourlyDays && keepHour.Add(hourKey)) { keepDays.Add(e.Time.Date); continue; }
                if (age.TotalDays < keepDailyDays && keepDays.Add(e.Time.Date)) continue; // first of that day
                // Whatever no tier claims is deleted; with every window set to 0, only the newest
                // entry of each file remains.
                del.Add(e);
            }
        }
        return del;
    }
}
