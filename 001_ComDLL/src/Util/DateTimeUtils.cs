using System;
namespace ComDLL.Util
{
    public static class DateTimeUtils
    {
        public static long DateTimeToUnixTimestamp(DateTime date)
        {
            // DateTime.Kind is not checked, so a local time is counted as if it were UTC.
            // Fractional seconds are truncated toward zero.
            return (long)(date - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
        }
        public static DateTime UnixTimestampToDateTime(long unixTimeStamp)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(unixTimeStamp);
        }

    }
}
