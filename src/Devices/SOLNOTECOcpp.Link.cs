/*
 * Joins the TCP listener to the WebSocket server for SOLNOTECOcpp. Each accepted charger
 * connection is registered with the server under its remote "address:port" text, with the
 * listener as its transport; its bytes are handed to the server, and its close tells the server
 * that the transport is gone.
 */
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECOcpp
    {
        private void clientConnected(CPLLCWSServer server, SOLNOTECTcpListener listener, string ip)
        {
            onConsole?.Invoke("OCPP:ClientConnected:" + ip);
            server.Open(ip, ip, data => listener.Send(ip, data), () => listener.Drop(ip));
        }

        private void clientReceived(CPLLCWSServer server, SOLNOTECTcpListener listener, string ip, byte[] bytes)
        {
            onConsole?.Invoke("OCPP:ClientReceived:" + ip + ":" + (bytes?.Length ?? 0));
            server.Receive(ip, bytes);
        }

        private void clientDisconnected(CPLLCWSServer server, SOLNOTECTcpListener listener, string ip)
        {
            onConsole?.Invoke("OCPP:ClientDisconnected:" + ip);
            server.Lost(ip);
        }
    }
}
