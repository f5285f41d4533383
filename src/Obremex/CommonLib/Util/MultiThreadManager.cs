using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Obremex.CommonLib.Util
{
    //
    // 摘要:
    //     Work run on a thread; returning true has it run again after the sleep time-out.
    public delegate bool ExecuteCallbackFunction(object param);

    //
    // 摘要:
    //     Called once a thread's work has ended.
    public delegate void EventCallbackFunction(object param);

    //
    // 摘要:
    //     Runs callbacks on background threads until they return false or the manager stops.
    public class MultiThreadManager
    {
        private List<Thread> threads;
        private ManualResetEvent resumeEvent;
        private ManualResetEvent stopEvent;
        private int sleepTimeOut;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MultiThreadManager()
        {
            this.threads = new List<Thread>();
            this.resumeEvent = new ManualResetEvent(true);
            this.stopEvent = new ManualResetEvent(false);
            this.sleepTimeOut = 1000;
        }

        public bool IsPause
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return !this.resumeEvent.WaitOne(0); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeSleepTimeOut(int timeOut)
        {
            this.sleepTimeOut = timeOut;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddThread(ExecuteCallbackFunction execute, object executeParam, int threadCount, EventCallbackFunction finish, object finishParam)
        {
            for (int i = 0; i < threadCount; i++)
            {
                Thread thread = new Thread(() => this.Run(execute, executeParam, finish, finishParam));
                thread.IsBackground = true;
                this.threads.Add(thread);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Run(ExecuteCallbackFunction execute, object executeParam, EventCallbackFunction finish, object finishParam)
        {
            WaitHandle[] stopOrResume = new WaitHandle[] { this.stopEvent, this.resumeEvent };
            // WaitAny answers 0 once stopped, else 1 once not paused; a stop also ends the sleep.
            while (WaitHandle.WaitAny(stopOrResume) == 1 && execute(executeParam) && !this.stopEvent.WaitOne(this.sleepTimeOut))
            {
            }
            if (finish != null)
                finish(finishParam);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            foreach (Thread thread in this.threads)
            {
                if ((thread.ThreadState & ThreadState.Unstarted) != 0)
                    thread.Start();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            this.stopEvent.Set();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Pause()
        {
            this.resumeEvent.Reset();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Resume()
        {
            this.resumeEvent.Set();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveAllThread()
        {
            this.threads.Clear();
        }
    }
}
