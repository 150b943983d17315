using System;

namespace Quadania.Common
{
    public static class Util
    {
        /// <summary>The message of the exception followed by those of its inner exceptions.</summary>
        public static string GetExceptionMessage(Exception exception)
        {
            if (exception == null)
                return "";
            var message = exception.Message;
            for (var inner = exception.InnerException; inner != null; inner = inner.InnerException)
                message += " " + inner.Message;
            return message;
        }

        public static double ConvertByteToGigabyte(double bytes)
        {
            // 1024 * 1024 * 1024 is 1073741824, which still fits an int, so 2147483648 bytes gives
            // 2.
            return bytes / (1024 * 1024 * 1024);
        }

        public static double ConvertByteToMegabyte(double bytes)
        {
            // 1024 * 1024 is 1048576, so 1048576 bytes gives 1.
            return bytes / (1024 * 1024);
        }
    }
}
