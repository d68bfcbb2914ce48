/*
 * Listens for IPv4 TCP connections and hands each accepted connection to the caller as a new
 * SockClient. BindListen binds and listens, replacing any earlier listening socket.
 * StartAsyncAccept then posts one asynchronous accept, and acceptCallback posts the next one after
 * each result, so one accept is pending at a time until Close disposes the socket. Whoever handles
 * SockServerAccept must start each SockClient's receiving with StartAsyncReceive.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace CsSock
{
    public class SockServer
    {
        /* 非同期TCP接続受付デリゲートイベント.
         * このデリゲートタイプのイベントはこのクラスが発生させる物として登録が必要.
         * [引数] SockClient socli : 新たに生成された送受信用のSockClientクラスインスタンス
         */
        public delegate void SockServerAcceptEventHandler(object sender, SockClient socli);

        /// <summary>
        /// Raised on a worker thread once per accepted connection. The server keeps no reference,
        /// so the handler owns the SockClient and must close it.
        /// </summary>
        public event SockServerAcceptEventHandler SockServerAccept;

        //----/
        private const int m_backlog_count = 10;       //Backlogカウント
        private Socket m_sock;                        //ListenするSocketのインスタンス
        /// <summary>
        /// Passed to each SockClient built from an accepted socket; the server never receives data
        /// itself.
        /// </summary>
        private int m_statebuff_size;                 //非同期受信時のバッファサイズ（バイト）
        private string m_errSource;                   //エラー情報.ソース
        private string m_errMessage;                  //エラー情報.メッセージ

        // ------/
        public int SockHandleValue
        {
            get
            {
                if (m_sock == null) {
                    // Returns 0 when no socket exists.
                    return 0;
                }
                return m_sock.Handle.ToInt32();
            }
        }
        public IPEndPoint LocalEndPoint
        {
            get
            {
                if (m_sock != null) {
                    return (IPEndPoint)m_sock.LocalEndPoint;
                }
                return null;
            }
        }
        public string ErrSource
        {
            get{ return m_errSource; }
        }
        public string ErrMessage
        {
            get { return m_errMessage; }
        }

        // ------/
        public SockServer()
        {
            m_sock = null;
            m_errSource = "";
            m_errMessage = "";
            m_statebuff_size = 2048;
        }

        public SockServer(int buffsize)
        {
            m_sock = null;
            m_errSource = "";
            m_errMessage = "";
            m_statebuff_size = buffsize;
        }

        /* 呼び出し前にIPアドレス、ポートをセットする.セットするIPアドレスはローカルIPを指定.
         * Any指定はInADDR_ANY指定となることに注意.
         * 正常終了時は0.異常終了の場合は0以下.
         */
        public int BindListen(IPEndPoint localEP)
        {
            //メンバの初期化.
            m_errSource = "";
            m_errMessage = "";

            //バインド先アドレスの有効性チェック.
            if (localEP == null) {
                // Codes are -1 for a null endpoint, -2 when Bind fails, and -3 when Listen fails.
                // On -2 and -3 the new socket is closed, leaving the server without one.
                m_errSource = "SockServer.BindListen";
                m_errMessage = "接続待ち受けのIPEndPontパラメータ指定が無効です.";
                return -1;
            }

            //Socketインスタンスの生成と初期化.
            Close();
            // Close runs first, so calling BindListen again replaces the old listening socket.
            m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            //ソケットにローカルアドレスをバインドする.
            try {
                m_sock.Bind(localEP);
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                m_sock.Close();
                m_sock = null;
                return -2;
            }

            //ソケットをListen状態へ遷移させる.
            try{
                // Up to 10 completed connections can wait for an accept while the callback is
                // busy.
                m_sock.Listen(m_backlog_count);
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                m_sock.Close();
                m_sock = null;
                return -3;
            }
            
            //正常終了.
            return 0;
        }

        /* 非同期受信を開始する.
         * 成功した場合true,失敗した場合falseで戻る.
         * 受信データが存在した場合,イベントでその通知がされることに注意.
         */
        public bool StartAsyncAccept()
        {
            m_errSource = "";
            m_errMessage = "";

            //非同期受信の開始.
            try {
                // Must follow a successful BindListen; with no socket the call throws and returns
                // false. Call it once, because each callback posts the next accept itself.
                m_sock.BeginAccept(new AsyncCallback(acceptCallback), m_sock);
                return true;
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                return false;
            }
        }

        /* 確保したソケットをクローズする.
         * デストラクタは無いので、呼び出し側でプログラム終了処理の前に必ずクローズを
         * 呼び出してください.
         */
        public void Close()
        {
            if (m_sock == null) {
                return;
            }
            // A pending accept then completes with ObjectDisposedException, which ends the accept
            // loop.
            m_sock.Close();
            m_sock = null;
        }

        //非同期TCP接続受付処理.
        private void acceptCallback(IAsyncResult ar)
        {
            //SocketのAcceptはスレッドセーフにすること.
            //外部スレッドからm_sockを直接参照すると、この関数内で例外が発生することがあった.

            //Socketの参照を一度内部変数に置いて、メンバメソッドの呼び出しをする.
            Socket socServer = (Socket)ar.AsyncState;
            Socket socAccept;
            try {
                socAccept = socServer.EndAccept(ar);
            }
            catch (ObjectDisposedException e) {
                // The listening socket was disposed by Close, so no new accept is posted; this is
                // how the loop stops.
                m_errSource = e.Source;
                m_errMessage = e.Message;
                return;
            }
            catch (SocketException e) {
                // A connection that failed before it was accepted is skipped; accepting goes on.
                m_errSource = e.Source;
                m_errMessage = e.Message;
                socServer.BeginAccept(new AsyncCallback(acceptCallback), socServer);
                return;
            }
            // With no handler attached, the accepted socket is closed. The loop still re-arms
            // for the next connection.
            if (SockServerAccept != null) {
                // The new SockClient wraps the accepted socket with this server's buffer size.
                SockClient socli = new SockClient(socAccept, m_statebuff_size);
                SockServerAccept(this, socli);
            }
            else {
                socAccept.Close();
            }
            // The next accept is posted only after the handler returns, so a slow handler delays
            // further accepts.
            socServer.BeginAccept(new AsyncCallback(acceptCallback), socServer);
        }

    }//class SockServer
}
