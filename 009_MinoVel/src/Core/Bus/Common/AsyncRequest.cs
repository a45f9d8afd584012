/*
 * Base for bus requests that travel as event arguments and are answered later: a handler calls
 * SetResponse or SetException, and the requester awaits Task. The response or exception is first
 * stored in a field. A thread-pool work item or a new background thread then completes the
 * TaskCompletionSource, so continuations that run synchronously run on that thread rather than on
 * the responder's. An optional token cancels the task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MinoVel.Core.Bus.Common
{
    public abstract class AsyncRequest<TResult> : EventArgs
    {
        /// <summary>
        /// Null when no token was given, so Canceled then always reports false.
        /// </summary>
        readonly CancellationToken? _cancellationToken;
        readonly SetResponseStrategy _setResponseStrategy;
        readonly TaskCompletionSource<TResult> _taskSource;
        TResult _result;
        Exception _exception;

        protected AsyncRequest(CancellationToken? cancellationToken = null, SetResponseStrategy setResponseStrategy = SetResponseStrategy.NewThread)
        {
            _setResponseStrategy = setResponseStrategy;
            _taskSource = new TaskCompletionSource<TResult>();

            if (cancellationToken != null)
            {
                _cancellationToken = cancellationToken;
                // Cancelling the token cancels Task. If the token is already cancelled, the
                // callback runs at once.
                _cancellationToken.Value.Register(OnCanceled);
            }
        }

        void OnCanceled()
        {
            // TrySetCanceled does nothing if a response or exception already completed the task,
            // so a late cancel can't override an answer.
            _taskSource.TrySetCanceled();
        }
        
        public Task<TResult> Task
        {
            get { return _taskSource.Task; } 
        }

        /// <summary>
        /// Reflects the token, not Task: it turns true once cancellation is requested, even if the
        /// task had already completed.
        /// </summary>
        public bool Canceled
        {
            get { return _cancellationToken != null && _cancellationToken.Value.IsCancellationRequested; } 
        }

        public void SetResponse(TResult response)
        {
            // Stored before the hand-off because the worker reads this field rather than a passed
            // state.
            _result = response;

            if (_setResponseStrategy == SetResponseStrategy.ThreadPool)
            {
                ThreadPool.QueueUserWorkItem(SetResponseSync);
            }

            if (_setResponseStrategy == SetResponseStrategy.NewThread)
            {
                new Thread(SetResponseSync) { IsBackground = true }.Start();
            }
        }

        void SetResponseSync(object t)
        {
            // Both callers pass a null state, so the stored _result is what gets set. TrySetResult
            // ignores the call if the task was already cancelled or completed.
            _taskSource.TrySetResult(t is TResult ? (TResult)t : _result);
        }

        public void SetException(Exception e)
        {
            _exception = e;

            if (_setResponseStrategy == SetResponseStrategy.ThreadPool)
            {
                ThreadPool.QueueUserWorkItem(SetExceptonSync);
            }

            if (_setResponseStrategy == SetResponseStrategy.NewThread)
            {
                new Thread(SetExceptonSync) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Uses the stored _exception. The state argument is ignored.
        /// </summary>
        void SetExceptonSync(object e)
        {
            _taskSource.TrySetException(_exception);
        }
    }
}
