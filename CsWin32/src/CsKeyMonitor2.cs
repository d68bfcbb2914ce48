/*
 * Polls a list of virtual-key codes on a background thread and raises CsKeyMonitor2Detect for each
 * key: true on a new press and false on its release. Each key's last reported state is kept in a
 * parallel array. A ManualResetEvent gates every polling pass: Pause resets it so the loop blocks
 * before its next pass, Resume and Start set it, and Stop sets it so a paused loop can wake, see
 * the cleared alive flag and exit.
 */
using System.Linq;
using System.Runtime.InteropServices;

using System.Windows.Forms;
using System.Threading;
namespace CsWin32
{
    public class CsKeyMonitor2
    {
        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        private extern static short GetAsyncKeyState(int virtkey);


        public delegate void CsKeyMonitor2DetectEventHandler(object sender, Keys keycode, bool state);
        public event CsKeyMonitor2DetectEventHandler CsKeyMonitor2Detect;

 
        private Thread m_Thread;
        private bool m_Thread_alive;

        private int[] m_Keycodes;
        private bool[] m_prevState;

        private int m_interval;
        public int Interval
        {
            get { return m_interval; }
            set { m_interval = value; }
        }
        // Thread Stop/Start Event
        ManualResetEvent RestartEvent = new ManualResetEvent(false);

        public CsKeyMonitor2()
        {
            m_interval = 20;        //default interval 20ms
            m_Thread = null;
            m_Thread_alive = false;
            RestartEvent.Reset();
        }

        public void Start(int[] keycodes)
        {
            if (m_Thread_alive) return;
            if (keycodes == null) return;
            // The caller's array is kept by reference, not copied, so later changes to its
            // elements change which keys are polled; an empty array leaves a loop that only
            // sleeps.
            m_Keycodes = keycodes;
            m_prevState = new bool[keycodes.Length];
            for (int i = 0; i < m_Keycodes.Length; i++)
                m_prevState[i] = false;

            // Setting the event here undoes any Pause called while stopped, so every Start begins
            // unpaused.
            RestartEvent.Set ();
            m_Thread = new Thread(Th_MonitorFunc);
            m_Thread.IsBackground = true;
            m_Thread_alive = true;
            m_Thread.Start();

        }
        public void Stop()
        {
            if (m_Thread_alive == false) return;
           // 一時停止中でも待機を解除する。
                RestartEvent.Set();
                m_Thread_alive = false;
                // With the default 20 ms Interval the loop normally ends well within 100 ms; an
                // Interval above 100 ms makes this Join time out, and the thread is then aborted.
                if (m_Thread.Join(100) == false) // スレッドが停止するまで待つ。
                {
                    // スレッドが停止しなかったら、強制終了
                    m_Thread.Abort();
                }
                m_Thread = null;

        }
        public void Pause()
        {
            RestartEvent.Reset();
        }
        public void Resume()
        {
            RestartEvent.Set();
        }
        private void Th_MonitorFunc()
        {
            while (m_Thread_alive)
            {
                
                RestartEvent.WaitOne();
                
                // Stop sets the event to release a paused thread, so without this check that
                // wake-up would run one more poll after Stop.
                if (m_Thread_alive == false) return;
                Thread.Sleep(m_interval);

                for (int i = 0; i < m_Keycodes.Length; i++)
                {
                    short keysts = GetAsyncKeyState(m_Keycodes[i]);
                    int val = (keysts & 0x8000);
                    if ((val != 0) && ((keysts&1) != 0))
                    {
                        m_prevState[i] = true;
                        if (CsKeyMonitor2Detect != null) CsKeyMonitor2Detect(this, (Keys)m_Keycodes[i], true);
                    }
                    else if ((val == 0) && (m_prevState[i] == true))
                    {
                        m_prevState[i] = false;
                        if (CsKeyMonitor2Detect != null) CsKeyMonitor2Detect(this, (Keys)m_Keycodes[i], false);
                    }

                }
            }
        }


    }
}
