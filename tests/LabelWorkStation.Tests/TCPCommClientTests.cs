/*
 * Checks the gantry TCP client against a gantry that echoes back what it receives. The first test
 * connects, starts receiving, sends a line and expects the same bytes back through TcpCallBack.
 * The second test expects a send before any connect to set IsSendError.
 */
using LabelWorkStation.TaskManager;
using System;
using System.Configuration;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace LabelWorkStation.Tests
{
    public class TCPCommClientTests
    {
        [Fact]
        public void GantryEchoComesBackThroughTcpCallBack()
        {
            var client = new TCPCommClient();
            var received = new ManualResetEvent(false);
            client.TcpCallBack += () => received.Set();
            client.Init();
            client.SetSendIpAndPort(ConfigurationManager.AppSettings["GantryIP"], Convert.ToInt32(ConfigurationManager.AppSettings["GantryPort"]));
            client.ConnectSocket();
            // 连接是异步的：等到连上再收发，如工作站连上龙门后才下发指令
            var socket = (Socket)typeof(TCPCommClient).GetField("_socket", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
            // The test waits up to 5 seconds for the socket to connect.
            Assert.True(SpinWait.SpinUntil(() => socket.Connected, 5000));
            // Receiving must be started before sending so that the echo raises TcpCallBack.
            client.ReceiveData();
            client.Send("MOVE X10 Y20");
            Assert.True(received.WaitOne(5000));
            Assert.Equal("MOVE X10 Y20", Encoding.UTF8.GetString(client.MsgByteArr));
            client.Close();
        }

        [Fact]
        public void SendBeforeConnectIsReportedAsSendError()
        {
            var client = new TCPCommClient();
            client.Init();
            client.SetSendIpAndPort(ConfigurationManager.AppSettings["GantryIP"], Convert.ToInt32(ConfigurationManager.AppSettings["GantryPort"]));
            // ConnectSocket is never called here, so the send has no connection to use.
            client.Send("MOVE X10 Y20");
            Assert.True(client.IsSendError);
        }
    }
}
