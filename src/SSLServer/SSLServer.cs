using System;
using System.Runtime.InteropServices;
using System.Security;
using ELVENO.eBeam.eBeamServer2.eBeamSSL.Common.Exceptions;

namespace ELVENO.eBeam.eBeamServer2.eBeamSSL.SSLServer
{
    // DWORD - 4 byte
    // UINT – unsigned int, 4 byte
    // int - 4 byte
    unsafe public sealed partial class SSLServer : IDisposable
    {
        public static bool m_bSSInit = false;

        #region public member variable
        // delegates
        public WriteSSL DoWrite;
        public PlainData DoPlainData;
        public VerifyClientCert DoClientCertVerify;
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
        unsafe private static _SecHandle* m_phServerCreds = null;
        unsafe private static _SECURITY_FUNCTION_TABLE_A* m_pSecurityFunc = null;
        unsafe private static HINSTANCE__* m_hSecurity = null;
        /*************************************/


        unsafe private CLIENTDATA* m_pClientData;
        private bool m_bAskClientForAuth;
        private bool m_bConnected; // we may need to maintain state for below reason.
        // When LISTEN -> after TCP conn accept -> success
        // When receive data comes -> we need to call something - i.e handshak may be needed
        unsafe void* m_hMutex; // for ReadSSL, thread competetion
        #endregion

        /// <summary>
        /// Dispose(true) runs first so that cleanup happens before the finalizer is turned off.
        /// Once this object is disposed explicitly, the finalizer never runs.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        #region property
        public bool AskClientForAuth
        {
            // The value is marshalled as a one-byte boolean. The property is write-only, and this
            // setter is the only place m_bAskClientForAuth is assigned.
            [param: MarshalAs(UnmanagedType.U1)]
            set {
                m_bAskClientForAuth = value;
            }
        }
        #endregion

        #region private member function
        /// <summary>
        /// Native code calls this with outgoing encrypted bytes. The handler's result goes back to
        /// native code as a one-byte boolean.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe private bool DispatchSend(sbyte* data, uint length, [MarshalAs(UnmanagedType.U1)] bool flag)//__in_ecount(length)
        {
            //Declare and initialize variable(s)
            byte[] byarr = new byte[length];
            byarr.Initialize();

            IntPtr iptr = default(IntPtr);

            //Processing...
            iptr = new System.IntPtr(data);
            // The handler gets a managed copy of the bytes, separate from the native buffer. A
            // length of zero yields an empty array.
            Marshal.Copy(iptr, byarr, 0, (int)length);

            return DoWrite(byarr, flag);
        }

     
        /// <summary>
        /// Native code calls this with decrypted incoming data. A negative length throws when the
        /// array is allocated, before anything is copied.
        /// </summary>
        unsafe private void DispatchPlainData(void* data, int length)//__in_ecount(length)
        {
            //Declare and initialize variable(s)
            byte[] byarr = new byte[length];
            byarr.Initialize();

            IntPtr iptr = default(IntPtr);

            //Processing...
            iptr = new System.IntPtr(data);
            Marshal.Copy(iptr, byarr, 0, length);

            // The handler receives its own array, which native code cannot change afterwards.
            DoPlainData(byarr);

        }
        #endregion

        #region Destructor
        public void __dtor()
        {
            // Finalization is suppressed before Finalize is called directly, so cleanup runs once,
            // here on this thread, and not again from the finalizer queue.
            System.GC.SuppressFinalize(this);
            Finalize();
        }
        #endregion
    }

}
