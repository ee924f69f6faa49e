/*
 * Runs actions on one dedicated STA thread that hosts a WPF Dispatcher loop.
 * StartRunningDispatcherThread creates the thread and blocks on a two-party Barrier until that
 * thread has captured its Dispatcher, so RunAction can use it as soon as the start returns.
 * RunAction invokes synchronously on that thread and does nothing while disabled.
 * StopRunningDispatcherTask disables it, shuts the loop down and joins the thread.
 */
using log4net;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace NikonControl.Devices;
public class ActionDispatcherInLongRunningThread {
    private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private Thread _dispatcherThread;
    private Barrier _dispatcherBarrier;
    public bool IsDispatcherEnabled = false;
    private string _name;
    private Action _actionToExecute;
    private Dispatcher _canonDispatcher;

    public ActionDispatcherInLongRunningThread(string name) {
        _name = name;
    }

    public void StopRunningDispatcherTask() {
        IsDispatcherEnabled = false;
        _canonDispatcher?.InvokeShutdown();
        // Join returns once Dispatcher.Run exits after InvokeShutdown, and the barrier is disposed
        // only after that.
        _dispatcherThread?.Join();
        _dispatcherThread = null;
        _dispatcherBarrier?.Dispose();
        _dispatcherBarrier = null;
    }

    public void WaitForCanonDispatcherCreation() {
        // The caller's half of the two-party barrier, which returns only after the dispatcher
        // thread has signalled as well.
        _dispatcherBarrier.SignalAndWait();
    }

    public void RunAction(Action actionToExecute) {
        if(!IsDispatcherEnabled) {
            return;
        } 

        try {
            // Invoke blocks until the action completes on the dispatcher thread, and a
            // TaskCanceledException during shutdown is logged instead of passed on.
            _canonDispatcher?.Invoke(actionToExecute);
        } catch(TaskCanceledException) {
            _log.Debug(_name + " RunAction skipped: dispatcher is shutting down.");
        }
    }

    public int CanonDispatcherManagedThreadId { get; private set; }

    public void StartRunningDispatcherThread() {
        _dispatcherBarrier = new Barrier(participantCount: 2);
        IsDispatcherEnabled = true;
        _dispatcherThread = new Thread(() => {
            // Recorded before the barrier is signalled, so it is already set when
            // StartRunningDispatcherThread returns.
            CanonDispatcherManagedThreadId = Environment.CurrentManagedThreadId;
            Thread.CurrentThread.Name = _name;
            _log.Debug(_name + " thread started");
            try {
                _canonDispatcher = Dispatcher.CurrentDispatcher;
                _dispatcherBarrier?.SignalAndWait();
                Dispatcher.Run();
            } catch(Exception e) {
                _log.Error("Exception while initializing " + _name + ".");
                _log.Error(e);
            } finally {
                _log.Debug(_name + " thread stopped");
            }
        });

        // Apartment state has to be set before Start, because it cannot change after the thread
        // runs.
        _dispatcherThread.SetApartmentState(ApartmentState.STA);
        _dispatcherThread.Start();
        WaitForCanonDispatcherCreation();
    }
}
