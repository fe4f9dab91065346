using System;

namespace QualeTec.Views
{
    /// <summary>
    /// The result of a failed background refresh: the exception and the options it ran with.
    /// </summary>
    public class ExceptionRefreshOptions
    {
        public ExceptionRefreshOptions(Exception exception, RefreshOptions refreshOptions)
        {
            Exception = exception;
            RefreshOptions = refreshOptions;
        }

        public Exception Exception { get; private set; }

        public RefreshOptions RefreshOptions { get; private set; }
    }
}
