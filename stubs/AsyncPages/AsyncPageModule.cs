// Stand-in for ASP.NET's async page support, which Mono 6.8 lacks: on .NET, ASP.NET runs the continuations of a
// page's async void handlers on the request and waits for them before PreRenderComplete. Registered as an HTTP module
// in the example sites' Web.config; the pages' code stays as it is.
using System.Collections.Generic;
using System.Threading;
using System.Web;
using System.Web.UI;

namespace AsyncPages
{
    public sealed class AsyncPageModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.PreRequestHandlerExecute += (sender, e) =>
            {
                if (!(application.Context.Handler is Page page)) return;
                var context = new RequestSynchronizationContext();
                // Mono keeps HttpContext.Current in the thread's call context, which a continuation run under the
                // execution context captured at its await loses; with the flow suppressed none is captured, and the
                // continuations run as they are on the request thread.
                if (!ExecutionContext.IsFlowSuppressed()) ExecutionContext.SuppressFlow();
                SynchronizationContext.SetSynchronizationContext(context);
                page.PreRenderComplete += (s, args) => context.RunUntilIdle();
            };
            application.PostRequestHandlerExecute += (sender, e) => Reset();
            application.EndRequest += (sender, e) => Reset();
        }

        private static void Reset()
        {
            if (ExecutionContext.IsFlowSuppressed()) ExecutionContext.RestoreFlow();
            SynchronizationContext.SetSynchronizationContext(null);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Queues the continuations posted during a request and runs them on the request thread.</summary>
    public sealed class RequestSynchronizationContext : SynchronizationContext
    {
        private readonly object _gate = new object();
        private readonly Queue<KeyValuePair<SendOrPostCallback, object>> _posted = new Queue<KeyValuePair<SendOrPostCallback, object>>();
        private int _outstanding;

        public override void OperationStarted()
        {
            lock (_gate) _outstanding++;
        }

        public override void OperationCompleted()
        {
            lock (_gate)
            {
                _outstanding--;
                Monitor.PulseAll(_gate);
            }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (_gate)
            {
                _posted.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
                Monitor.PulseAll(_gate);
            }
        }

        public override void Send(SendOrPostCallback d, object state) => d(state);

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs posted continuations until no async operation is outstanding and nothing is queued.</summary>
        public void RunUntilIdle()
        {
            while (true)
            {
                KeyValuePair<SendOrPostCallback, object> next;
                lock (_gate)
                {
                    while (_posted.Count == 0 && _outstanding > 0) Monitor.Wait(_gate);
                    if (_posted.Count == 0) return;
                    next = _posted.Dequeue();
                }
                next.Key(next.Value);
            }
        }
    }
}
