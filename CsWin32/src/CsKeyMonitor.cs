/*
 * Polls one key on a worker thread and raises CsKeyMonitorDetect with true when a new press is
 * seen, and with false when that key is later released. Start records the key and launches the
 * polling loop. Stop clears the shared alive flag, which the loop checks on each pass, and then
 * waits for the thread to end. Handlers run on the polling thread, not on the caller's thread.
 */
using System.Linq;
using System.Runtime.InteropServices;

using System.Windows.Forms;
using System.Threading;
namespace CsWin32
{
    public class CsKeyMonitor
    {
        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        private extern static short GetAsyncKeyState(int virtkey);


        public delegate void CsKeyMonitorDetectEventHandler(object sender, Keys keycode, bool state);
        public event CsKeyMonitorDetectEventHandler  CsKeyMonitorDetect;

 
        private Thread m_Thread;
        private bool m_Thread_alive;

        private Keys m_Keycode;
        private int m_interval;
        public int Interval
        {
            get { return m_interval; }
            set { m_interval = value; }
        }
 
        public CsKeyMonitor()
        {
            m_interval = 20;        //default interval 20ms
            m_Thread = null;
            m_Thread_alive = false;
        }

        public void Start(Keys keycode)
        {
            // A second Start while running is ignored, so the key can only be changed by calling
            // Stop first.
            if (m_Thread_alive) return;

            m_Keycode = keycode;
 
            m_Thread = new Thread(Th_MonitorFunc);
            m_Thread_alive = true;
            m_Thread.Start();

        }
        public void Stop()
        {
            if (m_Thread_alive == false) return;

            m_Thread_alive = false;
            // Join returns once the loop sees the cleared flag, which can take up to one Interval
            // plus the time of any handler still running.
            m_Thread.Join();
            m_Thread.Abort();
            m_Thread = null;

        }
        private void Th_MonitorFunc()
        {
            bool prevState = false;
            while (m_Thread_alive)
            {
                Thread.Sleep(m_interval);

                short keysts = GetAsyncKeyState((int)m_Keycode);
                int val = (keysts & 0x8000);
                // Bit 0x8000 means the key is down now and bit 1 that it was pressed since the
                // previous query, so a key held over many polls reports true once rather than on
                // every pass.
                if ((val != 0) && ((keysts&1) != 0))
                {
                    prevState = true;
                    if (CsKeyMonitorDetect != null) CsKeyMonitorDetect(this, m_Keycode, true);
                }
                else if (val == 0)
                {
                    // prevState keeps a release from being reported unless a press was reported
                    // first.
                    if (prevState == true)
                    {
                        prevState = false;
                        if (CsKeyMonitorDetect != null) CsKeyMonitorDetect(this, m_Keycode, false);
                    }
                }
            }
        }


    }
}
