/*
 * Moves work from UI or background threads into Revit's API context through one ExternalEvent
 * whose handler is this class. Static Run, RunAsync and Post calls pick an UIApplication, falling
 * back to the last one seen. They make sure the shared runner and its event exist, then hand the
 * action to an ExternalEventDispatchQueue, which was built with RaiseForDispatch to signal Revit
 * and IsInNativeApiContext to test the current context. When Revit calls Execute, the queue drains
 * with that app. Synchronous waits on a WPF thread pump dispatcher frames, with a 30-second limit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Veltavex.Shared.Core;
using Veltavex.Tools.RoomTo3D;

namespace Veltavex.Shared.Revit
{
    /// <summary>
    /// UI/WPF katmanı ile Revit API (Document modifikasyonu vb.) arasındaki thread sınırını sağlar.
    /// Revit API bağlamı dışındaki çağrılar IExternalEventHandler.Execute callback'ine taşınır.
    /// </summary>
    public sealed class ExternalEventRunner : IExternalEventHandler, IDisposable
    {
        /// <summary>
        /// Guards creation, replacement and reads of _shared.
        /// </summary>
        private static readonly object SyncLock = new object();
        private static ExternalEventRunner _shared;
        /// <summary>
        /// Static and shared by every instance: the last app passed to an entry point or to
        /// Execute, used by the overloads without an app argument and cleared on shutdown.
        /// </summary>
        private static UIApplication _lastUiApp;

        private readonly ExternalEventDispatchQueue<UIApplication> _dispatchQueue;
        private readonly string _handlerName;
        /// <summary>
        /// Created lazily and may stay null when ExternalEvent.Create throws; later calls retry,
        /// and Dispose sets it back to null.
        /// </summary>
        private ExternalEvent _externalEvent;
        private bool _disposed;

        /// <summary>Paylaşılan (tek-örnek) runner; ilk erişimde oluşturulur.</summary>
        public static ExternalEventRunner Shared
        {
            // Built on first read with whatever _lastUiApp holds at that moment, and built again
            // after ResetSharedOnShutdown has cleared it.
            get
            {
                lock (SyncLock)
                {
                    if (_shared == null)
                        _shared = new ExternalEventRunner(_lastUiApp, "Veltavex.ExternalEventRunner");
                    return _shared;
                }
            }
        }

        /// <summary>
        /// ExternalEventRunner instance oluştur. uiApp verilirse son kullanılan UIApplication olarak saklanır.
        /// </summary>
        public ExternalEventRunner(UIApplication uiApp = null, string name = null)
        {
            _handlerName = string.IsNullOrWhiteSpace(name)
                ? "Veltavex.ExternalEventRunner"
                : name;
            _dispatchQueue = new ExternalEventDispatchQueue<UIApplication>(
                RaiseForDispatch,
                IsInNativeApiContext);
            // This writes the static field, so constructing any runner with an app changes the
            // fallback app for all static calls.
            if (uiApp != null) _lastUiApp = uiApp;
            TryCreateExternalEvent();
        }

        private void TryCreateExternalEvent()
        {
            // Does nothing once the event exists or after Dispose, so callers can run it before
            // each dispatch.
            if (_externalEvent != null || _disposed) return;
            // Exceptions are swallowed and the field stays null; RaiseForDispatch then reports
            // Unavailable until a later retry succeeds.
            try { _externalEvent = ExternalEvent.Create(this); }
            catch { }
        }

        /// <summary>
        /// Records the app if given, gets or builds the shared runner and retries event creation on
        /// it; the static Run, RunAsync, Post and scope calls all go through here.
        /// </summary>
        public static ExternalEventRunner EnsureInitialized(UIApplication uiApp = null)
        {
            if (uiApp != null)
                _lastUiApp = uiApp;

            var runner = Shared;
            runner.TryCreateExternalEvent();
            return runner;
        }

        public static void Initialize(UIApplication uiApp = null)
        {
            EnsureInitialized(uiApp);
        }

        public static IDisposable EnterCommandScope(UIApplication uiApp = null)
        {
            return EnsureInitialized(uiApp)._dispatchQueue.EnterApiScope();
        }

        /// <summary>Shutdown: paylaşılan handler'ı kaldır (ikinci başlatmada Invalid External Event Request önlenir).</summary>
        public static void ResetSharedOnShutdown()
        {
            ExternalEventRunner old;
            // The references are swapped out under the lock and the old runner is disposed after
            // the lock is released.
            lock (SyncLock)
            {
                old = _shared;
                _shared = null;
                _lastUiApp = null;
            }
            old?.Dispose();
        }

        private static void NoOpIdling(object sender, IdlingEventArgs e) { }

        /// <summary>
        /// Probes by adding and then removing a no-op Idling handler, leaving no subscription
        /// behind; a null app or any exception gives false.
        /// </summary>
        private static bool IsInNativeApiContext(UIApplication app)
        {
            if (app == null) return false;
            try
            {
                app.Idling += NoOpIdling;
                app.Idling -= NoOpIdling;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Verilen UIApplication zaten Revit API dispatch bağlamında mı?</summary>
        public static bool IsInApiContext(UIApplication uiApp = null)
        {
            ExternalEventRunner runner;
            lock (SyncLock) { runner = _shared; }
            // An explicit app takes priority over the stored one.
            UIApplication candidate = uiApp ?? _lastUiApp;
            // With a shared runner the queue answers; before any runner exists only the native
            // probe is used.
            if (runner != null)
                return runner._dispatchQueue.IsInApiContext(candidate);

            return IsInNativeApiContext(candidate);
        }

        /// <summary>
        /// Senkron dispatch — işlemi Revit API bağlamında çalıştırır ve tamamlanmasını bekler.
        /// </summary>
        public static void Run(UIApplication uiApp, System.Action<UIApplication> action)
        {
            if (action == null) throw new ArgumentNullException("action");
            if (uiApp == null) throw new ArgumentNullException("uiApp");
            // Stored before dispatch so the overloads without an app, and Invoke, reuse this app
            // later.
            _lastUiApp = uiApp;

            EnsureInitialized(uiApp).ExecuteOrDispatch(uiApp, action);
        }

        public static T Run<T>(UIApplication uiApp, Func<UIApplication, T> func)
        {
            if (func == null) throw new ArgumentNullException("func");
            if (uiApp == null) throw new ArgumentNullException("uiApp");
            _lastUiApp = uiApp;

            T result = default(T);
            // The closure writes result, which is read after the synchronous Run returns.
            Run(uiApp, app => { result = func(app); });
            return result;
        }

        public static void Run(System.Action<UIApplication> action)
        {
            // Throws ArgumentNullException for uiApp when no app has been stored yet.
            Run(_lastUiApp, action);
        }

        public static T Run<T>(Func<UIApplication, T> func)
        {
            return Run(_lastUiApp, func);
        }

        /// <summary>
        /// İşlemi kuyruğa ekler ve tamamlanmasını temsil eden Task döner.
        /// </summary>
        public static Task RunAsync(UIApplication uiApp, System.Action<UIApplication> action)
        {
            if (action == null) throw new ArgumentNullException("action");

            // Falls back to the stored app and throws only when both are null.
            UIApplication app = uiApp ?? _lastUiApp;
            if (app == null) throw new ArgumentNullException("uiApp");
            _lastUiApp = app;

            ExternalEventRunner runner = EnsureInitialized(app);
            // Event creation is retried only when the caller is not already in an API context.
            if (!runner._dispatchQueue.IsInApiContext(app))
                runner.TryCreateExternalEvent();

            return runner._dispatchQueue.EnqueueAsync(app, action);
        }

        public static async Task<T> RunAsync<T>(UIApplication uiApp, Func<UIApplication, T> func)
        {
            if (func == null) throw new ArgumentNullException("func");

            T result = default(T);
            // ConfigureAwait(false) returns the result without resuming on the caller's
            // synchronization context.
            await RunAsync(uiApp, app => { result = func(app); }).ConfigureAwait(false);
            return result;
        }

        public static Task RunAsync(System.Action<UIApplication> action)
        {
            return RunAsync(_lastUiApp, action);
        }

        public static Task<T> RunAsync<T>(Func<UIApplication, T> func)
        {
            return RunAsync(_lastUiApp, func);
        }

        public static void Post(System.Action<UIApplication> action, System.Action<Exception> onCompleted = null)
        {
            Post(_lastUiApp, action, onCompleted);
        }

        public static void Post(UIApplication uiApp, System.Action<UIApplication> action, System.Action<Exception> onCompleted = null)
        {
            if (action == null) throw new ArgumentNullException("action");
            // Unlike RunAsync, a null app is passed on rather than rejected here, and only an
            // explicit argument overwrites the stored app.
            var app = uiApp ?? _lastUiApp;
            if (uiApp != null) _lastUiApp = uiApp;
            EnsureInitialized(app)._dispatchQueue.Post(app, action, onCompleted);
        }

        // ---- Instance sync API ----

        public void Invoke(System.Action<UIApplication> action)
        {
            ExecuteOrDispatch(_lastUiApp, action);
        }

        public T Invoke<T>(Func<UIApplication, T> func)
        {
            T res = default(T);
            ExecuteOrDispatch(_lastUiApp, app => { res = func(app); });
            return res;
        }

        /// <summary>
        /// The queue calls this to signal Revit; it maps Revit's request result to the queue's
        /// status. Pending counts as Accepted, since a raise is already waiting in Revit.
        /// </summary>
        private ExternalEventRaiseStatus RaiseForDispatch()
        {
            if (_disposed)
                return ExternalEventRaiseStatus.Unavailable;

            TryCreateExternalEvent();
            if (_externalEvent == null)
                return ExternalEventRaiseStatus.Unavailable;

            switch (_externalEvent.Raise())
            {
                case ExternalEventRequest.Accepted:
                case ExternalEventRequest.Pending:
                    return ExternalEventRaiseStatus.Accepted;
                case ExternalEventRequest.Denied:
                    return ExternalEventRaiseStatus.Denied;
                case ExternalEventRequest.TimedOut:
                    return ExternalEventRaiseStatus.TimedOut;
                default:
                    return ExternalEventRaiseStatus.Unavailable;
            }
        }

        private void ExecuteOrDispatch(UIApplication uiApp, System.Action<UIApplication> action)
        {
            var app = uiApp ?? _lastUiApp;
            if (!_dispatchQueue.IsInApiContext(app))
                TryCreateExternalEvent();

            // Stays null off STA threads and on STA threads without a WPF dispatcher, leaving
            // RunSync to choose how to wait.
            Func<System.Threading.Tasks.Task, System.Action<System.Action>, int, bool> waitStrategy = null;
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                Dispatcher dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
                if (dispatcher != null)
                {
                    waitStrategy = (task, attachWake, timeoutMs) => WaitWithDispatcherFrame(dispatcher, task, attachWake, timeoutMs);
                }
            }

            // 30000 ms is the synchronous timeout passed to the queue along with the wait
            // strategy.
            _dispatchQueue.RunSync(app, action, 30000, waitStrategy);
        }

        /// <summary>
        /// STA thread'inde dispatcher frame pompalayarak görevin tamamlanmasını ya da zaman aşımını bekler.
        /// </summary>
        private static bool WaitWithDispatcherFrame(Dispatcher dispatcher, Task task, Action<Action> attachWakeCallback, int timeoutMs)
        {
            // A finished task or a zero timeout returns at once, without pumping.
            if (task.IsCompleted || timeoutMs == 0)
                return task.IsCompleted;

            var frame = new DispatcherFrame();
            // The timer ends the nested frame after timeoutMs; with 30000 it fires after 30
            // seconds if the task is still running.
            var timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(timeoutMs)
            };

            timer.Tick += (_, _) =>
            {
                timer.Stop();
                frame.Continue = false;
            };

            // The wake action passed to attachWakeCallback ends the frame: directly on the
            // dispatcher thread, or else by posting at Send priority. Once dispatcher shutdown has
            // started it does nothing.
            attachWakeCallback(() =>
            {
                try
                {
                    if (dispatcher.CheckAccess())
                        frame.Continue = false;
                    else if (!dispatcher.HasShutdownStarted)
                        dispatcher.BeginInvoke(DispatcherPriority.Send, (System.Delegate)new Action(() =>
                        {
                            frame.Continue = false;
                        }));
                }
                catch
                {
                    // UI dispatcher kapanmış olabilir.
                }
            });

            // Returns at once if the task completed while the wake was being attached.
            if (task.IsCompleted)
                return true;

            timer.Start();
            try
            {
                // PushFrame runs a nested message loop on this thread until the wake or the timer
                // clears frame.Continue.
                if (!task.IsCompleted)
                    Dispatcher.PushFrame(frame);
            }
            finally
            {
                // Stopped on every exit so the timer does not keep ticking after the frame ends.
                timer.Stop();
            }

            // False means the frame ended while the task was still running.
            return task.IsCompleted;
        }

        /// <summary>
        /// Revit calls this when the raised event is serviced; the app it passes replaces the
        /// stored one before the queue drains with it.
        /// </summary>
        public void Execute(UIApplication app)
        {
            if (app != null)
                _lastUiApp = app;
            _dispatchQueue.Drain(app);
        }

        public string GetName()
        {
            return _handlerName;
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Set before cleanup so RaiseForDispatch and TryCreateExternalEvent stop acting on
            // this runner.
            _disposed = true;
            _dispatchQueue.ClearPending();

            try { _externalEvent?.Dispose(); } catch { }
            _externalEvent = null;
        }
    }

    /// <summary>
    /// An immutable holder that only this assembly can create; the lists are stored as passed and
    /// exposed through read-only interfaces.
    /// </summary>
    public sealed class FinishAssociationSnapshot
    {
        public Room3DModelContext Context { get; }
        public string ProfileState { get; }
        public System.Collections.Generic.IReadOnlyList<Autodesk.Revit.DB.Wall> Walls { get; }
        public System.Collections.Generic.IReadOnlyList<Autodesk.Revit.DB.Floor> Floors { get; }
        public System.Collections.Generic.IReadOnlyList<Autodesk.Revit.DB.Ceiling> Ceilings { get; }
        internal FinishAssociationSnapshot(Room3DModelContext context,
            string profile,
            System.Collections.Generic.List<Autodesk.Revit.DB.Wall> walls,
            System.Collections.Generic.List<Autodesk.Revit.DB.Floor> floors,
            System.Collections.Generic.List<Autodesk.Revit.DB.Ceiling> ceilings)
        {
            Context = context;
            ProfileState = profile;
            Walls = walls;
            Floors = floors;
            Ceilings = ceilings;
        }
    }
}
