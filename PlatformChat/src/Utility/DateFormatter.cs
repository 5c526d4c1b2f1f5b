/*
 * Turns an optional timestamp into a short display label, choosing the form by how far the day
 * lies from the local current date.
 */
using System;

namespace PlatformChat.Utility
{
    public static class DateFormatter
    {
        private const string ShortDateFormat = "M/d";

        private const string LongDateFormat = "M/d/yy";

        public static string ToTimeOrDateStringRelative(DateTime? dateTimeOptional)
        {
            if (!dateTimeOptional.HasValue)
            {
                return "";
            }

            // The input is converted to local time before the dates are compared, so a UTC value
            // near midnight lands on the local day.
            var dateTime = dateTimeOptional.Value.ToLocalTime();
            var localDate = dateTime.Date;
            var nowDate = DateTime.Now.Date;
            var yesterdayDate = nowDate.Subtract(TimeSpan.FromDays(1)).Date;
            var timeOneWeekAgo = nowDate.Subtract(TimeSpan.FromDays(7)).Date;
            var firstOfYear = new DateTime(nowDate.Year, 1, 1).Date;
            if (localDate == nowDate) // Date is today
                return dateTime.ToShortTimeString();
            if (localDate == yesterdayDate) // Date is yesterday
                return "Yesterday";
            // Today and yesterday are already handled, so this branch covers two to six days ago;
            // a date exactly seven days ago falls through to the month/day format.
            if (localDate > timeOneWeekAgo) // Date is within 7 days
                return dateTime.DayOfWeek.ToString();
            if (localDate >= firstOfYear) // Date happened in the current year
                return dateTime.ToString(ShortDateFormat);
            // Date happened before the current year
            return dateTime.ToString(LongDateFormat);
        }
    }
}
