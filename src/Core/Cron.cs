/*
 * Parses a five-field cron expression into one boolean table per field, then finds the next
 * matching minute by stepping forward from a start time. The constructor fills the tables through
 * Fill and records whether day-of-month and day-of-week were written as a bare "*". DayOk uses
 * those two flags to decide how the day fields combine. Next skips a day, an hour or a minute,
 * depending on which test fails first. TryParse wraps the constructor, so a caller gets the error
 * message instead of an exception.
 */
using System;
using System.Linq;

namespace BradaBex.Core
{
    // A small 5-field cron evaluator (minute hour day-of-month month day-of-week)
    // supporting *, lists, ranges, steps. Day-of-week: 0 = Sunday (7 also = Sunday).
    public class Cron
    {
        public string Text { get; }

        /// <summary>
        /// dom has 32 slots and mon has 13, so day and month values index the tables directly with
        /// no subtraction; slot 0 of each stays false.
        /// </summary>
        private readonly bool[] min = new bool[60], hour = new bool[24], dom = new bool[32],
            mon = new bool[13], dow = new bool[7];

        private readonly bool domAny, dowAny;

        public Cron(string expr)
        {
            // A null expression becomes empty, which then fails the five-field check below.
            Text = (expr ?? "").Trim();
            string[] f = Text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length != 5)
            {
                throw new FormatException("Cron needs 5 fields: min hour day month weekday");
            }
            Fill(min, f[0], 0, 59);
            Fill(hour, f[1], 0, 23);
            Fill(dom, f[2], 1, 31);
            Fill(mon, f[3], 1, 12);
            // An eight-slot scratch table lets Fill accept 7. Slot 7 is folded into Sunday below,
            // so "5-7" marks Friday, Saturday and Sunday.
            bool[] d = new bool[8];
            Fill(d, f[4], 0, 7);
            for (int i = 0; i < 7; i++)
            {
                dow[i] = d[i];
            }

            if (d[7])
            {
                dow[0] = true;
            }

            domAny = f[2] == "*";
            dowAny = f[4] == "*";
        }

        public static bool TryParse(string expr, out Cron c, out string err)
        {
            try
            {
                c = new Cron(expr);
                err = null;
                return true;
            }
            catch (Exception e)
            {
                c = null;
                err = e.Message;
                return false;
            }
        }

        private static void Fill(bool[] arr, string field, int lo, int hi)
        {
            foreach (string part in field.Split(','))
            {
                string p = part.Trim();
                if (p.Length == 0)
                {
                    throw new FormatException("empty cron item");
                }

                // Worked example: "10-30/5" gives step 5 and the range 10..30, which marks 10, 15,
                // 20, 25 and 30.
                int step = 1, slash = p.IndexOf('/');
                if (slash >= 0)
                {
                    // A non-numeric step makes int.Parse throw, and TryParse turns that into its
                    // error message.
                    step = int.Parse(p.Substring(slash + 1));
                    if (step <= 0)
                    {
                        throw new FormatException("bad step");
                    }

                    p = p.Substring(0, slash);
                }
                int a, b;
                if (p == "*")
                {
                    a = lo;
                    b = hi;
                }
                else if (p.Contains('-'))
                {
                    string[] r = p.Split('-');
                    a = int.Parse(r[0]);
                    b = int.Parse(r[1]);
                }
                else
                {
                    a = int.Parse(p);
                    // A single value with a step runs to the top of the field. In the minute
                    // field, "5/15" marks 5, 20, 35 and 50.
                    b = slash >= 0 ? hi : a;
                }
                if (a < lo || b > hi || a > b)
                {
                    throw new FormatException($"cron value out of range {lo}-{hi}: {part}");
                }

                for (int i = a; i <= b; i += step)
                {
                    arr[i] = true;
                }
            }
        }

        private bool DayOk(DateTime d)
        {
            if (!mon[d.Month])
            {
                return false;
            }

            // Day is 1..31 and Month is 1..12, matching the table sizes; DayOfWeek casts Sunday to
            // 0.
            bool a = dom[d.Day], w = dow[(int)d.DayOfWeek];
            if (domAny && dowAny)
            {
                return true; // both unrestricted
            }
            if (domAny)
            {
                return w; // only one field restricted
            }
            if (dowAny)
            {
                return a;
            }
            // Worked example: "0 0 1 * 1" fires at midnight on the 1st of each month and also on
            // every Monday.
            return a || w; // both restricted → OR (Vixie cron semantics)
        }

        // Next fire time strictly after `after` (searched up to eight years ahead).
        public DateTime? Next(DateTime after)
        {
            // Seconds are dropped and one minute is added, so a time that already sits on a
            // matching minute is never returned again. The Kind of the input is kept.
            var t = new DateTime(after.Year, after.Month, after.Day, after.Hour, after.Minute, 0,
                after.Kind).AddMinutes(1);
            // Eight years cover every date, 29 February included (2100 is no leap year); a pattern
            // that can never match, such as 31 February, returns null.
            DateTime horizon = t.AddYears(8);
            while (t < horizon)
            {
                // The day is tested first because it is the coarsest check. Jumping to midnight
                // makes the hour and minute tests start again from zero.
                if (!DayOk(t))
                {
                    // A whole day cannot match — hop a day.
                    t = t.Date.AddDays(1);
                    continue;
                }
                if (!hour[t.Hour])
                {
                    // At hour 23 this rolls over to midnight of the next day, where DayOk is
                    // tested again before any hour or minute.
                    t = t.Date.AddHours(t.Hour + 1);
                    continue; // advance to the next hour boundary
                }
                if (!min[t.Minute])
                {
                    // Minutes are stepped one at a time, so at most 59 steps are spent inside an
                    // hour that matches.
                    t = t.AddMinutes(1);
                    continue;
                }
                return t;
            }
            return null;
        }
    }
}
