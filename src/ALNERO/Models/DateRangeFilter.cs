/*
 * Decides whether a timestamp passes a date filter. All accepts everything and CustomRange checks
 * inclusive day bounds. Any other mode accepts a date when at least one enabled Include flag
 * covers it, relative to the local DateTime.Today.
 */
using System;

namespace ALNERO.App.Models;

public enum DateFilterMode
{
    All,
    SingleOrMultipleDays,
    PastWeek,
    PastMonth,
    CustomRange
}

public class DateRangeFilter
{
    public DateFilterMode Mode { get; set; }
    public bool IncludeToday { get; set; }
    public bool IncludeYesterday { get; set; }
    public bool IncludeDayBeforeYesterday { get; set; }
    public bool IncludeLast7Days { get; set; }
    public bool IncludeLastWeek { get; set; }
    public bool IncludeThisMonth { get; set; }
    public bool IncludeLastMonth { get; set; }

    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }

    public bool IsMatch(DateTime targetDateTime)
    {
        if (Mode == DateFilterMode.All) return true;

        var date = targetDateTime.Date;
        var today = DateTime.Today;

        if (Mode == DateFilterMode.CustomRange)
        {
            // Either bound may be null, which leaves that side open. Times are dropped, so a
            // ToDate on the 10th still admits 23:59 on the 10th.
            if (FromDate.HasValue && date < FromDate.Value.Date) return false;
            if (ToDate.HasValue && date > ToDate.Value.Date) return false;
            return true;
        }

        if (IncludeToday && date == today) return true;
        if (IncludeYesterday && date == today.AddDays(-1)) return true;
        if (IncludeDayBeforeYesterday && date == today.AddDays(-2)) return true;

        if (IncludeLast7Days && date >= today.AddDays(-6) && date <= today) return true;

        if (IncludeLastWeek)
        {
            // Days since Monday: on a Wednesday (7 + 3 - 1) % 7 = 2, and on a Sunday (7 + 0 - 1) %
            // 7 = 6. The range is therefore the Monday-to-Sunday week before the current one.
            int diff = (7 + (today.DayOfWeek - DayOfWeek.Monday)) % 7;
            var thisWeekStart = today.AddDays(-1 * diff);
            var lastWeekStart = thisWeekStart.AddDays(-7);
            var lastWeekEnd = thisWeekStart.AddDays(-1);

            if (date >= lastWeekStart && date <= lastWeekEnd) return true;
        }

        if (IncludeThisMonth && date.Year == today.Year && date.Month == today.Month) return true;

        if (IncludeLastMonth)
        {
            // AddMonths crosses year ends, so in January this gives December of the previous year.
            var lastMonthDate = today.AddMonths(-1);
            if (date.Year == lastMonthDate.Year && date.Month == lastMonthDate.Month) return true;
        }

        return false;
    }
}
