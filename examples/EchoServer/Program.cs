/*
 * Serves TLS echo on a loopback port: SSLServer's static credentials are loaded once from the PFX,
 * then each accepted socket gets its own thread and SSLServer. Bytes read from the socket go to
 * ReadSSL. Decrypted data comes back through DoPlainData and returns to the client through
 * SendSSL. The encrypted output of both the handshake and SendSSL leaves through DoWrite on that
 * same socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ELVENO.eBeam.eBeamServer2.eBeamSSL.Common.Misc;
using ELVENO.eBeam.eBeamServer2.eBeamSSL.SSLServer;

/// <summary>
/// Listens on 127.0.0.1:PORT and sends every line a TLS client sends back to it, one SSLServer a
/// connection, wired to its socket.
/// </summary>
static class EchoServer
{
    static void Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: mono EchoServer.exe PORT PFX PASSWORD [clientauth]");
            Environment.Exit(2);
        }
        // Client authentication is requested only when the fourth argument is exactly
        // "clientauth"; any other extra argument is ignored.
        bool clientAuth = args.Length > 3 && args[3] == "clientauth";
        SSLServer.LogMessageDeleg = (msg, level) => Console.WriteLine((level == 0 ? "log: " : "error: ") + msg);
        // SSInit is static and runs before the first accept, so every connection's SSLServer
        // shares these credentials.
        SSLServer.SSInit(args[1], args[2], SecurityProviderProtocol.PROT_NONE);
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("listening on " + listener.LocalEndpoint);
        while (true)
        {
            Socket socket = listener.AcceptSocket();
            // Each loop pass declares a new socket variable, so every thread's lambda captures its
            // own connection.
            new Thread(() => Serve(socket, clientAuth)).Start();
        }
    }

    static void Serve(Socket socket, bool clientAuth)
    {
        string peer = socket.RemoteEndPoint + ": ";
        using (var server = new SSLServer())
        {
            server.AskClientForAuth = clientAuth;
            // DoWrite reports success only when Send took every byte.
            server.DoWrite = (bytes, handshaking) => socket.Send(bytes) == bytes.Length;
            // The echo runs inside ReadSSL's callback, so SendSSL is called on the same thread
            // that is decrypting.
            server.DoPlainData = data => server.SendSSL(data);
            server.DoHandShakeSuccess = () => Console.WriteLine(peer + "handshake done");
            server.DoClientCertVerify = info =>
                Console.WriteLine(peer + "client certificate " + info.PolStatus + ", " + info.CertData.Length + " bytes");
            var buffer = new byte[16384];
            try
            {
                for (int n; (n = socket.Receive(buffer)) > 0;)
                {
                    // The receive buffer is reused on the next pass, so ReadSSL gets a copy sized
                    // to the bytes actually read.
                    var chunk = new byte[n];
                    Array.Copy(buffer, chunk, n);
                    server.ReadSSL(chunk);
                }
                Console.WriteLine(peer + "connection closed");
            }
            catch (Exception e)
            {
                // Any exception from Receive or ReadSSL ends only this connection. The using block
                // still disposes the server before the socket is closed.
                Console.WriteLine(peer + "session ended: " + e.GetType().Name);
            }
        }
        socket.Close();
    }
}
