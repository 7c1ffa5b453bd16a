/*
 * Callback contract through which the TCP helper reports received bytes and status text for its
 * server role and its client role.
 */
using System;
using System.Net.Sockets;
namespace Sytetro.Net.SocketUtility.TcpDual
{
    public interface ITcpDualListener
    {
        void OnServerReceviced(byte[] msg_byte, TcpClient client);
        void OnClientReceviced(byte[] msg_byte);
        void OnServerStateChanged(String message);
        void OnClientStateChanged(String message);
    }
}
