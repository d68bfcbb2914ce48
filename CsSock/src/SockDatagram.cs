/*
 * Wraps one IPv4 UDP socket that is created in the constructor and kept until Close. A receiver
 * binds it with Bind or BindForce, may join a multicast group on the bound address, and then calls
 * StartAsyncReceive. After that, each non-empty datagram arrives through SockDatagramReceive along
 * with its sender. A sender sets the multicast TTL and interface if needed and calls Send with an
 * explicit destination for each datagram. Operations clear ErrSource and ErrMessage and then set
 * them on failure; the receive callback writes them too.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace CsSock
{
    public class SockDatagram
    {
        /* 非同期受信デリゲートイベント.
         * このデリゲートタイプのイベントはこのクラスが発生させる物として登録が必要.
         * [引数] byte[] recvbuff : 受信データバッファへの参照.必ず受信データのみを格納したバッファの長さにして戻します.
         * [引数] int recvleng    : 受信データの長さ.異常検出時のデータについては負の値.
         *                        : -1 : 受信処理(BeginReceiveFrom)内部エラー検出時に送信
         *                        : -2 : 次の受信要求(BeginReceiveFrom)の設定時にエラー発生
         * [引数] IPEndPoint remoteEP : 送信元(送信側)のIPアドレスとポート情報.
         */
        public delegate void SockDatagramReceiveEventHandler(byte[] recvbuff, int recvleng, IPEndPoint remoteEP);
        
        /// <summary>
        /// Raised for each non-empty datagram with a copy sized to it and the sender's endpoint. On
        /// errors it is raised with null, -1 or -2 and a null endpoint. There is no sender argument
        /// and no close notification.
        /// </summary>
        public event SockDatagramReceiveEventHandler SockDatagramReceive;

        //----/
        private Socket m_sock;                 //通信用ソケット.
        /// <summary>
        /// Caps the size of the datagram one receive can hold; the default is 2048.
        /// </summary>
        private int m_statebuff_size;          //非同期受信時のバッファサイズ（バイト）
        /// <summary>
        /// The membership given to AddMembership is kept so Unjoin drops the same group on the same
        /// interface. m_join records whether that membership is current.
        /// </summary>
        private MulticastOption m_mcastOpt;    //マルチキャスト参加設定
        private bool m_join;                   //マルチキャストグループへの参加フラグ
        private string m_errSource;            //エラー情報.ソース
        private string m_errMessage;           //エラー情報.メッセージ

        // ------/
        public int SockHandleValue
        {
            get
            {
                if (m_sock == null) {
                    // Returns 0 when closed, where SockClient uses -1.
                    return 0;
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
        public SockDatagram()
        {
            m_errSource = "";
            m_errMessage = "";
            // The socket exists from construction, so option setters and Bind work at once. After
            // Close they return false, because m_sock is null.
            m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            m_statebuff_size = 2048;
            m_join = false;
        }

        public SockDatagram(int buffsize)
        {
            m_errSource = "";
            m_errMessage = "";
            m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            m_statebuff_size = buffsize;
            m_join = false;
        }

        /* 確保したソケットをクローズする.
         */
        public void Close()
        {
            if (m_sock == null) {
                return;
            }
            // Resetting m_join means a later Unjoin on the closed instance does nothing and
            // returns true.
            m_join = false;
            m_sock.Close();
            m_sock = null;
        }

        /* マルチキャストパケットのTTL(有効回数)を設定する.
         * 送信側で使用.
         */
        public bool SetMulticastTTL(int ttl)
        {
            //メンバの初期化.
			m_errSource = "";
            m_errMessage = "";

            try {
                // Sets how many router hops outgoing multicast datagrams may cross; 1 keeps them
                // on the local segment.
                m_sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, ttl);
                return true;
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                return false;
            }
        }

        /* マルチキャストパケットを送信するインターフェースを指定する.
         * 送信側で使用.
         */
        public bool SetMulticastInterface(int index)
        {
            //メンバの初期化.
            m_errSource = "";
            m_errMessage = "";

            // A negative index returns false with both error fields left empty.
            if (index < 0) {
                return false;
            }

            try {
                // The interface index is passed in network byte order; on a little-endian host,
                // index 3 becomes 0x03000000.
                int nindex = IPAddress.HostToNetworkOrder(index);
                m_sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, nindex);
                return true;
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                return false;
            }

        }

        /* ローカル固有IPへBindする.
         */
        public bool Bind(IPEndPoint localEP)
        {
            //メンバの初期化.
            m_errSource = "";
            m_errMessage = "";

            try {
                m_sock.Bind(localEP);
                return true;
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                return false;
            }
        }

        /* ローカル固有IPへの強制Bindする.
         */
        public bool BindForce(IPEndPoint localEP)
        {
            //メンバの初期化.
            m_errSource = "";
            m_errMessage = "";

            try {
                // ReuseAddress must be set before Bind. It lets this socket bind to an address and
                // port that another socket already uses, for example several receivers on one
                // multicast port.
                m_sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                m_sock.Bind(localEP);
                return true;
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                return false;
            }
        }

        /* マルチキャストグループに参加して、ローカル固有IPへBindする.
         */
        public bool Join(IPAddress mcastIP)
        {
            //メンバの初期化.
            m_errSource = "";
            m_errMessage = "";

            try {
				// The interface for the membership is the address this socket is bound to, so Bind
				// or BindForce must run first. An unbound socket has a null LocalEndPoint, and the
				// call returns false. A socket bound to IPAddress.Any lets the system choose the
				// interface.
				IPAddress ipbind = ((IPEndPoint)m_sock.LocalEndPoint).Address;
                m_mcastOpt = new MulticastOption(mcastIP, ipbind);
                m_sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, m_mcastOpt);
                m_join = true;
                return true;
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                return false;
            }
        }

        /* マルチキャストグループから離脱する.
         */
        public bool Unjoin()
        {
            //メンバの初期化.
            m_errSource = "";
            m_errMessage = "";

            try {
                // Without a prior successful Join there is nothing to drop, and the call still
                // returns true.
                if (m_join) {
                    m_sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, m_mcastOpt);
                }
                m_join = false;
                return true;
			}
			catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
				return false;
			}
        }

        /* 非同期受信を開始する.
         * Bindメソッド等による 受信IPの接続設定をしてください.
         * 成功した場合true,失敗した場合falseで戻る.
         * 受信データが存在した場合,イベントでその通知がされることに注意.
         */
        public bool StartAsyncReceive()
        {
            //メンバの初期化.
            m_errSource = "";
            m_errMessage = "";
            try {
                // BeginReceiveFrom needs an endpoint of the socket's family to start with. The
                // real sender is read in receiveCallback through EndReceiveFrom, not from this
                // variable.
                EndPoint ep = new IPEndPoint(IPAddress.Any, 0);

                StateObject so = new StateObject(m_statebuff_size);
                so.sock = m_sock;

                // The same StateObject is reused by every later receive in the chain.
                m_sock.BeginReceiveFrom(so.buffer, 0, so.BufferSize, SocketFlags.None,
                                        ref ep, new AsyncCallback(receiveCallback), so);
                return true;
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                return false;
            }

        }

        /* 送信処理.
         * Send, SendToは使わないこと.
         */
        public int Send(byte[] sendbuff, int sendlen, IPEndPoint remoteEP)
        {
            //メンバの初期化.
            m_errSource = "";
            m_errMessage = "";

            if (sendbuff == null || sendlen <= 0 || remoteEP == null) {
                m_errSource = "SockDatagram";
                m_errMessage = "Sendメソッドへ渡すパラメータが不正です.";
                return -1;
            }

            try {
                // Returns SendTo's byte count, so success is a positive number while -1 and -2
                // mark errors. A sendlen beyond the buffer's length throws and gives -2.
                return m_sock.SendTo(sendbuff, sendlen, SocketFlags.None, remoteEP);    //送信した長さで戻る.
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                return -2;
            }
        }


        //非同期受信処理.
        private void receiveCallback(IAsyncResult ar)
        {
            m_errSource = "";
            m_errMessage = "";

            //受信処理.
            StateObject state = (StateObject)ar.AsyncState;
            Socket soc = state.sock;
            // A negative handle value ends the chain with no event and no new receive.
            if (soc.Handle.ToInt32() < 0) {
                return;
            }
            EndPoint ep;
            int nRet;
            byte[] recvbuff;
            try {
                // EndReceiveFrom writes the sender into ep, so each datagram gets a fresh
                // endpoint.
                ep = new IPEndPoint(IPAddress.Any, 0);
                nRet = soc.EndReceiveFrom(ar, ref ep);
                // An empty datagram raises no event, but unlike the TCP client the loop keeps
                // receiving.
                if (nRet > 0) {
                    recvbuff = new byte[nRet];
                    Array.Copy(state.buffer, 0, recvbuff, 0, nRet);
                    if (SockDatagramReceive != null) {
                        SockDatagramReceive(recvbuff, nRet, (IPEndPoint)ep);
                    }
                }
                //受信長0の場合は何もしない.
            }
            catch (ObjectDisposedException e) {
                // Close ran while a receive was pending, so the chain stops silently.
                m_errSource = e.Source;
                m_errMessage = e.Message;
                return;
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                if (SockDatagramReceive != null) {
                    // Other errors raise -1 with no data or sender, then fall through to post the
                    // next receive, so one failed datagram does not stop the chain.
                    SockDatagramReceive(null, -1, null);
                }
            }

            //次の受信データ要求を開始する.
            try {
                ep = new IPEndPoint(IPAddress.Any, 0);
                soc.BeginReceiveFrom(state.buffer, 0, state.BufferSize, SocketFlags.None,
                                    ref ep, new AsyncCallback(receiveCallback), state);
            }
            catch (Exception e) {
                m_errSource = e.Source;
                m_errMessage = e.Message;
                if (SockDatagramReceive != null) {
                    // A failed re-arm ends the chain, so -2 is its last event.
                    SockDatagramReceive(null, -2, null);
                }
            }
        }

    }//class SockDatagram
}
