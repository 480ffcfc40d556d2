using System;
using System.Threading;
using System.Threading.Tasks;
using AsyncPages;

namespace TestHelpers
{
    internal static class PageAsync
    {
        /// <summary>
        /// Runs a step as the site runs a page's async handlers (stubs/AsyncPages): the continuations
        /// on this thread, which holds the request, the execution-context flow suppressed.
        /// </summary>
        public static T Run<T>(Func<Task<T>> step)
        {
            var request = new RequestSynchronizationContext();
            var flow = ExecutionContext.SuppressFlow();
            SynchronizationContext.SetSynchronizationContext(request);
            try
            {
                request.OperationStarted();
                var task = step();
                task.ContinueWith(_ => request.OperationCompleted(), TaskContinuationOptions.ExecuteSynchronously);
                request.RunUntilIdle();
                return task.GetAwaiter().GetResult();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(null);
                flow.Undo();
            }
        }
    }
}
