/*
 * Carries the socket and receive buffer that an asynchronous receive passes as its state, so the
 * callback can reach both. Either constructor sets BufferSize and the buffer length from the same
 * value, 1024 by default.
 */
using System.Net.Sockets;

namespace CsSock
{
    public class StateObject
    {
        /* 非同期Receiveメソッド内で使用する情報を格納.
         */
        public Socket sock;
        public int BufferSize;
        public byte[] buffer;

        //----/
        public StateObject()
        {
            sock = null;
            BufferSize = 1024;
            buffer = new byte[BufferSize];
        }

        //---/
        public StateObject(int buffsize)
        {
            sock = null;
            BufferSize = buffsize;
            // A negative buffsize throws OverflowException here.
            buffer = new byte[BufferSize];
        }
    }
}
