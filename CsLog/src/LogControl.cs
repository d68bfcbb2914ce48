using System;
using System.IO;
using System.Text;

namespace CsLog
{

    // More than dotNET framework version 2.0.
    public class LogControl
    {
        // time format
        private const string m_timeLongFormat = "yyyy/MM/dd-HH:mm:ss.fff";
        private const string m_timeShortFormat = "HH:mm:ss.fff";

        /// <summary>
        /// 24 spaces match the width of the long timestamp (23 characters) plus its trailing space,
        /// so dump rows line up under the message text.
        /// </summary>
        private const string m_spcLongFormat = "\r\n" +
                                                       "                        "; // 24 spase
        /// <summary>
        /// 13 spaces match the 12-character short timestamp plus its trailing space.
        /// </summary>
        private const string m_spcShortFormat = "\r\n" +
                                                "             ";     // 13 spase
        private bool m_blogout = false;	// logout flag 
        private string m_logfnm;	// logfilename
        private int m_dateType = 2;     // long short no
        private bool m_shiftjis = false;  // shiftjis system
        //	logfilename
        public string LogfileName
        {
            get {
                return m_logfnm;
            }
            set {
                m_logfnm = value;
                // Logging is checked again only while it is on; once it is off, a new file name
                // that points to an existing directory does not turn it back on.
                if (m_blogout) {
                    string dir = Path.GetDirectoryName(m_logfnm);
                    // Only the directory is checked, not the file, because the append writer
                    // creates a missing file.
                    m_blogout = Directory.Exists(dir == "" ? "." : dir);
                }
            }
        }

        public int DateFormatType
        {
            get { return m_dateType; }
            set {
                // Values outside 0 to 2 are clamped: 2 gives the long timestamp, 1 the short
                // timestamp, 0 none.
                if (value < 0) m_dateType = 0;
                else if (value > 2) m_dateType = 2;
                else m_dateType = value;
            }
        }

        public bool ShiftJISEncode
        {
            get { return m_shiftjis; }
            set { m_shiftjis = value; }
        }

        // Error message is Stored.
        public string exmsg = "";

        /// <summary>
        /// When bsw is true, logging stays on only if the directory of logfnm exists at
        /// construction time; a bare file name is in the current folder.
        /// </summary>
        public LogControl(string logfnm, bool bsw)
        {
            m_logfnm = logfnm;
            m_blogout = bsw;
            if (bsw) {
                string dir = Path.GetDirectoryName(logfnm);
                m_blogout = Directory.Exists(dir == "" ? "." : dir);
            }
        }
        /// <summary>
        /// Message output
        /// </summary>
        /// <param name="msg">output meesage</param>
        /// <returns>0:Success,	1:Failure no logout flag 
        ///	2:File connect/open Failure 
        ///	3:string 
        ///	4:file close Failure
        /// </returns>
        /// <remarks>
        /// Since logfilenames can be changed, 
        /// they check out each time the Function is executed.
        /// </remarks>
        public int Logout(string msg)
        {
            int retcd = 0;
            // Output do not make.
            if (!m_blogout) {
                retcd = 1;
                return retcd;
            }
            // The file is opened and closed on every call, so no handle stays open between calls
            // and the file name can change between calls.
            StreamWriter sw;
            StringBuilder oline = new StringBuilder();

            // Open file with plus after connection.
            try {
                if (m_shiftjis) {
                    // Code page 932 is the Windows Japanese code page; when it is not selected,
                    // StreamWriter writes UTF-8.
                    sw = new StreamWriter(m_logfnm, true, Encoding.GetEncoding(932));
                }
                else {
                    sw = new StreamWriter(m_logfnm, true);
                }
            }
            catch (Exception e) {
                retcd = 2;
                // exmsg keeps only the last error and is not cleared on success, so read it only
                // when the return code is not 0.
                exmsg = e.Message;
                return retcd;
            }
            // Build a string. (No saving of date beacause of Time loss-)
            try {
                if (m_dateType == 2) {
                    oline.Append(DateTime.Now.ToString(m_timeLongFormat));
                    oline.Append(" ");
                }
                else if (m_dateType == 1) {
                    oline.Append(DateTime.Now.ToString(m_timeShortFormat));
                    oline.Append(" ");
                }
                oline.Append(msg);
            }
            catch (Exception e) {
                retcd = 3;
                exmsg = e.Message;
                return retcd;
            }
            // String output
            try {
                // If writing fails, Close may flush again and throw; that is ignored, so code 4
                // is returned.
                sw.WriteLine(oline.ToString());

                sw.Flush();
                sw.Close();
            }
            catch (Exception e) {
                retcd = 4;
                exmsg = e.Message;
                try { sw.Close(); } catch { }
                return retcd;
            }
            return 0;
        }

