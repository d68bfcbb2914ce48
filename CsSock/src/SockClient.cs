/*
 * Wraps one IPv4 TCP socket, either for a client connection or for a connection handed over by
 * SockServer through the internal constructor. A caller opens it in one of two ways. Connect works
 * synchronously and returns 0 or a negative code. StartAsyncConnect reports its outcome later
 * through SockClientConnect. Once connected, Send writes a whole buffer synchronously, and
 * StartAsyncReceive starts a self-renewing chain of receive callbacks that deliver each chunk
 * through SockClientReceive. Public operations clear ErrSource and ErrMessage first and fill them
 * on failure, and the callbacks write the same two fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace CsSock
{
    public class SockClient
    {
        /* TCPを非同期受信デリゲートイベント.
         * このデリゲートタイプのイベントはこのクラスが発生させる物として登録が必要.
         * [引数] object sender : 送信元のインスタンス(この場合はSockClient)
         * [引数] byte[] recvbuff : 受信データバッファへの参照.必ず受信データのみを格納したバッファの長さにして戻します.
         * [引数] int recvleng    : 受信データの長さ.異常検出時のデータについては負の値.
         *                        : 受信データ長0...正常終了
         *                        : -1 : 受信処理(BeginReceive)内部エラー検出時に送信
         *                        : -2 : 次の受信要求(BeginReceive)の設定時にエラー発生
         */
        public delegate void SockClientReceiveEventHandler(object sender, byte[] recvbuff, int recvleng);

        /* TCPを非同期コネクトデリゲートイベント.
         * このデリゲートタイプのイベントはこのクラスが発生させる物として登録が必要.
         * [引数] object sender : 送信元のインスタンス(この場合はSockClient)
         * [引数] bool connectresult : 接続処理(BeginConnect)による結果. True 接続,False 未接続
         */
        public delegate void SockClientConnectEventHandler(object sender, bool connectresult);

        /// <summary>
        /// Raised from receiveCallback on the thread that completes the receive. It fires once per
        /// received chunk with a fresh array sized to the data, once with null and 0 when the peer
        /// finishes sending, and with null and -1 or -2 on errors.
        /// </summary>
        public event SockClientReceiveEventHandler SockClientReceive;
        /// <summary>
        /// Raised by connectCallback when a handler is attached: true after EndConnect succeeds,
        /// false for any exception it throws.
        /// </summary>
        public event SockClientConnectEventHandler SockClientConnect;

        //----/
        private Socket m_sock;                      //通信用ソケットのインスタンス
        /// <summary>
        /// Size of the buffer each StartAsyncReceive allocates, and so the most bytes one
        /// SockClientReceive call can carry. With the default 2048, a 5000-byte message arrives as
        /// at least three events.
        /// </summary>
        private int m_statebuff_size;               //非同期受信時のバッファサイズ（バイト）
        /// <summary>
        /// Together with m_errMessage, this holds either the exception's Source and Message or a
        /// fixed text naming this class. Both are reset to empty at the start of each call.
        /// </summary>
        private string m_errSource;                 //エラー情報.ソース
        private string m_errMessage;                //エラー情報.メッセージ

        // ------/
        //コネクション状態プロパティ
        public bool Connected
        {
            get
            {
                // Reports false instead of throwing when no socket exists: before any connect,
                // after Close, or after a failed Connect.
                if (m_sock == null) {
                    return false;
                }
                return m_sock.Connected;
            }
        }
        //ローカル側のIPEndPointプロパティ
        public IPEndPoint LocalEndPoint
        {
            get
            {
                // Returns null while no socket exists.
                if (m_sock != null) {
                    return (IPEndPoint)m_sock.LocalEndPoint;
                }
                return null;
            }
        }
        //リモート側のIPEndPointプロパティ
        public IPEndPoint RemoteEndPoint
        {
            get
            {
                if (m_sock != null) {
                    return (IPEndPoint)m_sock.RemoteEndPoint;
                }
                return null;
            }
        }
        public int SockHandleValue
        {
            get
            {
                // -1 marks that no socket exists; otherwise the native handle is converted to an
                // int.
                if (m_sock == null) {
                    return -1;
                }
                return m_sock.Handle.ToInt32();
            }
        }
        public string ErrSource
        {
            get { return m_errSource; }
        }
        public string ErrMessage
        {
            get { return m_errMessage; }
        }

        // ------/
        public SockClient()
        {
            m_sock = null;
            m_errSource = "";
            m_errMessage = "";
            // No socket exists until Connect or StartAsyncConnect creates one; 2048 bytes is the
            // default receive buffer size.
            m_statebuff_size = 2048;
        }

        public SockClient(int buffsize)
        {
            m_sock = null;
            m_errSource = "";
            m_errMessage = "";
            // The size is not checked here. A negative size only surfaces when StartAsyncReceive
            // allocates the buffer, which makes that call return false.
            m_statebuff_size = buffsize;
        }

        //SockServerクラスから呼ばれるコンストラクタ.
        internal SockClient(Socket sock, int buffsize)
        {
            // Adopts a socket already accepted and connected by SockServer. Receiving does not
            // start until the new owner calls StartAsyncReceive, and Close shuts this socket down
            // like any other.
            m_sock = sock;
            m_errSource = "";
            m_errMessage = "";
            m_statebuff_size = buffsize;
        }

        /* 呼び出し前にIPアドレス、ポートをセットする.セットするIPアドレスはリモート側のIPを指定.
         * プロトコルはInternetwork, ストリーミング, TCPで固定. 
         * 正常終了時は0.異常終了の場合は0以下.
         */
        public int Connect(IPEndPoint remoteEP)
        {
            //メンバの初期化.
            m_errSource = "";
            m_errMessage = "";

            //接続先アドレスの有効性チェック.
            if (remoteEP == null) {
                m_errSource = "SockClient.Connect";
                m_errMessage = "接続先のIPEndPontパラメータ指定が無効です.";
                // The null check runs before Close, so this -1 leaves an existing connection
                // untouched.
                return -1;
            }

            //Socketインスタンスの生成と接続先IPアドレス、ポートの設定.
            Close();
            // Close drops any earlier connection first, so the instance holds at most one socket.
            // The new socket is always IPv4 TCP, so an IPv6 remoteEP makes Connect throw and the
            // call return -2.
            m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            //ソケットに有効なリモートアドレスを設定する.
            try {
                // Blocks until the connection is made or fails.
                m_sock.Connect(remoteEP);
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                // On failure the socket is closed and the field reset, so Connected reads false,
                // SockHandleValue reads -1, and the instance is ready for another attempt.
                m_sock.Close();
                m_sock = null;
                return -2;
            }

            //正常終了.
            return 0;
        }

        /* 呼び出し前にIPアドレス、ポートをセットする.
         * プロトコルはInternetwork, ストリーミング, TCPで固定. 
         * 正常終了時は0.異常終了の場合は0以下.
         */
        public int Connect(IPEndPoint remoteEP, IPEndPoint localEP)
        {
            //メンバの初期化.
            m_errSource = "";
            m_errMessage = "";

            //接続先アドレスの有効性チェック.
            if (remoteEP == null) {
                m_errSource = "SockClient.Connect";
                m_errMessage = "接続先のIPEndPontパラメータ指定が無効です.";
                return -1;
            }

            //Socketインスタンスの生成と接続先IPアドレス、ポートの設定.
            Close();
            m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            //バインドアドレスが指定されているなら、ソケットにローカルアドレスをバインドする.
            try {
                if (localEP != null) {
                    // Binding before Connect fixes the local address and port; without it the
                    // system picks them during Connect. A bind failure returns -3, distinct from
                    // the -2 of a connect failure.
                    m_sock.Bind(localEP);
                }
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                m_sock.Close();
                m_sock = null;
                return -3;
            }

            //ソケットに有効なリモートアドレスを設定する.
            try {
                m_sock.Connect(remoteEP);
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                m_sock.Close();
                m_sock = null;
                return -2;
            }

            //正常終了.
            return 0;
        }

        /* 確保したソケットをクローズして、コネクションもクローズする.
         * デストラクタは無いので、呼び出し側でプログラム終了処理の前に必ずクローズを
         * 呼び出してください.
         */
        public void Close()
        {
            if (m_sock == null) {
                return;
            }
            // Shutdown is issued only on a connected socket, because Socket.Shutdown throws on one
            // that is not connected; on a live connection it ends both directions before the
            // close.
            if (m_sock.Connected) {
                m_sock.Shutdown(SocketShutdown.Both);
            }
            m_sock.Close();
            // Nulling the field makes repeated Close calls harmless and lets the property getters
            // report the closed state. A pending receive callback that then finds the socket
            // disconnected or disposed stops without raising an event.
            m_sock = null;
        }

        /* 送信処理.
         * 指定したバッファ長分、送信を完了するまで戻らない.
         */
        public int Send(byte[] buffer, int leng)
        {
            //メンバの初期化.
            m_errSource = "";
            m_errMessage = "";

            //無効パラメータチェック.
            if (buffer == null || leng <= 0) {
                m_errSource = "SockClient.Send";
                m_errMessage = "Sendメソッドへ渡すパラメータが不正です.";
                return -1;
            }

            //メンバの無効チェック.
            if (m_sock == null) {
                m_errSource = "SockClient.Send";
                m_errMessage = "内部管理のソケットが無効です.";
                return -2;
            }
            if (m_sock.Connected == false) {
                m_errSource = "SockClient.Send";
                m_errMessage = "TCPコネクションが未接続です.";
                return -2;
            }

            //送信処理
            int nRet;
            int nSends = 0;
            // Socket.Send may accept fewer bytes than asked, so the loop sends the rest from the
            // offset reached. With leng 5000 and a first call that takes 3000, the second call
            // passes offset 3000 and size 2000.
            while (nSends < leng) {
                try {
                    nRet = m_sock.Send(buffer, nSends, leng - nSends, SocketFlags.None);
                }
                catch (Exception e) {
                    m_errSource = e.Source;
                    m_errMessage = e.Message;
                    return -3;
                }
                nSends += nRet;
            }
            return 0;
        }

        /* 送信バッファにデータがたまっても送信する.NaggleAlgorithmのオン/オフ.
         * 当メソッドは非同期メソッドではないので、接続処理後に呼び出してください.
         */
        public int SetSockOptNoDelay(bool bflag)
        {
            //メンバの初期化.
            m_errSource = "";
            m_errMessage = "";

            //無効データチェック.
            if (m_sock == null) {
                m_errSource = "SockClient.SetSockOptNoDelay";
                m_errMessage = "内部管理のソケットが無効です.";
                return -2;
            }
            try {
                if (bflag) {
                    // NoDelay 1 turns Nagle's algorithm off, so small writes go out at once
                    // instead of being held back to merge with later data; 0 restores that
                    // coalescing.
                    m_sock.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, 1);
                }
                else {
                    m_sock.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, 0);
                }
                return 0;
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                return -3;
            }
        }

        /* 送信時タイムアウト設定.単位はミリ秒.
         * 送信の時間が指定より過ぎると 例外が発生する.
         * 当メソッドは非同期メソッドではないので、接続処理後に呼び出してください.
         */
        public int SetSockOptSendTimeout(int msec)
        {
            //メンバの初期化.
            m_errSource = "";
            m_errMessage = "";

            //無効データチェック.
            if (m_sock == null) {
                m_errSource = "SockClient.SetSockOptSendTimeout";
                m_errMessage = "内部管理のソケットが無効です.";
                return -2;
            }
            try {
                // The timeout governs the synchronous Socket.Send calls inside Send; when it
                // expires the exception is reported there as -3.
                m_sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, msec);
                return 0;
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                return -3;
            }
        }

        /* キープアライブ設定. 
         * 当メソッドは非同期メソッドではないので、接続処理後に呼び出してください.
         * 設定するパラメータの単位はミリ秒. onoff : 0...off, : 非0...on
         * keepalivetime : 最初のキープアライブパケットを送るまでの時間.
         * keepaliveinterval : キープアライブパケットを送る間隔.
         */
        public int SetSockOptKeepAlive(int onoff, int keepalivetime, int keepaliveinterval)
        {
            //メンバの初期化.
            m_errSource = "";
            m_errMessage = "";

            //無効データチェック.
            if (m_sock == null) {
                m_errSource = "SockClient.SetSockOptKeepAlive";
                m_errMessage = "内部管理のソケットが無効です.";
                return -2;
            }

            //設定
            try {
                // Builds the keep-alive structure that IOControlCode.KeepAliveValues takes: three
                // 32-bit integers in host byte order at offsets 0, 4 and 8. For onoff 1,
                // keepalivetime 5000 and keepaliveinterval 1000, bytes 0-3 hold 1, bytes 4-7 hold
                // 5000, and bytes 8-11 hold 1000.
                byte[] tcp_keepalive = new byte[12];
                BitConverter.GetBytes(onoff).CopyTo(tcp_keepalive, 0);
                BitConverter.GetBytes(keepalivetime).CopyTo(tcp_keepalive, 4);
                BitConverter.GetBytes(keepaliveinterval).CopyTo(tcp_keepalive, 8);
                // The output buffer is null because this call reads nothing back.
                m_sock.IOControl(IOControlCode.KeepAliveValues, tcp_keepalive, null);
                return 0;
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                return -3;
            }
        }

        /* 非同期受信を開始する.
         * Connectメソッド等による接続後に、当メソッドを呼び出してください.
         * 成功した場合true,失敗した場合falseで戻る.
         * 受信データが存在した場合,イベントでその通知がされることに注意.
         */
        public bool StartAsyncReceive()
        {
            //メンバの初期化.
            m_errSource = "";
            m_errMessage = "";

            //非同期受信の開始.
            try {
                // One StateObject carries the socket and buffer through the whole receive chain,
                // and receiveCallback reuses it for every later BeginReceive.
                StateObject state = new StateObject(m_statebuff_size);
                state.sock = m_sock;
                // With no socket or an unconnected one this throws, so the method returns false.
                // Call it once per connection, because each callback posts the next receive
                // itself.
                m_sock.BeginReceive(state.buffer, 0, state.BufferSize, SocketFlags.None, 
                                    new AsyncCallback(receiveCallback), state);
                return true;
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                return false;
            }
        }

        //非同期受信コールバック
        private void receiveCallback(IAsyncResult ar)
        {
            // Runs on a worker thread for each completed receive. It delivers the data or reports
            // close or an error, then posts the next receive so the chain continues.
            m_errSource = "";
            m_errMessage = "";

            //受信処理.
            StateObject state = (StateObject)ar.AsyncState;
            // Uses the socket kept in the state object rather than m_sock, which Close may already
            // have set to null.
            Socket soc = state.sock;
            // A socket that is no longer connected, for example after Close, ends the chain
            // silently, with no event and no new BeginReceive.
            if (soc.Connected == false) {
                return;     //TCPコネクションが切れている場合は何もしないで関数抜ける.
            }
            try {
                int nRet = soc.EndReceive(ar);
                if (nRet > 0) {
                    // Only the nRet bytes just read are copied into a new array, because the next
                    // receive overwrites state.buffer. With a 2048-byte buffer and 300 bytes read,
                    // the handler gets a 300-element array and 300.
                    byte[] recvbuff = new byte[nRet];
                    Array.Copy(state.buffer, 0, recvbuff, 0, nRet);
                    if (SockClientReceive != null) {
                        SockClientReceive(this, recvbuff, nRet);
                    }
                }
                else {
                    // EndReceive returning 0 means the peer has finished sending; the handler gets
                    // null and 0, and no further receive is posted.
                    if (SockClientReceive != null) {
                        SockClientReceive(this, null, 0);
                    }
                    return;   //TCPコネクション切断と判断して、関数から抜ける.
                }
            }
            catch (ObjectDisposedException e) {
                // A disposed socket means Close ran while the receive was pending; the chain stops
                // without an event.
                m_errSource = e.Source;
                m_errMessage = e.Message;
                return;
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                if (SockClientReceive != null) {
                    // Any other error is reported as -1, and control still falls through to post
                    // the next receive.
                    SockClientReceive(this, null, -1);
                }
            }

            //次の受信データ要求を開始する.
            try {
                soc.BeginReceive(state.buffer, 0, state.BufferSize, SocketFlags.None, 
                                    new AsyncCallback(receiveCallback), state);
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                if (SockClientReceive != null) {
                    // When posting the next receive fails, the chain ends, so -2 is the last event
                    // this chain raises.
                    SockClientReceive(this, null, -2);
                }
            }
        }

        /* 非同期接続を開始する.
         * 成功した場合true,失敗した場合falseで戻る.
         * 接続結果はイベントで通知されることに注意.
         */
        public bool StartAsyncConnect(IPEndPoint remoteEP)
        {
            //メンバの初期化.
            m_errSource = "";
            m_errMessage = "";

            //接続先アドレスの有効性チェック.
            if (remoteEP == null) {
                m_errSource = "SockClient.StartAsyncConnect";
                m_errMessage = "接続先のIPEndPontパラメータ指定が無効です.";
                return false;
            }

            //ソケットの初期化.
            m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            //非同期接続の開始.
            try {
                // The socket itself is the async state, so connectCallback finishes the connect on
                // exactly this socket even if m_sock is replaced meanwhile.
                m_sock.BeginConnect(remoteEP, new AsyncCallback(connectCallback), m_sock);
                return true;
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                return false;
            }
        }

        /* 非同期接続を開始する.
         * 成功した場合true,失敗した場合falseで戻る.
         * 接続結果はイベントで通知されることに注意.
         */
        public bool StartAsyncConnect(IPEndPoint remoteEP, IPEndPoint localEP)
        {
            //メンバの初期化.
            m_errSource = "";
            m_errMessage = "";

            //接続先アドレスの有効性チェック.
            if (remoteEP == null) {
                m_errSource = "SockClient.StartAsyncConnect";
                m_errMessage = "接続先のIPEndPontパラメータ指定が無効です.";
                return false;
            }

            //ソケットの初期化.
            m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            //バインドアドレスが指定されているなら、ソケットにローカルアドレスをバインドする.
            try {
                if (localEP != null){
                    m_sock.Bind(localEP);
                }
            }
            catch (Exception e) {
                // A bind failure closes and drops the new socket before the method returns false.
                m_errSource = e.Source;
                m_errMessage = e.Message;
                m_sock.Close();
                m_sock = null;
                return false;
            }

            //非同期接続の開始.
            try {
                m_sock.BeginConnect(remoteEP, new AsyncCallback(connectCallback), m_sock);
                return true;
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                return false;
            }
        }

        //非同期接続の結果コールバック関数.
        private void connectCallback(IAsyncResult ar)
        {
            // Runs on a worker thread. After a true result, the caller still has to call
            // StartAsyncReceive to get any data.
            m_errSource = "";
            m_errMessage = "";

            try {
                //接続処理終了の確認のためのメソッドの呼び出し
                Socket socClient = (Socket)ar.AsyncState;
                // EndConnect throws if the attempt failed, for example when the connection is
                // refused. Both catch blocks below then report false the same way.
                socClient.EndConnect(ar);
                if (SockClientConnect != null) {
                    SockClientConnect(this, true);      //正常に接続できたとして呼び出し元に通知.
                }
            }
            catch (SocketException e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                if (SockClientConnect != null) {
                    SockClientConnect(this, false);     //未接続
                }
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                if (SockClientConnect != null) {
                    SockClientConnect(this, false);     //未接続
                }
            }
        }

    }//class SockClient
}
