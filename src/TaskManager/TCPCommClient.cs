/*
 * Wraps one IPv4 TCP socket for asynchronous connect, send and receive, logging failures through
 * RuntimeLogger instead of throwing them to the caller. The calls must come in order: Init creates
 * the socket, SetSendIpAndPort sets the endpoint, ConnectSocket starts the connect, and only then
 * do Send and ReceiveData work. Receiving runs as a loop. Each completed read is copied into
 * MsgByteArr, the next read is posted, and TcpCallBack is raised. A zero-byte read closes the
 * connection. Close nulls the socket and endpoint, so Init and SetSendIpAndPort must run again
 * before the object is reused.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LabelWorkStation.CommonModule;
using LabelWorkStation.Utility;

namespace LabelWorkStation.TaskManager
{
    public class TCPCommClient
    {
        private string _receivedResult = "";
        private byte[] _receivedResultBytes = null;
        private bool _dataSending = false;//是否正在发送数据
        private bool _isSendError = false;//发送数据是否出错
        /// <summary>
        /// Shared receive buffer of 1024 bytes, so one read yields at most 1024 bytes and a longer
        /// message arrives over several callbacks; each new read overwrites it, so handlers should
        /// read MsgByteArr instead.
        /// </summary>
        public byte[] MsgBuffer = new byte[1024];

        private float _connTimeout = 2F;//连接超时时间
        /// <summary>
        /// In seconds; Init multiplies by 1000 for the socket's SendTimeout, so 5 becomes 5000 ms.
        /// </summary>
        private float _commTimeOut = 5;//发送及接收超时时间

        private Socket _socket;     //Socket对象（未创建）
        private IPEndPoint _sendIpAndPort;

        /// <summary>
        /// Replaced by a new array on every non-empty read, sized exactly to that read's byte
        /// count.
        /// </summary>
        private byte[] _msgByteArr; // TCP 接收到的字节流

        public byte[] MsgByteArr
        {
            get { return this._msgByteArr; }
        }

        /// <summary>
        /// Raised from the receive callback thread, after the next read has already been posted.
        /// </summary>
        public event TCPCallBackDelegate TcpCallBack;

        private delegate void ConnectSocketDelegate();
        private event ConnectSocketDelegate _connectSocketDelegate;

        /// <summary>
        /// Reflects only the latest Send: it is reset when Send starts and set when BeginSend
        /// throws or EndSend fails later, so reading it straight after Send may not yet show the
        /// asynchronous outcome.
        /// </summary>
        public bool IsSendError
        {
            get { return _isSendError; }
        }

        public string ReceivedResult
        {
            get { return _receivedResult; }
        }

        public byte[] ReceivedResultBytes
        {
            get { return _receivedResultBytes; }
        }


        /// <summary>
        /// 初始化TCP通讯
        /// </summary>
        public void Init()
        {
            //** Initialize a socket
            this._socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            this._socket.SendTimeout = (int)(_commTimeOut * 1000);
            this._connectSocketDelegate += ConnectSocket;
        }

        /// <summary>
        /// SetSendIpAndPort
        /// </summary>
        /// <param name="sendRemoteIp">the ip to send the message to, usually is our Gantry's ip.</param>
        /// <param name="sendRemotePort">the port we send the message to</param>
        public void SetSendIpAndPort(string sendRemoteIp, int sendRemotePort)
        {
            // IPAddress.Parse accepts only literal addresses and throws FormatException on host
            // names; nothing here catches it.
            this._sendIpAndPort = new IPEndPoint(IPAddress.Parse(sendRemoteIp), sendRemotePort);
        }

        /// <summary>
        /// SetSendIpAndPort
        /// </summary>
        /// <param name="sendRemoteIp">the ip to send the message to, usually is our Gantry's ip.</param>
        /// <param name="sendRemotePort">the port we send the message to</param>
        public void SetSendIpAndPort(IPAddress sendRemoteIp, int sendRemotePort)
        {
            this._sendIpAndPort = new IPEndPoint(sendRemoteIp, sendRemotePort);
        }

        /// <summary>
        /// 异步连接Socket
        /// </summary>
        public void ConnectSocket()
        {
            // Needs Init and a SetSendIpAndPort call first, otherwise the socket or endpoint is
            // null and this throws.
            ConnectSocket(this._sendIpAndPort, this._socket);
        }

        /// <summary>
        /// 异步连接Socket
        /// </summary>
        /// <param name="ipep"></param>
        /// <param name="sock"></param>
        /// <returns></returns>
        private string ConnectSocket(IPEndPoint ipep, Socket sock)
        {
            string connect_Msg = "";
            // BeginConnect returns at once; success or failure is known only in ConnectCallback,
            // so callers cannot tell from this call whether the connection was made.
            sock.BeginConnect(ipep.Address, ipep.Port,
                new AsyncCallback(ConnectCallback), this._socket);

            // Nothing assigns connect_Msg, so the returned string is always empty.
            return connect_Msg;
        }

        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                Socket handler = (Socket)ar.AsyncState;
                // EndConnect rethrows any connect failure, such as a refused connection; it is
                // only logged, and the socket stays unconnected.
                handler.EndConnect(ar);
            }
            catch (Exception ex)
            {
                RuntimeLogger.LogException(ex, "TCP连接时出错", "TCPCommClient", "ConnectCallback");
            }
        }

        public void Send(string data)
        {
            // UTF-8 encoding, so "OK" becomes 2 bytes while non-ASCII characters take 2 to 4 bytes
            // each.
            Send(Encoding.UTF8.GetBytes(data));
        }
        /// <summary>
        /// 发送数据到远程
        /// </summary>
        /// <param name="byteData"></param>
        private void Send(byte[] byteData)
        {
            try
            {
                this._isSendError = false;
                // Only queues the data; Send returns before it is written. Only a SocketException
                // is caught here, so a null socket after Close throws to the caller.
                this._socket.BeginSend(byteData, 0, byteData.Length, SocketFlags.None,
                    new AsyncCallback(SendCallback), this._socket);
            }
            catch (SocketException ex)
            {
                this._isSendError = true;
                RuntimeLogger.LogException(ex, "TCP发送时出错", "TCPCommClient", "Send(byte[] byteData)");
            }
        }

        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket handler = (Socket)ar.AsyncState;

                // Failures of the asynchronous send surface here and set the error flag.
                handler.EndSend(ar);
            }
            catch (Exception ex)
            {
                this._isSendError = true;
                RuntimeLogger.LogException(ex, "TCP发送时出错", "TCPCommClient", "SendCallback");
            }
        }

        /// <summary>
        /// 关闭Socket连接
        /// </summary>
        public void Close()
        {
            if (this._socket == null)
            {
                return;
            }
            try
            {
                try
                {
                    // Shutdown is only attempted on a connected socket, since calling it on an
                    // unconnected one throws.
                    if (this._socket.Connected)
                    {
                        this._socket.Shutdown(SocketShutdown.Both);
                    }
                }
                catch (Exception ex)
                {
                    RuntimeLogger.LogException(ex, "TCP连接关闭时出错", "TCPCommClient", "Close");
                }
            }
            finally
            {
                // Runs whether or not Shutdown succeeded, so the handle is released in both cases.
                this._socket.Close();
            }
            this._dataSending = false;
            // After this, the socket and endpoint are gone, so Init and SetSendIpAndPort must run
            // again before reconnecting.
            this._socket = null;
            this._sendIpAndPort = null;
        }

        /// <summary>
        /// 异步接收数据
        /// </summary>
        public void ReceiveData()
        {
            try
            {
                // Starts the receive loop and should be called once per connection; the callback
                // reads the _socket field, so no state is passed. A second call would post another
                // read into the same buffer.
                this._socket.BeginReceive(this.MsgBuffer, 0, MsgBuffer.Length,
                    SocketFlags.None, new AsyncCallback(ReceiveCallback), null);
            }
            catch (Exception ex)
            {
                RuntimeLogger.LogException(ex, "TCP接收消息时出错", "TCPCommClient", "ReceiveData");
            }
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                // EndReceive returns the byte count, and 0 means the peer closed the connection
                // gracefully.
                int receivedBytes = this._socket.EndReceive(ar);
                if (receivedBytes > 0)
                {
                    // The bytes are copied before the next read is posted, because that read
                    // reuses MsgBuffer; for example, a 300-byte read gives MsgByteArr a length of
                    // 300.
                    this._msgByteArr = new byte[receivedBytes];
                    Array.Copy(this.MsgBuffer, 0, _msgByteArr, 0, receivedBytes);
                    //接收下一个消息 
                    this._socket.BeginReceive(this.MsgBuffer, 0, this.MsgBuffer.Length,
                        SocketFlags.None, new AsyncCallback(ReceiveCallback), null);

                    // The next read is already posted, so an exception from a handler is logged
                    // but does not stop receiving.
                    TcpCallBack.Invoke();
                }
                else
                {
                    // Close nulls _socket, which ends the loop because no further read is posted.
                    this.Close();//对端断开时关闭连接
                }
            }
            catch (Exception ex)
            {
                // If the exception happens before the next BeginReceive is posted, receiving stops
                // until ReceiveData is called again.
                RuntimeLogger.LogException(ex, "TCP接收消息时出错", "TCPCommClient", "ReceiveCallback");
            }
        }
    }
    /// <summary>
    /// Carries no data; handlers read MsgByteArr.
    /// </summary>
    public delegate void TCPCallBackDelegate();

}