        /// <summary>
        /// The target file is given per call and the logging flag is not checked, so this writes
        /// even while normal logging is off; every failure is ignored.
        /// </summary>
        public void LocalLogout(string m_locllogfnm, string msg, string exmsg)
        {
            StreamWriter sw;
            StringBuilder oline = new StringBuilder();
            // Open file with plus after connection.
            try {
                if (m_shiftjis) {
                    sw = new StreamWriter(m_locllogfnm, true, Encoding.GetEncoding(932));
                }
                else {
                    sw = new StreamWriter(m_locllogfnm, true);
                }
            }
            catch {
                return;
            }
            // Build a string. (No saving of date beacause of Time loss-)
            try {
                if (m_dateType == 2) {
                    oline.Append(DateTime.Now.ToString(m_timeLongFormat));
                    oline.Append(" ");
                }
                else if (m_dateType == 1) {
                    oline.Append(DateTime.Now.ToString(m_timeShortFormat));
                    oline.Append(" ");
                }
                oline.Append(msg);
                // The error text is added directly after msg, with no separator.
                oline.Append(exmsg);
            }
            catch {
                return;
            }
            // String output
            try {
                sw.WriteLine(oline.ToString());

                sw.Flush();
                sw.Close();
            }
            catch {
                try { sw.Close(); } catch { }
            }
        }


        ///	<summary>
        ///	Hex acceptance.
        /// </summary>
        ///	<param name="msg">description</param>
        ///	<param name="dumpd">Dump accepting data(Advisable to calculate the number of bytes beforehand)</param>
        /// <remarks>
        /// It is not hoped that it is bigger more than 1024 bytes.
        /// </remarks>
        public void Logdump(string msg, Byte[] dumpd)
        {
            if (!m_blogout) {
                return;
            }
            // Open file with plus after connection.
            StreamWriter sw;
            StringBuilder oline = new StringBuilder();

            try {
                if (m_shiftjis) {
                    sw = new StreamWriter(m_logfnm, true, Encoding.GetEncoding(932));
                }
                else {
                    sw = new StreamWriter(m_logfnm, true);
                }
            }
            catch {
                return;
            }

            // With DateFormatType 0 there is no timestamp, so dump rows start at column 0.
            string spcbuf = "\r\n";
            if (m_dateType == 2) {
                oline.Append(DateTime.Now.ToString(m_timeLongFormat));
                oline.Append(" ");
                spcbuf = m_spcLongFormat;
            }
            else if (m_dateType == 1) {
                oline.Append(DateTime.Now.ToString(m_timeShortFormat));
                oline.Append(" ");
                spcbuf = m_spcShortFormat;
            }

            oline.Append(msg);

            // A null array logs only the message line with no dump; an empty array adds only one
            // line break.
            if (dumpd != null) {
                oline.Append(spcbuf);
                for (int ix = 0; ix < dumpd.Length; ix++) {
                    oline.Append(dumpd[ix].ToString("X2"));
                    // Each row holds 16 bytes, with a dash after the eighth byte and a space
                    // between the others; spcbuf starts each new row at the column where the
                    // message began.
                    if (ix % 16 == 15) {
                        oline.Append(spcbuf);
                    }
                    else if (ix % 8 == 7) {
                        oline.Append("-");
                    }
                    else {
                        oline.Append(" ");
                    }
                }
            }

            // String output
            try {
                sw.WriteLine(oline.ToString());
                sw.Flush();
                sw.Close();
            }
            catch {
                try { sw.Close(); } catch { }
                return;
            }
        }

