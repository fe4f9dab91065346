using System;
using System.Threading;

namespace Pribedex.Core
{
    /// <summary>
    /// Runs work off the calling thread and hands its result back on the caller's context.
    /// </summary>
    public static class BackgroundCall
    {
        /// <summary>
        /// Runs the work on the thread pool; onResult or onError is then called on the caller's
        /// synchronization context (or the thread pool when it has none).
        /// </summary>
        public static void Run<TArg, TResult>(TArg arg, Func<TArg, TResult> work, Action<TResult> onResult, Action<Exception> onError)
        {
            var context = SynchronizationContext.Current ?? new SynchronizationContext();
            ThreadPool.QueueUserWorkItem(
                _ =>
                {
                    try
                    {
                        var result = work(arg);
                        context.Post(r => onResult((TResult)r), result);
                    }
                    catch (Exception e)
                    {
                        context.Post(x => onError((Exception)x), e);
                    }
                });
        }
    }
}
