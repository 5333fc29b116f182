/*
 * Tests SSLServer over loopback sockets against throwaway certificates made by the openssl command
 * line in a fresh temp directory. Each test opens one or more Sessions. A Session loads the static
 * credentials, connects a client, and runs a pump thread that feeds received bytes to ReadSSL.
 * DoWrite sends the server's output on the socket, and events signal handshake completion and the
 * end of the pump. The tests cover SSInit failures, echoing across split records, closing, SendSSL
 * refusals, malformed records and the certificate info passed to DoClientCertVerify.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using ELVENO.eBeam.eBeamServer2.eBeamSSL.Common.Exceptions;
using ELVENO.eBeam.eBeamServer2.eBeamSSL.Common.Misc;
using ELVENO.eBeam.eBeamServer2.eBeamSSL.SSLServer;
using Xunit;

// One class, so that the tests, which share SSLServer's static credentials, run one at a time.
public class SSLServerTests
{
    /// <summary>
    /// Static initializers run in textual order, so Dir is set before Pfx combines it.
    /// </summary>
    static readonly string Dir = MakeCertificates();
    static readonly string Pfx = Path.Combine(Dir, "server.pfx");

    static string MakeCertificates()
    {
        // A new GUID-named folder keeps separate runs from sharing certificate files.
        string dir = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The commands build a self-signed server PFX, a CA and a client certificate signed by it,
        // and a self-signed client certificate, all with password "secret". A nonzero exit throws
        // inside the static initializer, which fails every test in the class.
        foreach (string args in new[] {
            "req -x509 -newkey rsa:2048 -nodes -keyout server.key -out server.crt -subj /CN=localhost -days 2",
            "pkcs12 -export -in server.crt -inkey server.key -out server.pfx -passout pass:secret",
            "req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -subj /CN=Test-CA -days 2",
            "req -newkey rsa:2048 -nodes -keyout client.key -out client.csr -subj /CN=client",
            "x509 -req -in client.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out client.crt -days 2",
            "pkcs12 -export -legacy -in client.crt -inkey client.key -out client.pfx -passout pass:secret",
            "req -x509 -newkey rsa:2048 -nodes -keyout self.key -out self.crt -subj /CN=self -days 2",
            "pkcs12 -export -legacy -in self.crt -inkey self.key -out self.pfx -passout pass:secret" })
        {
            Process openssl = Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, UseShellExecute = false });
            openssl.WaitForExit();
            if (openssl.ExitCode != 0)
                throw new Exception("openssl " + args);
        }
        return dir;
    }

    /// <summary>
    /// An SSLServer wired to a loopback socket as a host wires it, with SslStream as the client, or
    /// openssl s_client where a client must send close_notify (Mono's SslStream never does).
    /// </summary>
    sealed class Session : IDisposable
    {
        public readonly SSLServer Server = new SSLServer();
        public readonly SslStream Client;
        public readonly ManualResetEventSlim Handshaken = new ManualResetEventSlim(), Ended = new ManualResetEventSlim();
        public readonly Process OpenSsl;
        public readonly NetworkStream Raw;
        public Exception Failure;
        readonly Socket socket;

        /// <summary>
        /// SSInit runs on every session, so each test gets valid credentials whatever an earlier
        /// test left in the static state.
        /// </summary>
        public Session(bool clientAuth = false, bool openssl = false)
        {
            SSLServer.SSInit(Pfx, "secret", SecurityProviderProtocol.PROT_NONE);
            // Port 0 lets the OS pick a free port; LocalEndpoint then reports the actual one to
            // the client.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            if (openssl)
                OpenSsl = Process.Start(new ProcessStartInfo("openssl", "s_client -connect " + listener.LocalEndpoint)
                    { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            else
            {
                // Connect can finish before AcceptSocket because the started listener queues the
                // connection in its backlog.
                var tcp = new TcpClient();
                tcp.Connect((IPEndPoint)listener.LocalEndpoint);
                tcp.ReceiveTimeout = 10000;
                Raw = tcp.GetStream();
                // The validation callback accepts any certificate, so the self-signed server
                // certificate passes.
                Client = new SslStream(Raw, false, (sender, cert, chain, errors) => true);
            }
            socket = listener.AcceptSocket();
            // Each session takes exactly one connection.
            listener.Stop();
            Server.AskClientForAuth = clientAuth;
            Server.DoWrite = (bytes, handshaking) => socket.Send(bytes) == bytes.Length;
            Server.DoHandShakeSuccess = Handshaken.Set;
            // As a background thread, the pump cannot keep the test process alive.
            new Thread(Pump) { IsBackground = true }.Start();
        }

        // Small reads, so that records reach ReadSSL in pieces.
        void Pump()
        {
            var buffer = new byte[1000];
            try
            {
                for (int n; (n = socket.Receive(buffer)) > 0;)
                {
                    var chunk = new byte[n];
                    Array.Copy(buffer, chunk, n);
                    Server.ReadSSL(chunk);
                }
            }
            catch (Exception e)
            {
                // Failure is only set on an exception; a zero-byte receive leaves it null.
                Failure = e;
            }
            Ended.Set();
        }

        public bool Connect(X509Certificate2 cert = null)
        {
            // In openssl mode Client is null, so only the handshake wait runs. SslStream is
            // limited to TLS 1.2 without revocation checking. The result is whether
            // DoHandShakeSuccess fired within ten seconds.
            Client?.AuthenticateAsClient("localhost", cert == null ? null : new X509CertificateCollection { cert }, SslProtocols.Tls12, false);
            return Handshaken.Wait(10000);
        }

        public byte[] Read(int count)
        {
            var data = new byte[count];
            // Read may return fewer bytes than asked, so the loop keeps reading until count bytes
            // arrive. A zero return means the stream closed early.
            for (int got = 0, n; got < count; got += n)
                if ((n = Client.Read(data, got, count - got)) == 0)
                    throw new EndOfStreamException();
            return data;
        }

        public void AssertEndedWith<T>()
        {
            Assert.True(Ended.Wait(10000));
            Assert.IsType<T>(Failure);
        }

        public void Dispose()
        {
            // Closing the client and the socket makes the pump's Receive return or throw. Waiting
            // on Ended before Server.Dispose keeps ReadSSL from running during disposal.
            Client?.Dispose();
            OpenSsl?.StandardInput.Close();
            socket.Close();
            Ended.Wait(10000);
            Server.Dispose();
        }
    }

    [Fact]
    public void SSInit_NeedsTheRightPasswordAndAProtocolThereIs()
    {
        // Resetting the static flag lets the test see that a failed SSInit leaves it false.
        SSLServer.m_bSSInit = false;
        Assert.Throws<SSLException>(() => SSLServer.SSInit(Pfx, "wrong", SecurityProviderProtocol.PROT_NONE));
        Assert.False(SSLServer.m_bSSInit);
        var e = Assert.Throws<SSLException>(() => SSLServer.SSInit(Pfx, "secret", SecurityProviderProtocol.PROT_SSL3));
        Assert.Contains("AcquireCredentialsHandleA failed 0x80090331", e.Message);
        Assert.False(SSLServer.m_bSSInit);
        // A successful SSInit with valid arguments restores the shared credentials for later
        // tests.
        SSLServer.SSInit(Pfx, "secret", SecurityProviderProtocol.PROT_NONE);
        Assert.True(SSLServer.m_bSSInit);
    }

    [Fact]
    public void Handshake_ThenMessagesArriveWholeAndAreEchoed()
    {
        using (var s = new Session())
        {
            var received = new MemoryStream();
            // Every decrypted piece is recorded and echoed, so a message split across several
            // DoPlainData calls still adds up.
            s.Server.DoPlainData = data => { received.Write(data, 0, data.Length); s.Server.SendSSL(data); };
            Assert.True(s.Connect());
            var sent = new MemoryStream();
            // 20000 bytes exceeds TLS's 16384-byte record limit, so this message spans several
            // records, each fed in 1000-byte reads.
            var large = new byte[20000];
            new Random(1).NextBytes(large);
            foreach (byte[] message in new[] { Encoding.ASCII.GetBytes("first"), Encoding.ASCII.GetBytes("second"), large })
            {
                s.Client.Write(message, 0, message.Length);
                Assert.Equal(message, s.Read(message.Length));
                sent.Write(message, 0, message.Length);
            }
            // The concatenation of all DoPlainData pieces must equal the concatenation of the
            // messages sent.
            Assert.Equal(sent.ToArray(), received.ToArray());
        }
    }

    [Fact]
    public void Close_SendsCloseNotify_AndTheClientsCloseEndsTheSession()
    {
        using (var s = new Session())
        {
            Assert.True(s.Connect());
            s.Server.Close();
            // A zero-byte read means the client saw its stream end after Server.Close.
            Assert.Equal(0, s.Client.Read(new byte[1], 0, 1));
        }
        using (var s = new Session(openssl: true))
        {
            Assert.True(s.Connect());
            // Closing s_client's input ends its session; the pump must then stop with
            // SSLServerDisconnectedException.
            s.OpenSsl.StandardInput.Close();
            s.AssertEndedWith<SSLServerDisconnectedException>();
        }
    }

    [Fact]
    public void SendSSL_RefusesBeforeTheHandshakeAndWhenDoWriteFails()
    {
        using (var s = new Session())
        {
            // Before the handshake completes, SendSSL refuses with SSLServerDisconnectedException.
            Assert.Throws<SSLServerDisconnectedException>(() => s.Server.SendSSL(new byte[1]));
            Assert.True(s.Connect());
            // A DoWrite that reports failure must surface from SendSSL as SSLSendException.
            s.Server.DoWrite = (bytes, handshaking) => false;
            Assert.Throws<SSLSendException>(() => s.Server.SendSSL(new byte[1]));
        }
    }

    [Fact]
    public void ReadSSL_FailsOnARecordThatIsNotTheClients()
    {
        byte[] hello = { 0x16, 3, 1, 0, 4, 1, 0, 0, 0 }, data = new byte[37];
        new byte[] { 0x17, 3, 3, 0, 32 }.CopyTo(data, 0);
        using (var s = new Session())
        {
            // Writing to Raw bypasses SslStream, so these bytes reach ReadSSL exactly as given,
            // here before any handshake.
            s.Raw.Write(hello, 0, hello.Length);
            s.AssertEndedWith<SSLReadException>();
        }
        using (var s = new Session())
        {
            Assert.True(s.Connect());
            // After a real handshake, a record the client's TLS session did not produce must end
            // the pump with SSLReadException.
            s.Raw.Write(data, 0, data.Length);
            s.AssertEndedWith<SSLReadException>();
        }
    }

    /// <summary>
    /// Returns the CeriticateInfo last passed to DoClientCertVerify, or a default one if the
    /// callback never ran.
    /// </summary>
    static CeriticateInfo VerifyClient(string pfx)
    {
        var info = new CeriticateInfo();
        using (var s = new Session(true))
        {
            s.Server.DoClientCertVerify = i => info = i;
            Assert.True(s.Connect(new X509Certificate2(Path.Combine(Dir, pfx), "secret")));
        }
        return info;
    }

    [Fact]
    public void ClientCertificate_ItsChainPolicyStatusReachesDoClientCertVerify()
    {
        // SSL_CERT_FILE points at the test CA for the verifications that follow.
        Environment.SetEnvironmentVariable("SSL_CERT_FILE", Path.Combine(Dir, "ca.crt"));
        CeriticateInfo issued = VerifyClient("client.pfx");
        Assert.Equal(ServerCertChainPolicyStatus.CERT_OK, issued.PolStatus);
        Assert.Equal(new X509Certificate2(Path.Combine(Dir, "client.crt")).RawData, issued.CertData);
        Assert.Equal(0x10001, issued.CertEncodingType); // X509_ASN_ENCODING | PKCS_7_ASN_ENCODING
        Assert.Equal(ServerCertChainPolicyStatus.CERT_UNTRUSTEDROOT, VerifyClient("self.pfx").PolStatus);
        using (var s = new Session(true))
        {
            // Client authentication is asked for but no certificate is given, so no handshake is
            // expected and the pump must end with SSLReadException.
            Assert.False(s.Connect());
            s.AssertEndedWith<SSLReadException>();
        }
    }
}
