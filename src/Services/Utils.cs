/*
 * Extension methods that turn date text into a DateTime or into yyyy-MM-dd text.
 */
using System;
namespace SmartReferPACS.Services
{
    public static class Utils
    {
        public static DateTime ToDateFromDicom(this string _strDate)
        {
            // Reads the first 8 characters as yyyyMMdd, so 20091209 gives 9 December 2009; empty
            // or shorter text falls back to the current local time.
            if (_strDate != "" && _strDate.Length > 7)
            {
                //20091209
                var year = _strDate.Substring(0, 4);
                var month = _strDate.Substring(4, 2);
                var day = _strDate.Substring(6, 2);
                return new DateTime(Convert.ToInt32(year), Convert.ToInt32(month), Convert.ToInt32(day));
            }

            return DateTime.Now;
        }

        public static string ToDateSQL(this string date)
        {
            // Parse follows the current culture's date order, and the time is dropped.
            var req_date = DateTime.Parse(date);
            return (req_date.Year.ToString("0000") + "-" + req_date.Month.ToString("00") + "-" + req_date.Day.ToString("00"));

        }
    }
}
