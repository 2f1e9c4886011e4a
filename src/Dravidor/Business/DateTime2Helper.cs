using System;
using System.Globalization;

namespace Dravidor.Business
{
    public static class DateTime2Helper
    {
        /// <summary>
        /// The column type for the precision, datetime2(0) to datetime2(7).
        /// </summary>
        public static string ToDbType(DateTime2Precision precision)
        {
            return "datetime2(" + (int)precision + ")";
        }

        /// <summary>
        /// The quoted SQL literal with as many fractional digits as the precision has.
        /// </summary>
        public static string ToSqlString(DateTime value, DateTime2Precision precision)
        {
            string format = "yyyy-MM-ddTHH:mm:ss";
            if (precision != DateTime2Precision.Seconds)
                format += "." + new string('f', (int)precision);

            return "'" + value.ToString(format, CultureInfo.InvariantCulture) + "'";
        }
    }
}
