// The peer server that 035 PeerClient registers with (UDP, Pref "/app/PeerUtility/PeerServer"). A client sends
// "{id}/REGISTER;{name}" and gets one datagram back ("CENTER/REGISTERED"); "{id}/UNREGISTER" drops it. Push sends a
// datagram to each client whose id is of the community ("PX_{community}_..." as NotificationCaster names them).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CenterServer
{
    static class PeerServer
    {
        static readonly Dictionary<string, EndPoint> Clients = new Dictionary<string, EndPoint>();
        static Socket _socket;

        public static void Start(int port)
        {
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
            new Thread(Receive) { IsBackground = true }.Start();
            Console.WriteLine("Center server stand-in: peer server on 127.0.0.1:" + port);
        }

        static void Receive()
        {
            byte[] buffer = new byte[65536];
            while (true)
            {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                int size = _socket.ReceiveFrom(buffer, ref remote);
                string message = Encoding.UTF8.GetString(buffer, 0, size);
                int cut = message.IndexOf('/');
                string id = cut < 0 ? message : message.Substring(0, cut);
                lock (Clients)
                {
                    if (message.Substring(cut + 1).StartsWith("REGISTER"))
                    {
                        Clients[id] = remote;
                        _socket.SendTo(Encoding.UTF8.GetBytes("CENTER/REGISTERED"), remote);
                    }
                    else if (message.Substring(cut + 1) == "UNREGISTER")
                    {
                        Clients.Remove(id);
                    }
                }
                Console.WriteLine("peer " + remote + " " + message);
            }
        }

        public static void Push(string community, string message)
        {
            byte[] data = Encoding.UTF8.GetBytes("CENTER/" + message);
            lock (Clients)
            {
                foreach (KeyValuePair<string, EndPoint> client in Clients)
                {
                    if (client.Key.StartsWith("PX_" + community + "_"))
                    {
                        _socket.SendTo(data, client.Value);
                    }
                }
            }
        }
    }
}
