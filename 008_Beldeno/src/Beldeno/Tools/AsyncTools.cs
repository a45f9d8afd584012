using System;
using System.Threading;
using System.Threading.Tasks;

namespace Beldeno.Tools
{
    public static class AsyncTools
    {
        /// <summary>
        /// Запуск функции на выполнение с таймаутом.
        /// При истечении таймаута выдает исключение System.TimeoutException.
        /// </summary>
        /// <param name="millisecondsTimeout">значение TimeSpan.FromSeconds(20).TotalMilliseconds</param>
        public static Task<TResult> RunWithTimeout<TResult>(Func<TResult> function, int millisecondsTimeout)
        {
            // The token only stops the task if it has not started yet. A running function has to
            // watch the token itself to stop on timeout.
            var tokenSource = new CancellationTokenSource();
            // The source is handed on so that an expired timer also cancels it.
            return Task.Run(function, tokenSource.Token).TimeoutAfter(millisecondsTimeout, tokenSource);
        }

        /// <summary>
        /// Установка таймаута выполнения задачи.
        /// При истечении таймаута выдает исключение System.TimeoutException.
        /// </summary>
        /// <param name="millisecondsTimeout">значение TimeSpan.FromSeconds(20).TotalMilliseconds</param>
        public static Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, int millisecondsTimeout)
        {
            // No source is passed here, so on timeout the underlying task keeps running and only
            // the returned proxy fails.
            return task.TimeoutAfter(millisecondsTimeout, null);
        }


        /// <summary>
        /// Установка таймаута выполнения задачи.
        /// При истечении таймаута выдает исключение System.TimeoutException.
        /// </summary>
        /// <param name="millisecondsTimeout">значение TimeSpan.FromSeconds(20).TotalMilliseconds</param>
        public static Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, int millisecondsTimeout, CancellationTokenSource ct)
        {
            // Short-circuit #1: maximum timeout or task already completed
            if (task.IsCompleted || millisecondsTimeout == int.MaxValue)
            {
                // Either the task has already completed or timeout will never occur.
                // No proxy necessary.
                return task;
            }

            // tcs.Task will be returned as a proxy to the caller
            var tcs = new TaskCompletionSource<TResult>();

            // Short-circuit #2: zero timeout
            if (millisecondsTimeout == 0)
            {
                // We've already timed out.
                tcs.SetException(new TimeoutException());
                // A zero timeout fails at once, even though the task has not yet had a chance to
                // finish.
                return tcs.Task;
            }

            // Set up a timer to complete after the specified timeout period
            var timer = new Timer(state =>
            {
                // Recover your state information
                var t = (Tuple<TaskCompletionSource<TResult>, CancellationTokenSource>)state;

                // Timeout expired, so fail the proxy task
                t.Item1.TrySetException(new TimeoutException());

                // Отмена задачи, если передан контекст
                if (t.Item2 != null)
                    t.Item2.Cancel();
            }, Tuple.Create(tcs, ct), millisecondsTimeout, Timeout.Infinite);

            // Wire up the logic for what happens when source task completes
            task.ContinueWith(delegate (Task<TResult> antecedent, object state)
            {
                // Recover our state data
                var t = (Tuple<Timer, TaskCompletionSource<TResult>>)state;

                // Cancel the Timer so it doesn't kick off
                t.Item1.Dispose();

                // Marshal results to proxy
                MarshalTaskResults(antecedent, t.Item2);
            },
            Tuple.Create(timer, tcs), CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            // The proxy completes from whichever fires first. The Try* calls make the later of the
            // timer and the continuation do nothing.
            return tcs.Task;
        }


        /// <summary>
        /// Handles the task marshaling when wiring up a continuation.
        /// </summary>
        /// <typeparam name="TResult">Type of source.Result and proxy.Task.Result</typeparam>
        /// <param name="source">Source task</param>
        /// <param name="proxy">Proxy task completion source</param>
        private static void MarshalTaskResults<TResult>(Task source, TaskCompletionSource<TResult> proxy)
        {
            // Whatever state the proxy is in is settled here, once the source task has finished.
            switch (source.Status)
            {
                case TaskStatus.Faulted:
                    // The inner exceptions are forwarded, so awaiting the proxy rethrows the
                    // original exception.
                    if (source.Exception != null)
                        proxy.TrySetException(source.Exception.InnerExceptions);
                    else
                        proxy.TrySetCanceled();
                    break;
                case TaskStatus.Canceled:
                    proxy.TrySetCanceled();
                    break;
                case TaskStatus.RanToCompletion:
                    // run-time marshal the result of a Task<TResult> to a TaskCompletionSource<TResult>
                    var castedSource = source as Task<TResult>;
                    proxy.TrySetResult(castedSource != null ? castedSource.Result : default(TResult));
                    break;
            }
        }
    }
}