        ///	<summary>
        ///	Hex acceptance.
        /// </summary>
        ///	<param name="rcvsnd_flag">0:receive, 1:send</param>
        ///	<param name="dumpd">Dump accepting data(Advisable to calculate the number of bytes beforehand)</param>
        /// <remarks>
        /// It is not hoped that it is bigger more than 1024 bytes.
        /// </remarks>
        public void LogdumpTypeAM(int rcvsnd_flag, Byte[] dumpd)
        {
            if (!m_blogout) {
                return;
            }
            // Open file with plus after connection.
            StreamWriter sw;
            StringBuilder oline = new StringBuilder();

            try {
                if (m_shiftjis) {
                    sw = new StreamWriter(m_logfnm, true, Encoding.GetEncoding(932));
                }
                else {
                    sw = new StreamWriter(m_logfnm, true);
                }
            }
            catch {
                return;
            }

            string spcbuf = "\r\n";
            if (m_dateType == 2) {
                oline.Append(DateTime.Now.ToString(m_timeLongFormat));
                oline.Append(" ");
                spcbuf = m_spcLongFormat;
            }
            else if (m_dateType == 1) {
                oline.Append(DateTime.Now.ToString(m_timeShortFormat));
                oline.Append(" ");
                spcbuf = m_spcShortFormat;
            }

            // Any flag other than 0 or 1 is still logged, with the tag "[?]".
            switch (rcvsnd_flag) {
                case 0:
                    oline.Append("[R] ");
                    break;
                case 1:
                    oline.Append("[S] ");
                    break;
                default:
                    oline.Append("[?] ");
                    break;
            }

            // Only arrays of 18 bytes or more take the summary form; shorter arrays, including
            // empty ones, fall through to the full hex dump below.
            if ((dumpd != null) && (dumpd.Length >= 18)) {
                oline.Append("| ");
                // The summary prints bytes 0x00 to 0x10 in fixed groups, then the last byte; byte
                // 0x11 and the bytes between 0x11 and the last byte are left out.
                oline.Append(dumpd[0x00].ToString("X2")); // "|00 "

                oline.Append(" ");
                oline.Append(dumpd[0x01].ToString("X2"));
                oline.Append(dumpd[0x02].ToString("X2"));
                oline.Append(" ");
                oline.Append(dumpd[0x03].ToString("X2"));
                oline.Append(" ");
                oline.Append(dumpd[0x04].ToString("X2"));
                oline.Append(" ");
                oline.Append(dumpd[0x05].ToString("X2"));
                oline.Append(" ");
                oline.Append(dumpd[0x06].ToString("X2"));
                oline.Append(" ");
                oline.Append(dumpd[0x07].ToString("X2"));
                oline.Append(" ");
                oline.Append(dumpd[0x08].ToString("X2"));
                oline.Append(dumpd[0x09].ToString("X2"));
                oline.Append(" ");
                oline.Append(dumpd[0x0A].ToString("X2"));
                oline.Append(dumpd[0x0B].ToString("X2"));
                oline.Append(" ");
                oline.Append(dumpd[0x0C].ToString("X2"));
                oline.Append(" ");
                oline.Append(dumpd[0x0D].ToString("X2"));
                oline.Append(dumpd[0x0E].ToString("X2"));
                oline.Append(" ");
                oline.Append(dumpd[0x0F].ToString("X2"));
                oline.Append(dumpd[0x10].ToString("X2"));
                // data omitted " | ***** | "
                oline.Append(" | ***** | ");
                // last byte " nn |"
                oline.Append(dumpd[dumpd.Length-1].ToString("X2"));
                oline.Append(" |");
            }
            else if (dumpd != null) {
                for (int ix = 0; ix < dumpd.Length; ix++) {
                    oline.Append(dumpd[ix].ToString("X2"));
                    if (ix % 16 == 15) {
                        oline.Append(spcbuf);
                    }
                    else if (ix % 8 == 7) {
                        oline.Append("-");
                    }
                    else {
                        oline.Append(" ");
                    }
                }
            }

            // String output
            try {
                sw.WriteLine(oline.ToString());
                sw.Flush();
                sw.Close();
            }
            catch {
                try { sw.Close(); } catch { }
                return;
            }
        }

