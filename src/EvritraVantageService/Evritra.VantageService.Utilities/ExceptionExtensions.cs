namespace Evritra.VantageService.Utilities.ExceptionUtil
{
    using System;
    using System.Globalization;
    using System.Threading;

    public static class ExceptionExtensions
    {
        // Messages that an exception builds when it is read (a missing file's, a bad argument's) come in that culture.
        public static string GetTranslatedExceptionMessage(this Exception exception, string culture)
        {
            // Restored in finally, so the thread keeps its own culture even when reading the
            // message throws.
            var uiCulture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // An unknown culture name throws CultureNotFoundException here, before the message
                // is read.
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(culture);
                return exception.Message;
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = uiCulture;
            }
        }

        /// <summary>
        /// ToString gives type, message, inner exceptions and trace, not the trace alone.
        /// </summary>
        public static string GetStackTrace(this Exception exception) => exception.ToString();
    }
}
