/*
 * Starts a loopback echo server and a client, then sends each word after the INI path and waits
 * for all of its bytes to come back before printing and logging it. The INI gives the port, where
 * 0 lets the OS pick one, and the log file name. The server's accept handler gives each accepted
 * connection a receive handler that sends every block straight back. The client's receive handler
 * queues each non-empty block, and the main loop takes from that queue. Exit codes are 1 for
 * usage, 2 when listening fails, 3 when connecting fails and 0 on success.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using CsLog;
using CsSock;
using CsWin32;

namespace Example
{
    /// <summary>
    /// Sends each command-line word to an echo server on 127.0.0.1, prints each echo and logs
    /// every step and every block sent and received.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1) {
                Console.WriteLine("usage: Example.exe INIFILE [WORD...]");
                return 1;
            }
            string ini = Path.GetFullPath(args[0]);
            int port = CsW32API.CsGetProfile("Example", "Port", 0, ini);
            string logfile = CsW32API.CsGetProfile("Example", "LogFile", "example.log", ini);
            // The log file is placed in the INI's folder, so a relative LogFile name lands beside
            // the INI; Path.Combine keeps an absolute name as it is.
            LogControl log = new LogControl(Path.Combine(Path.GetDirectoryName(ini), logfile), true);
            log.Logout("settings read from " + ini);

            // The server echoes what each accepted client receives, and closes it when its peer does.
            SockServer server = new SockServer();
            server.SockServerAccept += (sender, socli) => {
                // This handler is attached before StartAsyncReceive is called, so no received
                // block arrives without it.
                socli.SockClientReceive += (s, recvbuff, recvleng) => {
                    if (recvleng > 0) socli.Send(recvbuff, recvleng);
                    else socli.Close();
                };
                socli.StartAsyncReceive();
            };
            // StartAsyncAccept runs only if BindListen returned 0, because the || stops at the
            // first failure.
            if (server.BindListen(new IPEndPoint(IPAddress.Loopback, port)) != 0 || !server.StartAsyncAccept()) {
                Console.WriteLine("listen failed: " + server.ErrMessage);
                return 2;
            }
            log.Logout("server listening on " + server.LocalEndPoint);

            // Carries blocks from the client's receive handler to the loop below; Take waits until
            // a block is queued.
            BlockingCollection<byte[]> echoes = new BlockingCollection<byte[]>();
            SockClient client = new SockClient();
            client.SockClientReceive += (sender, recvbuff, recvleng) => {
                if (recvleng > 0) echoes.Add(recvbuff);
            };
            if (client.Connect(server.LocalEndPoint) != 0 || !client.StartAsyncReceive()) {
                Console.WriteLine("connect failed: " + client.ErrMessage);
                server.Close();
                return 3;
            }
            log.Logout("client connected from " + client.LocalEndPoint);

            // The loop starts at 1 because args[0] is the INI path.
            for (int i = 1; i < args.Length; i++) {
                byte[] sendbuff = Encoding.UTF8.GetBytes(args[i]);
                client.Send(sendbuff, sendbuff.Length);
                // Direction 1 tags the dump as sent, and 0 on the block below tags it as received.
                log.LogdumpTypeAM(1, sendbuff);
                // TCP may split the echo into several blocks.
                MemoryStream echo = new MemoryStream();
                // Byte counts are compared, not characters: "héllo" is 6 UTF-8 bytes, so the loop
                // keeps taking blocks until 6 bytes have been collected.
                while (echo.Length < sendbuff.Length) {
                    byte[] block = echoes.Take();
                    log.LogdumpTypeAM(0, block);
                    echo.Write(block, 0, block.Length);
                }
                // Decoding only after all blocks are joined keeps a multibyte character that was
                // split across two blocks whole.
                string text = Encoding.UTF8.GetString(echo.ToArray());
                Console.WriteLine("echo: " + text);
                log.Logout("echoed " + text);
            }

            client.Close();
            server.Close();
            log.Logout("client and server closed");
            return 0;
        }
    }
}