        ///	<summary>
        ///	Hex acceptance.
        /// </summary>
        ///	<param name="dumpd">Dump accepting data(Advisable to calculate the number of bytes beforehand)</param>
        /// <returns> file size </returns>
        /// <remarks>
        /// FileOpenMode.APPEND.
        /// </remarks>
        public long Binarydump(Byte[] dumpd, int dumplen)
        {
            if (!m_blogout) {
                return 0;
            }
            // Open file with plus after connection.
            FileStream fs;
            try {
                fs = new FileStream(m_logfnm,
                            FileMode.Append,
                            FileAccess.Write, FileShare.Read);
            }
            catch {
                return 0;
            }

            try {
                // wrcnt is the smaller of dumplen and the array length, so a dumplen past the end
                // writes only what exists; a negative dumplen makes the Write call throw, and that
                // exception is not caught here, but the file is still closed.
                int wrcnt = Math.Min(dumplen, dumpd.Length);
                BinaryWriter bw = new BinaryWriter(fs);
                // dumptime
                bw.Write(DateTime.Now.Ticks);
                // length
                bw.Write(wrcnt);
                // data
                bw.Write(dumpd, 0, wrcnt);

                // get FileSize
                long flen = fs.Length;

                bw.Close();
                fs.Close();

                return flen;
            }
            finally {
                fs.Close();
            }
        }

        ///	<summary>
        ///	Hex acceptance.
        /// </summary>
        ///	<param name="dumpd">Dump accepting data(Advisable to calculate the number of bytes beforehand)</param>
        /// <returns> file size </returns>
        /// <remarks>
        /// FileOpenMode.APPEND.
        /// </remarks>
        public long Binarydump(long ticks, Byte[] dumpd, int dumplen)
        {
            if (!m_blogout) {
                return 0;
            }
            // Open file with plus after connection.
            FileStream fs;
            try {
                fs = new FileStream(m_logfnm,
                            FileMode.Append,
                            FileAccess.Write, FileShare.Read);
            }
            catch {
                return 0;
            }

            try {
                int wrcnt = Math.Min(dumplen, dumpd.Length);
                BinaryWriter bw = new BinaryWriter(fs);
                // dumptime
                bw.Write(ticks);
                // length
                bw.Write(wrcnt);
                // data
                bw.Write(dumpd, 0, wrcnt);

                // get FileSize
                long flen = fs.Length;

                bw.Close();
                fs.Close();

                return flen;
            }
            finally {
                fs.Close();
            }
        }

        ///	<summary>
        ///	Hex acceptance.
        /// </summary>
        ///	<param name="dumpd">Dump accepting data(Advisable to calculate the number of bytes beforehand)</param>
        /// <returns> file size </returns>
        /// <remarks>
        /// FileOpenMode.APPEND.
        /// </remarks>
        public long Rawdump(Byte[] dumpd, int dumplen)
        {
            if (!m_blogout) {
                return 0;
            }
            // Open file with plus after connection.
            FileStream fs;
            try {
                fs = new FileStream(m_logfnm,
                            FileMode.Append,
                            FileAccess.Write, FileShare.Read);
            }
            catch {
                return 0;
            }

            try {
                int wrcnt = Math.Min(dumplen, dumpd.Length);
                BinaryWriter bw = new BinaryWriter(fs);
                // data
                bw.Write(dumpd, 0, wrcnt);

                // get FileSize
                long flen = fs.Length;

                bw.Close();
                fs.Close();

                return flen;
            }
            finally {
                fs.Close();
            }
        }
    }
}
