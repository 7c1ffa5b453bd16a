/*
 * Adapts AsyncTcpClient to an accepted server socket, forwarding received data to the owning
 * TcpServer and reporting connect and disconnect through its preview methods.
 */
using System.Net.Sockets;

namespace Sytetro.Net.SocketUtility
{
    public class TcpServerClient : AsyncTcpClient
    {
        private TcpServer _server;
        private bool _connected;
        
        public TcpServerClient(TcpServer server, TcpClient clientSocket) : base(clientSocket)
        {
            _server = server;
            // The base constructor has already run and, for a connected socket, set _connected
            // through onAsyncClientConnectCompleted before _server was assigned; that is why the
            // server is notified here.
            if (_connected)
            {
                _server.OnPreviewClientConnected(this);
            }
            else
            {
                _server.OnPreviewClientDisconnected(this);
            }
        }

        protected override void onAsyncClientConnectBegin()
        {
        }

        protected override void onAsyncClientConnectCompleted()
        {
            _connected = true;
        }

        protected override void onAsyncClientConnectFailed()
        {
        }

        protected override void onAsyncClientReceived(byte[] data)
        {
            _server.OnClientReceived(this, data);
        }

        protected override void onAsyncClientReceiveFailed()
        {
        }

        protected override void onAsyncClientSent()
        {
        }

        protected override void onAsyncClientSendFailed()
        {
        }

        protected override void onAsyncClientDisconnected()
        {
            // _connected makes the server see at most one disconnect per client, even if
            // Disconnect runs several times.
            if (_connected)
            {
                _connected = false;
                _server.OnPreviewClientDisconnected(this);
            }
        }
    }
}
