/*
 * Adds a per-request timeout to an HttpClient pipeline: each request is sent with a token that
 * cancels after the timeout set through SetTimeout, or DefaultTimeout if none was set.
 * Cancellation caused by that timer is turned into TimeoutException, while cancellation by the
 * caller's own token passes through unchanged.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Logic.POSTerminal
{
    public class TimeoutHandler : DelegatingHandler
    {
        /// <summary>
        /// Applies only when GetTimeout returns null; a request set to InfiniteTimeSpan gets no
        /// timer at all.
        /// </summary>
        public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(100D);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            using (CancellationTokenSource cts = GetCancellationTokenSource(request, cancellationToken))
            {
                try
                {
                    return await base.SendAsync(request, cts == null ? cancellationToken : cts.Token);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // The caller's token was not cancelled, so the linked timer must have fired.
                    throw new TimeoutException();
                }
            }
        }

        private CancellationTokenSource GetCancellationTokenSource(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            TimeSpan timeout = request.GetTimeout() ?? DefaultTimeout;

            // Returning null makes SendAsync use the caller's token directly; the using block
            // accepts a null source.
            if (timeout == Timeout.InfiniteTimeSpan)
            {
                return null;
            }

            CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(timeout);

            return cts;
        }
    }

}
