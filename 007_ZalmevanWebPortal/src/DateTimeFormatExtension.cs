using System;

namespace Zalmevan.WebPortal
{
    public static class DateTimeFormatExtension
    {
        /// <summary>
        /// The date as day, short month name and year, for example "05 Mar 2024".
        /// </summary>
        public static string ToDD_MMM_YYYY(this DateTime dateTime) => dateTime.ToString("dd MMM yyyy");
    }
}
