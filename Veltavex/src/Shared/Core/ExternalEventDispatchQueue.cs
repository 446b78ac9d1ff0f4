using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Veltavex.Shared.Core
{
    /// <summary>
    /// Host-neutral queue for native operations with two execution modes:
    /// - EnqueueAsync / Post: queue the action and leave it for Raise() → Execute()
    /// - RunSync: queue the action, wake the host (Raise), and wait for completion
    ///
    /// Queued items run on the event thread when the host calls Drain(). A call made
    /// while already inside an API scope, or on a thread the host reports as its
    /// native API context, runs inline instead, so dependent calls do not deadlock.
    /// </summary>
    public sealed class ExternalEventDispatchQueue<TContext> where TContext : class
    {
        /// <summary>
        /// Depth is per thread, so a scope entered on the event thread never makes calls on other
        /// threads run inline.
        /// </summary>
        [ThreadStatic]
        private static int _activeApiScopeDepth;

        private readonly ConcurrentQueue<WorkItem> _queue = new();
        private readonly Func<ExternalEventRaiseStatus> _raiseEvent;
        private readonly Func<TContext, bool>? _isInNativeApiContext;

        /// <param name="raiseEvent">Host-supplied call (e.g. () => _event.Raise()).</param>
        /// <param name="isInNativeApiContext">Optional. Host detects native API
        /// calls directly on the host's native transaction thread. It should not
        /// treat arbitrary background worker contexts as API context, or those
        /// threads could skip the event queue and apply native objects concurrently.</param>
        public ExternalEventDispatchQueue(Func<ExternalEventRaiseStatus> raiseEvent, Func<TContext, bool>? isInNativeApiContext = null)
        {
            _raiseEvent   = raiseEvent ?? throw new ArgumentNullException(nameof(raiseEvent));
            _isInNativeApiContext = isInNativeApiContext;
        }

        public int PendingCount => _queue.Count;

        public bool IsInExplicitApiScope => _activeApiScopeDepth > 0;

        /// <summary>
        /// Enters an explicit queued-work/API callback scope. Disposing the returned
        /// token exits that same scope. Only use this while already on the native API
        /// event/update thread.
        /// </summary>
        public IDisposable EnterApiScope()
        {
            // Depth is a counter so nested scopes, such as Post running inline inside Drain, stay
            // in scope until the outermost token is disposed.
            _activeApiScopeDepth++;
            return new ApiScopeToken();
        }

        /// <summary>
        /// True when this scheduler should execute immediately instead of adding
        /// another ExternalEvent round-trip. The native thread detection is host-supplied.
        /// </summary>
        public bool IsInApiContext(TContext context)
        {
            // Scope depth is checked first, so inside Drain or an explicit scope the host detector
            // is never consulted.
            return _activeApiScopeDepth > 0 || (_isInNativeApiContext is not null && context is not null && _isInNativeApiContext(context));
        }

        /// <summary>Queues a native operation and schedules ExternalEvent.Raise().</summary>
        public void Post(TContext context, Action<TContext> action, Action<Exception?>? onCompleted = null)
        {
            if (action is null) throw new ArgumentNullException(nameof(action));

            // Inline execution keeps dependent calls from queuing behind the running drain, which
            // would never complete.
            if (context is not null && IsInApiContext(context))
            {
                using (EnterApiScope())
                {
                    // Without a callback, the exception from the action reaches the caller
                    // directly.
                    if (onCompleted is null)
                    {
                        action(context);
                    }
                    else
                    {
                        try
                        {
                            action(context);
                            SafeInvokeOnCompleted(onCompleted, null);
                        }
                        catch (Exception ex)
                        {
                            SafeInvokeOnCompleted(onCompleted, ex);
                        }
                    }
                }
                return;
            }

            // createTask=false: no Task; errors go to onCompleted or the trace
            var item = new WorkItem(action, onCompleted, createTask: false);
            EnqueueAndRaise(item);
        }

        /// <summary>Queues a native operation and returns a Task that completes when the
        /// operation has run on the event thread. Wraps ExternalEvent's inherent async semantics.</summary>
        public Task EnqueueAsync(TContext context, Action<TContext> action)
        {
            if (action is null) throw new ArgumentNullException(nameof(action));

            if (context is not null && IsInApiContext(context))
            {
                try
                {
                    using (EnterApiScope())
                    {
                        action(context);
                    }
                    return Task.CompletedTask;
                }
                catch (Exception ex)
                {
                    // Inline failures are returned as a faulted task rather than thrown, matching
                    // the queued path.
                    return Task.FromException(ex);
                }
            }

            // createTask=true: if the item is cancelled, awaiting
            // the task receives an OperationCanceledException.
            var item = new WorkItem(action, null, createTask: true);
            EnqueueAndRaise(item);
            return item.Task;
        }

        /// <summary>Queues the operation, wakes the host, and waits for the result on one method call.</summary>
        public void RunSync(
            TContext context,
            Action<TContext> action,
            int timeoutMs = 15_000,
            Func<Task, Action<Action>, int, bool>? waitForCompletion = null)
        {
            if (action is null) throw new ArgumentNullException(nameof(action));
            // Zero is allowed and means do not wait at all; only an item already finished
            // succeeds.
            if (timeoutMs < 0) throw new ArgumentOutOfRangeException(nameof(timeoutMs), "Timeout must be non-negative.");

            if (context is not null && IsInApiContext(context))
            {
                using (EnterApiScope())
                {
                    action(context);
                }
                return;
            }

            var item = new WorkItem(action, null, createTask: true);
            EnqueueAndRaise(item);
            // A custom waiter can pump host messages; it gets the wake hook so it can stop waiting
            // once the item finishes or is cancelled.
            bool completed = waitForCompletion is not null
                ? waitForCompletion(item.Task, item.AttachWakeCallback, timeoutMs)
                : item.Task.Wait(timeoutMs);

            if (!completed && !item.Task.IsCompleted)
            {
                // If the cancel loses because Drain already started the item but it is not
                // finished yet, the caller still gets a timeout; the item may run afterwards.
                if (item.TryCancel() || !item.Task.IsCompleted)
                    throw new TimeoutException($"ExternalEvent operation did not complete within {timeoutMs} ms.");
            }

            // Rethrows the action's exception, or OperationCanceledException if the item was
            // cancelled.
            item.Task.GetAwaiter().GetResult();
        }

        /// <summary>Drain the event queue. Call from Execute(), context is resolved by the host.</summary>
        /// <returns>Number of items explicitly executed.</returns>
        public int Drain(TContext context)
        {
            if (context is null) throw new ArgumentNullException(nameof(context));

            int executed = 0;
            using (EnterApiScope())
            {
                while (_queue.TryDequeue(out var item))
                {
                    // Items cancelled by a timeout or ClearPending stay in the queue until
                    // dequeued here and are skipped.
                    if (!item.TryStartRunning())
                        continue;

                    executed++;
                    item.Execute(context);
                }
            }

            return executed;
        }

        /// <summary>Clears any remaining entries in the queue without executing them.</summary>
        public void ClearPending()
        {
            // Cancelling faults any RunSync or EnqueueAsync waiter, and calls a posted item's
            // completion callback, with cancellation instead of leaving it to hang.
            while (_queue.TryDequeue(out var item))
                item.TryCancel(notifyCallback: true);
        }

        private void EnqueueAndRaise(WorkItem item)
        {
            // Enqueued before raising so the item is already visible when Execute runs.
            _queue.Enqueue(item);

            ExternalEventRaiseStatus raised;
            try
            {
                raised = _raiseEvent();
            }
            catch
            {
                // The item stays in the queue but is cancelled, so a later Drain skips it.
                item.TryCancel();
                throw;
            }

            // If Raise has not been scheduled, abort the waiter. WorkItem completes exactly once.
            if (raised != ExternalEventRaiseStatus.Accepted)
            {
                item.TryCancel();
                throw new InvalidOperationException($"Revit ExternalEvent.Raise() returned {raised}.");
            }
        }

        private static void SafeInvokeOnCompleted(Action<Exception?> onCompleted, Exception? error)
        {
            try { onCompleted(error); }
            catch (Exception ex) { Trace.WriteLine("ExternalEventDispatchQueue completion callback failed: " + ex.Message); }
        }

        private sealed class ApiScopeToken : IDisposable
        {
            private int _disposed;

            public void Dispose()
            {
                // Exchange makes a second Dispose a no-op; the depth check keeps the counter from
                // going negative.
                if (Interlocked.Exchange(ref _disposed, 1) == 0 && _activeApiScopeDepth > 0)
                    _activeApiScopeDepth--;
            }
        }

        private sealed class WorkItem
        {
            private const int StatePending = 0;
            private const int StateRunning = 1;
            private const int StateCancelled = 2;
            private const int StateCompleted = 3;

            private readonly Action<TContext> _action;
            private readonly Action<Exception?>? _onCompleted;
            private readonly TaskCompletionSource<bool>? _tcs;
            private readonly object _wakeLock = new();
            private Action? _wakeCallback;
            private bool _finished;
            private int _state;

            public WorkItem(Action<TContext> action, Action<Exception?>? onCompleted, bool createTask)
            {
                _action = action;
                _onCompleted = onCompleted;
                // Continuations run asynchronously so awaiting code never resumes inline on the
                // event thread inside Drain.
                _tcs = createTask ? new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously) : null;
            }

            public Task? Task => _tcs?.Task;

            public bool TryCancel(bool notifyCallback = false)
            {
                if (Interlocked.CompareExchange(ref _state, StateCancelled, StatePending) != StatePending)
                    return false;

                _tcs?.TrySetCanceled();
                if (notifyCallback && _onCompleted is not null)
                    SafeInvokeOnCompleted(_onCompleted, new OperationCanceledException());
                SignalWake();
                return true;
            }

            public bool TryStartRunning()
            {
                return Interlocked.CompareExchange(ref _state, StateRunning, StatePending) == StatePending;
            }

            public void Execute(TContext context)
            {
                Exception? error = null;
                try
                {
                    _action(context);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    // Completed is set before the task is resolved, so a late TryCancel always
                    // fails once a waiter has been released.
                    Interlocked.Exchange(ref _state, StateCompleted);

                    if (error is null)
                        _tcs?.TrySetResult(true);
                    else
                        _tcs?.TrySetException(error);

                    if (_onCompleted is not null)
                        SafeInvokeOnCompleted(_onCompleted, error);
                    else if (error is not null && _tcs is null)
                        Trace.WriteLine("ExternalEventDispatchQueue posted item failed: " + error);

                    SignalWake();
                }
            }

            public void AttachWakeCallback(Action wakeCallback)
            {
                if (wakeCallback is null) return;

                bool finishedNow;
                // The finished flag and callback list share one lock, so a callback attached
                // during completion is either signalled or run right here, never lost.
                lock (_wakeLock)
                {
                    finishedNow = _finished;
                    if (!finishedNow)
                        _wakeCallback += wakeCallback;
                }

                if (finishedNow)
                    wakeCallback();
            }

            private void SignalWake()
            {
                Action? wake;
                lock (_wakeLock)
                {
                    // After this point, every later attach runs its callback immediately.
                    _finished = true;
                    wake = _wakeCallback;
                    _wakeCallback = null;
                }

                wake?.Invoke();
            }
        }
    }
}
