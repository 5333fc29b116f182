/*
 * Runs the server side of a TLS session through the SSPI function table and Schannel, over bytes
 * the caller carries itself. SSInit runs once per process before instances are made; it loads a
 * PFX certificate and acquires inbound credentials that every session shares through static
 * fields. Each instance keeps its own security context and a buffer of received bytes not yet
 * used. ReadSSL feeds that buffer to Handshake until AcceptSecurityContext completes, and to
 * Decrypt after that. Tokens and records leave through DoWrite and decrypted data through
 * DoPlainData, so these delegates and DoHandShakeSuccess must be set before bytes arrive.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using ELVENO.eBeam.eBeamServer2.eBeamSSL.Common.Exceptions;
using ELVENO.eBeam.eBeamServer2.eBeamSSL.Common.Misc;

namespace ELVENO.eBeam.eBeamServer2.eBeamSSL.SSLServer
{
    // DWORD - 4 byte
    // UINT – unsigned int, 4 byte
    // int - 4 byte
    unsafe public sealed partial class SSLServer : IDisposable
    {
        /// <summary>
        /// Set only after every step of SSInit has succeeded, so a failed call leaves it false and
        /// the next call runs the whole setup again.
        /// </summary>
        public static bool m_bSSInit = false;

        #region public member variable
        // delegates
        public WriteSSL DoWrite;
        public PlainData DoPlainData;
        /// <summary>
        /// Called at the end of the handshake only when AskClientForAuth is set, with the client
        /// certificate and its chain policy result.
        /// </summary>
        public VerifyClientCert DoClientCertVerify;
        /// <summary>
        /// Invoked without a null check once the handshake completes.
        /// </summary>
        public HandShakeSuccess DoHandShakeSuccess;
        public static LogMessageDelegType LogMessageDeleg;
        #endregion

        #region private member variable
        // FOR SSLServer user
        unsafe private _RTL_CRITICAL_SECTION* m_pCS;

        /*************************************/
        // FOR SSLServer.dll use
        // m_pSChannelCred and m_phServerCreds are CRITICAL OBJECT that has been pushed to static
        unsafe private static _SCHANNEL_CRED* m_pSChannelCred = null;
        /// <summary>
        /// Static like m_pSChannelCred, so every instance's AcceptSecurityContext uses this one
        /// inbound credential handle acquired by SSInit.
        /// </summary>
        unsafe private static _SecHandle* m_phServerCreds = null;
        /// <summary>
        /// Function table from InitSecurityInterfaceA; every SSPI call in this class goes through
        /// its pointers, cast to the matching stdcall signatures.
        /// </summary>
        unsafe private static _SECURITY_FUNCTION_TABLE_A* m_pSecurityFunc = null;
        unsafe private static HINSTANCE__* m_hSecurity = null;
        /*************************************/


        unsafe private CLIENTDATA* m_pClientData;
        /// <summary>
        /// Read by Accept, which then requests mutual authentication, and by Handshake, which then
        /// verifies the client certificate, so it must be set before the first ReadSSL.
        /// </summary>
        private bool m_bAskClientForAuth;
        /// <summary>
        /// True from a completed handshake until DeleteContext runs or the context expires; ReadSSL
        /// uses it to choose Decrypt over Handshake, and SendSSL refuses to run without it.
        /// </summary>
        private bool m_bConnected; // we may need to maintain state for below reason.
        // When LISTEN -> after TCP conn accept -> success
        // When receive data comes -> we need to call something - i.e handshak may be needed
        unsafe void* m_hMutex; // for ReadSSL, thread competetion

        /// <summary>
        /// SSPI status codes; the incomplete-message error has its high bit set, so it needs
        /// unchecked to fit the int that the function pointers return.
        /// </summary>
        private const int SEC_I_CONTINUE_NEEDED = 0x00090312;
        private const int SEC_I_CONTEXT_EXPIRED = 0x00090317;
        private const int SEC_E_INCOMPLETE_MESSAGE = unchecked((int)0x80090318);
        #endregion

        public SSLServer()
        {
            // Unnamed mutex created without initial ownership; ReadSSL locks on it so concurrent
            // calls do not interleave on the pending buffer.
            m_hMutex = Module.CreateMutexA(null, 0, null);
            // Passes the static function table as it stands at construction, so SSInit is expected
            // to have run first.
            m_pClientData = Module.InitClientData((CLIENTDATA*)Module.@new((uint)sizeof(CLIENTDATA)), m_pSecurityFunc);
        }

        public void Dispose()
        {
            // Dispose(true) and the finalizer share one release path; suppressing finalization
            // afterwards keeps it from running a second time.
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        #region property
        public bool AskClientForAuth
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set {
                m_bAskClientForAuth = value;
            }
        }
        #endregion

        #region public member function
        /// <summary>
        /// Loads the server certificate with its key from a PFX file and acquires the inbound
        /// credentials that every session shares. While m_bSSInit is set a further call does nothing.
        /// </summary>
        public static void SSInit(string certFile, string password, SecurityProviderProtocol protocol)
        {
            if (m_bSSInit)
                return;
            // The whole PFX file is read into memory and pinned together with the password, which
            // is passed as the UTF-16 string PFXImportCertStore takes.
            byte[] pfx = System.IO.File.ReadAllBytes(certFile);
            void* store;
            fixed (byte* pbPfx = pfx)
            fixed (char* pszPassword = password)
            {
                _CRYPTOAPI_BLOB blob;
                blob.cbData = (uint)pfx.Length;
                blob.pbData = pbPfx;
                store = Module.PFXImportCertStore(&blob, (ushort*)pszPassword, 0);
            }
            if (store == null)
                throw Fail(new SSLException($"PFXImportCertStore failed 0x{Module.GetLastError():X8}"));
            // X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, CERT_FIND_ANY: the certificate with its key
            _CERT_CONTEXT* pCert = Module.CertFindCertificateInStore(store, 0x10001, 0, 0, null, null);
            // The error is read before CertCloseStore, which could otherwise overwrite it.
            uint error = Module.GetLastError();
            // Closing the store with flags 0 leaves the found certificate context usable; the
            // credential below keeps it.
            Module.CertCloseStore(store, 0);
            if (pCert == null)
                throw Fail(new SSLException($"CertFindCertificateInStore failed 0x{error:X8}"));

            // The credential is zeroed first, so every field not set below is 0 for Schannel.
            m_pSChannelCred = (_SCHANNEL_CRED*)Module.@new((uint)sizeof(_SCHANNEL_CRED));
            *m_pSChannelCred = default(_SCHANNEL_CRED);
            m_pSChannelCred->dwVersion = 4; // SCHANNEL_CRED_VERSION
            m_pSChannelCred->cCreds = 1;
            // One-element array holding the certificate, allocated separately because the
            // credential keeps only a pointer to it.
            m_pSChannelCred->paCred = (_CERT_CONTEXT**)Module.@new((uint)sizeof(_CERT_CONTEXT*));
            *m_pSChannelCred->paCred = pCert;
            // The enum value is used unchanged as Schannel's mask of enabled protocols.
            m_pSChannelCred->grbitEnabledProtocols = (uint)protocol;

            m_pSecurityFunc = Module.InitSecurityInterfaceA();
            if (m_pSecurityFunc == null)
                throw Fail(new SSLException($"InitSecurityInterfaceA failed 0x{Module.GetLastError():X8}"));
            m_phServerCreds = (_SecHandle*)Module.@new((uint)sizeof(_SecHandle));
            int status;
            // The package name is a null-terminated ASCII string because the A variant takes 8-bit
            // characters.
            fixed (byte* pszPackage = Encoding.ASCII.GetBytes("Microsoft Unified Security Protocol Provider\0"))
                status = ((delegate* unmanaged[Stdcall]<sbyte*, sbyte*, uint, void*, void*, void*, void*, _SecHandle*, void*, int>)m_pSecurityFunc->AcquireCredentialsHandleA)(
                    null, (sbyte*)pszPackage, 1, null, m_pSChannelCred, null, null, m_phServerCreds, null); // SECPKG_CRED_INBOUND
            if (status != 0)
                throw Fail(new SSLException($"AcquireCredentialsHandleA failed 0x{status:X8}"));
            m_bSSInit = true;
        }

        /// <summary>
        /// Takes bytes received from the client: handshake records until the handshake ends, then
        /// application records, whose data goes to DoPlainData. A record not yet whole waits for
        /// the next call.
        /// </summary>
        public void ReadSSL(byte[] data)
        {
            // The lock wraps m_hMutex and is released and deleted in finally, even when a step
            // throws.
            MutexLock* pLock = Module.InitMutexLock((MutexLock*)Module.@new((uint)sizeof(MutexLock)), m_hMutex);
            try
            {
                int nPending = m_pClientData->nPending;
                byte* pOld = (byte*)m_pClientData->pPending;
                // Grows the pending buffer by copying the old bytes and then the new ones into a
                // fresh allocation; with 10 pending and 30 received bytes the buffer holds 40, the
                // older 10 first.
                byte* pBuf = (byte*)Module.malloc((uint)(nPending + data.Length));
                Module.memmove(pBuf, pOld, (uint)nPending);
                Marshal.Copy(data, 0, (IntPtr)(pBuf + nPending), data.Length);
                Module.free(pOld);
                m_pClientData->pPending = (int)pBuf;
                m_pClientData->nPending = nPending + data.Length;

                int nExtra;
                // Each step returns the bytes it left over: 0 when all were used, or -1 when no
                // record is whole. A -1 ends the loop and keeps the bytes for the next call. Once
                // the handshake completes, m_bConnected is true, so any bytes left go straight to
                // Decrypt within the same loop.
                while (m_pClientData->nPending > 0 && (nExtra = m_bConnected ? Decrypt() : Handshake()) >= 0)
                {
                    // What a step leaves over stands at the end of the pending bytes.
                    Module.memmove(pBuf, pBuf + m_pClientData->nPending - nExtra, (uint)nExtra);
                    // With 40 pending bytes and 12 left over, the 12 bytes starting at offset 28
                    // move to the front and nPending becomes 12.
                    m_pClientData->nPending = nExtra;
                }
            }
            finally
            {
                Module.ReleaseMutexLock(pLock);
                Module.delete(pLock);
            }
        }

        /// <summary>
        /// Encrypts the data, at most cbMaximumMessage bytes a record, and sends each record
        /// through DoWrite.
        /// </summary>
        public void SendSSL(byte[] data)
        {
            if (!m_bConnected)
                throw Fail(new SSLServerDisconnectedException("SendSSL: the session is not connected"));
            _SecPkgContext_StreamSizes sizes;
            // The stream sizes give the header, largest message and trailer lengths, so one buffer
            // of their sum can hold any record.
            int status = ((delegate* unmanaged[Stdcall]<_SecHandle*, uint, void*, int>)m_pSecurityFunc->QueryContextAttributesA)(
                &m_pClientData->hContext, 4, &sizes); // SECPKG_ATTR_STREAM_SIZES
            if (status != 0)
                throw Fail(new SSLSendException("QueryContextAttributesA failed ", (uint)status));
            byte* pRecord = (byte*)Module.malloc(sizes.cbHeader + sizes.cbMaximumMessage + sizes.cbTrailer);
            byte* pData = pRecord + sizes.cbHeader;
            BufferDesc4* pMessage = Module.InitBufferDesc4((BufferDesc4*)Module.@new((uint)sizeof(BufferDesc4)), m_pSecurityFunc, false);
            try
            {
                // With 40000 bytes of data and a maximum message of 16384, the records carry
                // 16384, 16384 and 7232 bytes; empty data sends nothing.
                for (int offset = 0; offset < data.Length; offset += (int)sizes.cbMaximumMessage)
                {
                    int length = Math.Min(data.Length - offset, (int)sizes.cbMaximumMessage);
                    Marshal.Copy(data, offset, (IntPtr)pData, length);
                    // Header, data and trailer lie back to back in pRecord, so the encrypted
                    // record is one contiguous run; the fourth buffer is left empty.
                    Module.SetStreamHeaderBuffer4(pMessage, 0, pRecord, (int)sizes.cbHeader);
                    Module.SetDataBuffer4(pMessage, 1, pData, length);
                    Module.SetStreamTrailerBuffer4(pMessage, 2, pData + length, (int)sizes.cbTrailer);
                    Module.ClearBuffer4(pMessage, 3);
                    status = ((delegate* unmanaged[Stdcall]<_SecHandle*, uint, BufferDesc4*, uint, int>)m_pSecurityFunc->EncryptMessage)(
                        &m_pClientData->hContext, 0, pMessage, 0);
                    if (status != 0)
                        throw Fail(new SSLSendException("EncryptMessage failed ", (uint)status));
                    // The size sent is read back from the buffers after EncryptMessage, which can
                    // leave the trailer shorter than cbTrailer.
                    uint total = Module.GetBuffer4(pMessage, 0)->cbBuffer + Module.GetBuffer4(pMessage, 1)->cbBuffer
                        + Module.GetBuffer4(pMessage, 2)->cbBuffer;
                    if (!DispatchSend((sbyte*)pRecord, total, false))
                        throw Fail(new SSLSendException("DoWrite failed to send a record"));
                }
            }
            finally
            {
                Module.free(pRecord);
                Module.delete(pMessage);
            }
        }

        /// <summary>
        /// Sends close_notify to the client and deletes the security context.
        /// </summary>
        public void Close()
        {
            BufferDesc1* pToken = Module.InitBufferDesc1((BufferDesc1*)Module.@new((uint)sizeof(BufferDesc1)), m_pSecurityFunc, false);
            uint* pType = (uint*)Module.malloc(4);
            try
            {
                *pType = 1; // SCHANNEL_SHUTDOWN
                // The shutdown token makes the provider build a close_notify alert. The following
                // Accept, with no input, returns it as its output token and sends it through
                // DoWrite.
                Module.SetTokenBuffer1(pToken, 0, pType, 4);
                // step names the call that failed; each later call runs only when the one before
                // it returned 0.
                string step = "ApplyControlToken";
                int status = ((delegate* unmanaged[Stdcall]<_SecHandle*, BufferDesc1*, int>)m_pSecurityFunc->ApplyControlToken)(
                    &m_pClientData->hContext, pToken);
                if (status == 0)
                {
                    step = "AcceptSecurityContext";
                    status = Accept(null);
                }
                if (status == 0)
                {
                    step = "DeleteSecurityContext";
                    status = DeleteContext();
                }
                if (status != 0)
                    throw Fail(new SSLCloseException($"{step} failed 0x{status:X8}"));
            }
            finally
            {
                Module.free(pType);
                Module.delete(pToken);
            }
        }
        #endregion

        #region private member function
        /// <summary>
        /// Hands a failure to LogMessageDeleg, when set, as an error line, and returns it to be thrown.
        /// </summary>
        private static SSLException Fail(SSLException e)
        {
            // Failures are logged at level 1, while Handshake logs its success at level 0.
            LogMessageDeleg?.Invoke(e.Message, 1);
            return e;
        }

        /// <summary>
        /// One handshake step over the pending bytes. Returns how many of them are left over, or -1
        /// while no record is whole.
        /// </summary>
        private int Handshake()
        {
            BufferDesc2* pIn = Module.InitBufferDesc2((BufferDesc2*)Module.@new((uint)sizeof(BufferDesc2)), m_pSecurityFunc, false);
            try
            {
                // The first buffer offers all pending bytes; the cleared second one is where the
                // provider reports unused bytes as SECBUFFER_EXTRA.
                Module.SetTokenBuffer2(pIn, 0, (void*)m_pClientData->pPending, m_pClientData->nPending);
                Module.ClearBuffer2(pIn, 1);
                int status = Accept(pIn);
                // An incomplete record leaves the pending bytes untouched for the next ReadSSL.
                if (status == SEC_E_INCOMPLETE_MESSAGE)
                    return -1;
                if (status != 0 && status != SEC_I_CONTINUE_NEEDED)
                    throw Fail(new SSLReadException($"AcceptSecurityContext failed 0x{status:X8}"));
                _SecBuffer* pExtra = Module.GetBuffer2(pIn, 1);
                // Status 0 ends the handshake. With SEC_I_CONTINUE_NEEDED, Accept has already sent
                // any reply token, and more client bytes are awaited.
                if (status == 0)
                {
                    m_bConnected = true;
                    // The client certificate is checked before DoHandShakeSuccess, so a failed
                    // check throws before that callback, with m_bConnected already set.
                    if (m_bAskClientForAuth)
                        VerifyClientCertificate();
                    LogMessageDeleg?.Invoke("Handshake succeeded", 0);
                    DoHandShakeSuccess();
                }
                // Without an extra buffer every pending byte was used, and returning 0 empties the
                // buffer in ReadSSL.
                return pExtra->BufferType == 5 ? (int)pExtra->cbBuffer : 0; // SECBUFFER_EXTRA
            }
            finally
            {
                Module.delete(pIn);
            }
        }

        /// <summary>
        /// Calls AcceptSecurityContext and sends the token it gives, if any, to the client.
        /// </summary>
        private int Accept(BufferDesc2* pIn)
        {
            BufferDesc1* pOut = Module.InitBufferDesc1((BufferDesc1*)Module.@new((uint)sizeof(BufferDesc1)), m_pSecurityFunc, true);
            try
            {
                Module.SetTokenBuffer1(pOut, 0, null, 0);
                // With this flag the provider allocates the output token, which is freed through
                // FreeContextBuffer once it has been sent.
                uint request = (uint)InitializeSecurityContextRequirements.ISCREQ_ALLOCATE_MEMORY;
                if (m_bAskClientForAuth)
                    request |= (uint)InitializeSecurityContextRequirements.ISCREQ_MUTUAL_AUTH;
                uint attributes;
                _SecHandle* phContext = &m_pClientData->hContext;
                // A dwLower of -1 marks that no context exists yet, so the call gets null and
                // creates one in phContext; later calls continue that context.
                int status = ((delegate* unmanaged[Stdcall]<_SecHandle*, _SecHandle*, BufferDesc2*, uint, uint, _SecHandle*, BufferDesc1*, uint*, void*, int>)m_pSecurityFunc->AcceptSecurityContext)(
                    m_phServerCreds, phContext->dwLower == -1 ? null : phContext, pIn, request, 0, phContext, pOut, &attributes, null);
                _SecBuffer* pToken = Module.GetBuffer1(pOut, 0);
                // handshaking true marks these bytes as handshake output for DoWrite; the status
                // goes back to the caller unchanged.
                if (pToken->pvBuffer != 0)
                {
                    DispatchSend((sbyte*)pToken->pvBuffer, pToken->cbBuffer, true);
                    ((delegate* unmanaged[Stdcall]<void*, int>)m_pSecurityFunc->FreeContextBuffer)((void*)pToken->pvBuffer);
                }
                return status;
            }
            finally
            {
                Module.delete(pOut);
            }
        }

        /// <summary>
        /// Decrypts the first record of the pending bytes. Returns how many of them are left over,
        /// or -1 while the record is not whole.
        /// </summary>
        private int Decrypt()
        {
            BufferDesc4* pMessage = Module.InitBufferDesc4((BufferDesc4*)Module.@new((uint)sizeof(BufferDesc4)), m_pSecurityFunc, false);
            try
            {
                // The pending bytes are decrypted in place; the provider fills the three cleared
                // buffers to describe the record's parts and any extra bytes over the same memory.
                Module.SetDataBuffer4(pMessage, 0, (void*)m_pClientData->pPending, m_pClientData->nPending);
                Module.ClearBuffer4(pMessage, 1);
                Module.ClearBuffer4(pMessage, 2);
                Module.ClearBuffer4(pMessage, 3);
                int status = ((delegate* unmanaged[Stdcall]<_SecHandle*, BufferDesc4*, uint, uint*, int>)m_pSecurityFunc->DecryptMessage)(
                    &m_pClientData->hContext, pMessage, 0, null);
                if (status == SEC_E_INCOMPLETE_MESSAGE)
                    return -1;
                // SEC_I_CONTEXT_EXPIRED means the client sent close_notify; the session is marked
                // disconnected, and the caller learns of it through the exception.
                if (status == SEC_I_CONTEXT_EXPIRED)
                {
                    m_bConnected = false;
                    throw Fail(new SSLServerDisconnectedException("The client closed the session"));
                }
                if (status != 0)
                    throw Fail(new SSLReadException($"DecryptMessage failed 0x{status:X8}"));
                int nExtra = 0;
                // All four buffers are scanned because the provider chooses where it places the
                // data and extra buffers; data is handed on before the extra count is returned.
                for (uint i = 0; i < 4; i++)
                {
                    _SecBuffer* pBuffer = Module.GetBuffer4(pMessage, i);
                    if (pBuffer->BufferType == 1) // SECBUFFER_DATA
                        DispatchPlainData((void*)pBuffer->pvBuffer, (int)pBuffer->cbBuffer);
                    else if (pBuffer->BufferType == 5) // SECBUFFER_EXTRA
                        nExtra = (int)pBuffer->cbBuffer;
                }
                return nExtra;
            }
            finally
            {
                Module.delete(pMessage);
            }
        }

        /// <summary>
        /// Checks the client's certificate chain with the base policy and hands the result to
        /// DoClientCertVerify.
        /// </summary>
        private void VerifyClientCertificate()
        {
            _CERT_CONTEXT* pCert;
            // The client certificate context returned here belongs to this method and is freed in
            // finally.
            int status = ((delegate* unmanaged[Stdcall]<_SecHandle*, uint, void*, int>)m_pSecurityFunc->QueryContextAttributesA)(
                &m_pClientData->hContext, 0x53, &pCert); // SECPKG_ATTR_REMOTE_CERT_CONTEXT
            if (status != 0)
                throw Fail(new SSLReadException($"No client certificate 0x{status:X8}"));
            _CERT_CHAIN_PARA chainPara = new _CERT_CHAIN_PARA { cbSize = (uint)sizeof(_CERT_CHAIN_PARA) };
            _CERT_CHAIN_POLICY_PARA policyPara = new _CERT_CHAIN_POLICY_PARA { cbSize = (uint)sizeof(_CERT_CHAIN_POLICY_PARA) };
            _CERT_CHAIN_POLICY_STATUS policyStatus = new _CERT_CHAIN_POLICY_STATUS { cbSize = (uint)sizeof(_CERT_CHAIN_POLICY_STATUS) };
            _CERT_CHAIN_CONTEXT* pChain = null;
            try
            {
                // Null arguments choose the default chain engine, the current time and no extra
                // store. Only failures of the calls themselves throw; a chain that fails the base
                // policy still passes here, and its error code reaches DoClientCertVerify through
                // PolStatus.
                if (Module.CertGetCertificateChain(null, pCert, null, null, &chainPara, 0, null, &pChain) == 0
                    || Module.CertVerifyCertificateChainPolicy((sbyte*)1, pChain, &policyPara, &policyStatus) == 0) // CERT_CHAIN_POLICY_BASE
                    throw Fail(new SSLReadException($"Client certificate chain check failed 0x{Module.GetLastError():X8}"));
                CeriticateInfo info;
                info.PolStatus = (ServerCertChainPolicyStatus)policyStatus.dwError;
                info.CertEncodingType = (int)pCert->dwCertEncodingType;
                // The encoded certificate is copied into a managed array so it outlives the
                // context freed below.
                info.CertData = new byte[pCert->cbCertEncoded];
                Marshal.Copy((IntPtr)pCert->pbCertEncoded, info.CertData, 0, info.CertData.Length);
                DoClientCertVerify(info);
            }
            finally
            {
                // The chain exists only if CertGetCertificateChain succeeded, hence the null
                // check; the certificate context is freed in every case.
                if (pChain != null)
                    Module.CertFreeCertificateChain(pChain);
                Module.CertFreeCertificateContext(pCert);
            }
        }

        /// <summary>
        /// Deletes the security context; the session is no longer connected.
        /// </summary>
        private int DeleteContext()
        {
            int status = ((delegate* unmanaged[Stdcall]<_SecHandle*, int>)m_pSecurityFunc->DeleteSecurityContext)(&m_pClientData->hContext);
            // -1 marks the handle as empty, so Accept starts a new context and Dispose skips
            // deleting it again.
            m_pClientData->hContext.dwLower = m_pClientData->hContext.dwUpper = -1;
            m_bConnected = false;
            return status;
        }

        /// <summary>
        /// Copies the unmanaged bytes into a managed array for DoWrite and returns its answer,
        /// which SendSSL takes as whether the record was sent.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe private bool DispatchSend(sbyte* data, uint length, [MarshalAs(UnmanagedType.U1)] bool handshaking)
        {
            byte[] byarr = new byte[length];
            Marshal.Copy((IntPtr)data, byarr, 0, (int)length);

            return DoWrite(byarr, handshaking);
        }

     
        /// <summary>
        /// Copies the decrypted bytes into a managed array before DoPlainData, because they lie in
        /// the pending buffer that ReadSSL then overwrites.
        /// </summary>
        unsafe private void DispatchPlainData(void* data, int length)
        {
            byte[] byarr = new byte[length];
            Marshal.Copy((IntPtr)data, byarr, 0, length);

            DoPlainData(byarr);
        }
        #endregion

        #region Destructor
        /// <summary>
        /// Suppresses finalization, then releases at once through the same path the finalizer uses.
        /// </summary>
        public void __dtor()
        {
            System.GC.SuppressFinalize(this);
            Finalize();
        }

        /// <summary>
        /// Releases the security context, the pending bytes and the mutex, once.
        /// </summary>
        private void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // m_pClientData becomes null at the end, so a second call returns here at once.
            if (m_pClientData == null)
                return;
            // A live context is deleted before the client data holding its handle is freed.
            if (m_pClientData->hContext.dwLower != -1)
                DeleteContext();
            Module.free((void*)m_pClientData->pPending);
            Module.delete(m_pClientData);
            m_pClientData = null;
            Module.CloseHandle(m_hMutex);
        }

#pragma warning disable 0465 // the finalizer of the C++/CLI class, which __dtor calls
        private void Finalize()
        {
            Dispose(false);
        }
#pragma warning restore 0465
        #endregion
    }

}
