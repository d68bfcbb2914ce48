/*
 * Static wrappers over Win32 functions from user32, winmm, kernel32 and mpr. They cover system
 * beeps, WAV playback from a file or from memory, key-state queries, INI-style profile reads and
 * writes, byte-based string length and substring in code page 932, a numeric check, mapping and
 * unmapping a network drive letter, and finding a window and posting messages to it. Each method
 * is an independent call except the in-memory sound player, which shares m_sndHandle across calls
 * to keep its last async buffer pinned.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace CsWin32
{
    /// <summary>
    /// Values are the MessageBeep sound types; MB_OK plays the default system sound.
    /// </summary>
    public enum MbSounds
    {
        MB_OK = 0,
        MB_ICONHAND = 0x00000010,
        MB_ICONQUESTION = 0x00000020,
        MB_ICONEXCLAMATION = 0x00000030,
        MB_ICONASTERISK = 0x00000040
    }
    public  class CsW32API
    { 
        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        private extern static int MessageBeep(uint n);
        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        private extern static short GetAsyncKeyState(int virtkey);

        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        private extern static IntPtr FindWindow(
	        [MarshalAs(UnmanagedType.LPStr)] string lpszClass,   // ターゲットのクラス名
	        [MarshalAs(UnmanagedType.LPStr)] string lpszWindow   // ターゲットのウインドウ名
	    );

        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        private extern static bool PostMessage(
	        IntPtr	         hwnd,	       // 送りたいメッセージを受け取るウインドウのハンドル
	        uint	         uMsg,			// 送りたいメッセージ
	        uint	         wParam,		// related  word parameter
	        uint	         lParam			// 送りたいメッセージのパラメータ
        );
        [DllImport("winmm.dll", CharSet = CharSet.Ansi)]
        private static extern bool PlaySound(
            [MarshalAs(UnmanagedType.LPStr)] string lpszName,
            IntPtr hModule,
            uint fdwSound);
        [DllImport("winmm.dll", CharSet = CharSet.Ansi)]
        private static extern bool sndPlaySound(
            [MarshalAs(UnmanagedType.LPArray)] byte[] lpByte,
            uint   fuOptions
            );
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileInt(
            [MarshalAs(UnmanagedType.LPStr)] string lpSection,
            [MarshalAs(UnmanagedType.LPStr)] string lpKeyName,
            int nDefault,
            [MarshalAs(UnmanagedType.LPStr)] string lpFileName);
        [DllImport("kernel32.dll")]
        private static extern uint GetPrivateProfileString(
            [MarshalAs(UnmanagedType.LPStr)] string lpSection,
            [MarshalAs(UnmanagedType.LPStr)] string lpKeyName,
            [MarshalAs(UnmanagedType.LPStr)] string lpDefault,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder lpReturnedString,
            uint nSize,
            [MarshalAs(UnmanagedType.LPStr)] string lpFileName);
        [DllImport("kernel32.dll")]
        private static extern bool WritePrivateProfileString(
            [MarshalAs(UnmanagedType.LPStr)] string lpSection,
            [MarshalAs(UnmanagedType.LPStr)] string lpKeyName,
            [MarshalAs(UnmanagedType.LPStr)] string lpSzvalue,
            [MarshalAs(UnmanagedType.LPStr)] string lpFileName);

        /// <summary>
        /// Field order must match the native NETRESOURCE layout, because the struct is passed by
        /// reference to WNetAddConnection2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
            private struct NETRESOURCE
            {
                public uint dwScope;
                public uint dwType;
                public uint dwDisplayType;
                public uint dwUsage;
                [MarshalAs(UnmanagedType.LPStr)]
                public string lpLocalName;
                [MarshalAs(UnmanagedType.LPStr)]
                public string lpRemoteName;
                [MarshalAs(UnmanagedType.LPStr)]
                public string lpComment;
                [MarshalAs(UnmanagedType.LPStr)]
                public string lpProvider;
            }
            [DllImport("mpr.dll")]
            private static extern uint WNetAddConnection2(ref NETRESOURCE lpNetResource,
                [MarshalAs(UnmanagedType.LPStr)] string lpPassword,
                [MarshalAs(UnmanagedType.LPStr)] string  lpUserName, uint dwFlags);
            [DllImport("mpr.dll")]
            private static extern uint WNetCancelConnection2(
                [MarshalAs(UnmanagedType.LPStr)] string lpszName,
                uint fdwConnection,
                [MarshalAs(UnmanagedType.Bool)] bool fForce); //アンマウント用

            [DllImport("mpr.dll")]
            private static extern uint WNetGetConnection(
                [MarshalAs(UnmanagedType.LPStr)] string lpszLocalName,
                [MarshalAs(UnmanagedType.LPStr)] StringBuilder lpszRemoteName,
                ref uint nSize);

        /// <summary>
        /// system Beep
        /// </summary>
        /// <param name="snd"></param>
        public static void CsBeep(MbSounds snd)
        {
            MessageBeep((uint)snd);
        }
        #region play sound
        public static void CsPlaySound(string fnm, bool async)
        {
            uint fdwSound;
            // SND_FILENAME makes fnm a file path; without SND_ASYNC the call returns only after
            // the sound finishes.
            fdwSound = 0x00020000;    /* SND_FILENAME */
            if (async)
            {
                fdwSound |= 0x00000001;    /* SND_ASYNC */
            }
            PlaySound(fnm, IntPtr.Zero, fdwSound);
        }
        // The array of the sound last played async; kept pinned until the next sound replaces it.
        private static GCHandle m_sndHandle;
        /// <summary>
        /// Plays a WAV image held in memory. For async playback the native side keeps reading
        /// sndbuff after the call returns, so the array is pinned and its handle saved in
        /// m_sndHandle. The previous handle is freed only after the new sound has started, so the
        /// old buffer stays fixed until it has been replaced. Synchronous calls store an
        /// unallocated handle, leaving nothing to free next time.
        /// </summary>
        public static void CsPlaySound(byte[] sndbuff, bool async)
        {
            uint fdwSound;
            fdwSound = 0x00000004;					/* SND_MEMORY */
            if (async)
            {
                fdwSound |= 0x00000001;				/* SND_ASYNC */
            }
            GCHandle prev = m_sndHandle;
            m_sndHandle = async ? GCHandle.Alloc(sndbuff, GCHandleType.Pinned) : new GCHandle();
            sndPlaySound(sndbuff, fdwSound);
            if (prev.IsAllocated) prev.Free();
        }
        #endregion

        #region key monitor
        public static bool CsGetAsyncKeyState(System.Windows.Forms.Keys key)
        {
            // Only the high bit, meaning the key is down at this moment, is tested; the low
            // "pressed since last query" bit is ignored.
            int keystate = GetAsyncKeyState((int)key) & 0x8000;
            if (keystate == 0) return false;
            return true;
        }
        #endregion

        #region  sleep
        public static void CsSleep(int msec)
        {
            System.Threading.Thread.Sleep(msec);
        }
        #endregion

        #region profile
        public static int CsGetProfile(string section, string keyname, int defval, string profile)
        {
            // GetPrivateProfileInt returns defval when the section or key is missing.
            return GetPrivateProfileInt(section, keyname, defval, profile);
        }
        public static string CsGetProfile(string section, string keyname, string defval, string profile)
        {
            // Values longer than the 1024-character buffer come back cut short; the count returned
            // by the API is not checked.
            StringBuilder outbuff = new StringBuilder(1024);
            uint size = Convert.ToUInt32(outbuff.Capacity);
            GetPrivateProfileString(section, keyname, defval, outbuff, size, profile);
            return outbuff.ToString();
        }
        public static bool CsGetProfile(string section, string keyname, bool defval, string profile)
        {
            // -1 marks a missing key, so a stored -1 also yields defval; 0 reads as false and any
            // other number as true, for example 2 reads as true.
            int ret = GetPrivateProfileInt(section, keyname, -1, profile);
            if (ret == -1) return defval;
            if (ret == 0) return false;
            return true;
        }
        public static void CsWriteProfile(string section, string keyname, int setval, string profile)
        {
            WritePrivateProfileString(section, keyname, setval.ToString(), profile);
        }
        public static void CsWriteProfile(string section, string keyname, string setval, string profile)
        {
            WritePrivateProfileString(section, keyname, setval, profile);
        }
        public static void CsWriteProfile(string section, string keyname, bool setval, string profile)
        {
            string setstr;
            // Writes 1 or 0 so that the bool overload of CsGetProfile can read the value back.
            if (setval) setstr = "1";
            else setstr = "0";
            WritePrivateProfileString(section, keyname, setstr, profile);
        }
        #endregion
        #region lenb
        public static int CsLenB(string s)
        {
            // Counts bytes in code page 932, where ASCII takes one byte and most Japanese
            // characters take two, so "aあ" gives 3.
            return Encoding.GetEncoding(932).GetBytes(s).Length;
        }
        #endregion

        #region midb
        /// <summary>
        /// Returns the bytes of s from the 1-based byte position istart to the end, decoded back
        /// with code page 932.
        /// </summary>
        public static string CsMidB(string s, int istart)
        {
            if (s == null) return "";
            if (s == "") return "";
            if (istart < 1) return "";
            byte[] ba = Encoding.GetEncoding(932).GetBytes(s);
            // Example: 5 bytes with istart 3 give GetString(ba, 2, 3); istart 6 leaves 0 bytes, so
            // an empty string is returned.
            if ((ba.Length - istart + 1) <= 0) return "";
            return Encoding.GetEncoding(932).GetString(ba, istart - 1, ba.Length - istart + 1);
        }
        public static string CsMidB(string s, int istart, int length)
        {
            if (s == null) return "";
            if (s == "") return "";
            if (istart < 1) return "";
            byte[] buff = Encoding.GetEncoding(932).GetBytes(s);
            // A length that reaches past the end returns an empty string rather than being
            // shortened: with 5 bytes, istart 4 and length 3, only 2 bytes remain, so "" is
            // returned.
            if (buff.Length - istart + 1 < length) return "";
            return Encoding.GetEncoding(932).GetString(buff, istart - 1, length);
        }
        #endregion

        #region IsNumeric
        public static bool CsIsNumeric(string s)
        {
            double buff;
            // NumberStyles.Any with a null provider uses the current culture and accepts signs,
            // thousands separators, currency symbols, parentheses and exponents, so "(1,000)"
            // counts as numeric; null gives false.
            return double.TryParse(s, System.Globalization.NumberStyles.Any, null, out buff);
        }
        #endregion

        #region smbopen/closed
        /// <summary>
        /// Maps the drive letter at the start of mountpath to resource. Returns 0 when that letter
        /// is already connected to resource (compared ignoring case) or when the new connection
        /// succeeds. Returns -1 when mountpath is shorter than two characters, -2 when the query
        /// call throws and -3 when the connect call throws. Otherwise it returns the Win32 error
        /// code from WNetAddConnection2, for example when the letter is already mapped to another
        /// resource.
        /// </summary>
        public static int CsWNetAddConnection(string resource, string mountpath, string uname, string pword)
        {
            //最初に状態を確認
            StringBuilder outbuff = new StringBuilder(1024);
            uint maxsize = 1024;
            if(mountpath .Length < 2) return -1;
            // Only the first two characters are used, so "Z:\data" becomes "Z:".
            string lname = mountpath.Substring(0,2);
            uint ret;
            try
            {
                ret = WNetGetConnection(lname, outbuff, ref maxsize);
                if ((ret == 0)&&(string.Compare(outbuff .ToString (),resource,true ) == 0))
                {
                    return 0;
                }
            }
            catch
            {
                return -2;
            }
            NETRESOURCE nr = new NETRESOURCE();

            nr.dwScope = 2;                     //RESOURCE_CONNECTED
            nr.dwType = 1;                      //RESOURCETYPE_DISK
            nr.dwDisplayType = 0;               //RESOURCEDISPLAYTYPE_GENERIC
            nr.dwUsage = 1;                     //RESOURCEUSAGE_CONNECTABLE
            nr.lpLocalName = lname;
            nr.lpRemoteName = resource;
            nr.lpComment = "";
            nr.lpProvider = "";
            try
            {
                // With no user name, both credentials are passed as null, so the connection uses
                // the current logon's credentials; flags 0 means the mapping is not remembered for
                // later logons.
                if (((uname != null)) && (uname != ""))
                {
                    ret = WNetAddConnection2(ref nr, pword, uname, 0);
                }
                else
                {
                    ret = WNetAddConnection2(ref nr, null, null, 0);
                }
                return(int )ret;
            }catch
            {
                return -3;
            }
        }
        public static int CsWNetCancelConnection(string mountpath)
        {
            if (mountpath.Length < 2) return -1;

            string lname = mountpath.Substring(0, 2);
            try
            {
                // fForce true drops the connection even when files on it are open; 0x8CA is
                // ERROR_NOT_CONNECTED.
                uint ret =WNetCancelConnection2(lname, 0, true);
                if ((ret == 0)||(ret == 0x8CA)) return 0;   //アンマウント済みなら成功扱い
                return (int)ret;
            }
            catch
            {
                return -3;
            }

        }
        #endregion

        #region POST MESSAGE
        public static IntPtr CsFindWindow(string lpszClass, string lpszWindow)
        {
            // Returns IntPtr.Zero when no top-level window matches; a null argument matches any
            // class or title.
            return FindWindow(lpszClass, lpszWindow);
        }

        public static bool CsPostMessage(IntPtr hwnd, uint umsg, uint wParam, uint lParam)
        {
            // PostMessage queues the message and returns without waiting for the window to process
            // it; false means the message could not be queued.
            return PostMessage(hwnd, umsg, wParam, lParam);
        }
        public static bool CsPostCommandMessage(IntPtr hwnd, uint wParam, uint lParam)
        {
            // For WM_COMMAND, wParam carries the command ID in its low word and the notification
            // code in its high word, and lParam carries the control handle or 0.
            uint WM_COMMAND = 0x0111;
            return PostMessage(hwnd, WM_COMMAND, wParam, lParam);
        }
        #endregion

    }
}
