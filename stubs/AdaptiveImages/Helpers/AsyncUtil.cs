/*
 * Stands in for the add-on's helper that runs asynchronous work from synchronous code.
 */
using System;
using System.Threading.Tasks;

namespace BrivoTra.Episerver.AdaptiveImages.Helpers
{
    public static class AsyncUtil
    {
        /// <summary>
        /// Starts the task on the thread pool, away from any request's synchronization context, so
        /// waiting for it cannot deadlock; the task's own exception is rethrown as it is.
        /// </summary>
        public static T RunSync<T>(Func<Task<T>> func)
        {
            return Task.Run(func).GetAwaiter().GetResult();
        }
    }
}
