/*
 * Runs a subclass's ControlLoop on its own thread, with Start and Stop locked on the instance so
 * they cannot interleave. Start does nothing while the thread is alive, otherwise resets
 * AbortEvent and calls OnBeforeStart before launching. Stop sets AbortEvent, waits for the thread,
 * then calls OnAfterStop.
 */
using AlleRen.Tools;
using System.Runtime.CompilerServices;

namespace AlleRen.Controller.Base;

public abstract class BaseController
{
    protected Thread? ControllerThread { get; private set; }

    protected ManualResetEventSlim AbortEvent { get; }

    public BaseController()
    {
        AbortEvent = new ManualResetEventSlim();
    }

    protected abstract string LOG_CAT { get; }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Start()
    {
        if (ControllerThread?.IsAlive == true) return;

        CLog.Instance.Write(nameof(Start), LOG_CAT);
        AbortEvent.Reset();

        OnBeforeStart();

        ControllerThread = new Thread(ControlLoop);
        ControllerThread.Start();
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Stop()
    {
        if (ControllerThread?.IsAlive != true) return;

        CLog.Instance.Write(nameof(Stop), LOG_CAT);
        AbortEvent.Set();
        // Join blocks until ControlLoop returns, so the loop must watch AbortEvent or Stop never
        // finishes.
        ControllerThread.Join();
        ControllerThread = null;

        OnAfterStop();
    }

    protected abstract void OnBeforeStart();

    protected abstract void OnAfterStop();

    protected abstract void ControlLoop();
}
