/*
 * Shared helpers: a fixed date-time format, null-to-empty string conversion for the model
 * normalize methods, and flattening of nested exception messages.
 */
using System;

namespace EsodHttpClient
{
    public class Utils
    {
        public const string DATE_FORMAT = "yyyy-MM-dd HH:mm:ss";


        public static string getDateLocalString(DateTime? dateTime)
        {
            if (dateTime == null)
                return "";

            DateTime dt = dateTime.Value;
            // ToLocalTime treats Unspecified values as UTC and leaves Local ones unchanged.
            dt = dt.ToLocalTime();
            return dt.ToString(DATE_FORMAT);
        }

        public static String normalizeStr(String str)
        {
            if (str == null)
            {
                str = "";
            }

            return str;
        }

        public static String getFullMessage(Exception ex)
        {
            if (ex.InnerException != null)
            {
                // Walks InnerException recursively, one message per line: outer "A" with inner "B"
                // gives A, a line break, then B.
                return ex.Message + "\n" + getFullMessage(ex.InnerException);
            }
            else
            {
                return ex.Message;
            }
        }
    }
}
