/*
 * Declares constants and callback signatures for an SSL server. Three enums give fixed integer
 * codes: protocol choices, security-context requirement bits and certificate chain status results.
 * Four delegates define the callbacks the server side calls: sending raw bytes, logging, reporting
 * a finished handshake and passing on decrypted data. A fifth delegate handles client certificate
 * checks. None of the types hold state or run logic of their own.
 */
namespace ELVENO.eBeam.eBeamServer2.eBeamSSL.Common.Misc
{
    /// <summary>
    /// PROT_TLS1 (192, 0xC0) and PROT_SSL3 (48, 0x30) share no bits, so OR-ing them gives 240 and
    /// each can be tested with a mask; PROT_NONE is zero, which is also this enum's default value.
    /// </summary>
    public enum SecurityProviderProtocol
    {
        PROT_NONE = 0,
        PROT_TLS1 = 192,
        PROT_SSL3 = 48,
    }

    /// <summary>
    /// Each member is a single distinct bit, from 0x1 up to 0x200000, so a requirement set is built
    /// with bitwise OR and tested with AND; without [Flags], a combined value prints as a number.
    /// </summary>
    public enum InitializeSecurityContextRequirements
    {
        ISCREQ_FRAGMENT_TO_FIT = 0x00200000,
        ISCREQ_RESERVED1 = 0x00100000,
        ISCREQ_MANUAL_CRED_VALIDATION = 0x00080000,
        ISCREQ_NULL_SESSION= 0x00040000,
        ISCREQ_IDENTIFY= 0x00020000,
        ISCREQ_INTEGRITY = 0x00010000,
        ISCREQ_STREAM = 0x00008000,
        ISCREQ_EXTENDED_ERROR = 0x00004000,
        ISCREQ_FRAGMENT_SUPPLIED = 0x00002000,
        ISCREQ_CALL_LEVEL = 0x00001000,
        ISCREQ_CONNECTION = 0x00000800,
        ISCREQ_DATAGRAM = 0x00000400,
        ISCREQ_USE_DCE_STYLE = 0x00000200,
        ISCREQ_ALLOCATE_MEMORY = 0x00000100,
        ISCREQ_USE_SUPPLIED_CREDS = 0x00000080,
        ISCREQ_PROMPT_FOR_CREDS = 0x00000040,
        ISCREQ_USE_SESSION_KEY = 0x00000020,
        ISCREQ_CONFIDENTIALITY = 0x00000010,
        ISCREQ_SEQUENCE_DETECT = 0x00000008,
        ISCREQ_REPLAY_DETECT = 0x00000004,
        ISCREQ_MUTUAL_AUTH = 0x00000002,
        ISCREQ_DELEGATE = 0x00000001
    }
    
    /// <summary>
    /// Literals above int.MaxValue need the unchecked cast to fit the int base, so every failure
    /// code is negative and only CERT_OK is zero; for example, 0x800B0101 reads as -2146762495.
    /// </summary>
    public enum ServerCertChainPolicyStatus : int
    {
        CERT_OK                    = 0x00000000,
        /// <summary>
        /// The failure codes run consecutively, one apart, from 0x800B0100 to 0x800B0114.
        /// </summary>
        TRUST_NOSIGNATURE          = unchecked((int)0x800B0100),
        CERT_EXPIRED               = unchecked((int)0x800B0101), // always time invalid
        CERT_VALIDITYPERIODNESTING = unchecked((int)0x800B0102), // RFC 5280 validity period
        CERT_ROLE                  = unchecked((int)0x800B0103), // RFC 5280 basic constraints extension
        CERT_PATHLENCONST          = unchecked((int)0x800B0104), // RFC 5280 basic constraints path length
        CERT_CRITICAL              = unchecked((int)0x800B0105), // RFC 5280 critical extension
        CERT_PURPOSE               = unchecked((int)0x800B0106), // RFC 5280 enhanced key usage extension
        CERT_ISSUERCHAINING        = unchecked((int)0x800B0107), // RFC 5280 chaining
        CERT_MALFORMED             = unchecked((int)0x800B0108), // RFC 5280 general certificate semantics
        CERT_UNTRUSTEDROOT         = unchecked((int)0x800B0109), // Checked against protocol trust store
        CERT_CHAINING              = unchecked((int)0x800B010A), // General path builidng error
        TRUST_FAIL                 = unchecked((int)0x800B010B), // Untrusted
        CERT_REVOKED               = unchecked((int)0x800B010C), // Revoked
        CERT_UNTRUSTEDTESTROOT     = unchecked((int)0x800B010D),
        CERT_REVOCATION_FAILURE    = unchecked((int)0x800B010E),
        CERT_CN_NO_MATCH           = unchecked((int)0x800B010F), // DN match failed
        CERT_WRONG_USAGE           = unchecked((int)0x800B0110), // Key usage extension
        TRUST_EXPLICIT_DISTRUST    = unchecked((int)0x800B0111),
        CERT_UNTRUSTEDCA           = unchecked((int)0x800B0112), // Chained up to an untrusted root
        CERT_INVALID_POLICY        = unchecked((int)0x800B0113), // RFC 5280 enhanced key usage extension
        CERT_INVALID_NAME          = unchecked((int)0x800B0114)  // RFC 5280 subject alternative name extension
    }
}

namespace ELVENO.eBeam.eBeamServer2.eBeamSSL.SSLServer { 
   
    using ELVENO.eBeam.eBeamServer2.eBeamSSL.Common.Misc;

    #region DelegatesDef
    /// <summary>
    /// Receives the bytes to send plus a flag marking whether they belong to the handshake, and
    /// returns a bool to the caller.
    /// </summary>
    public delegate bool WriteSSL(byte[] ToSend, bool handshaking);
    public delegate void LogMessageDelegType(string msg, int errorLevel);
    public delegate void HandShakeSuccess();
    /// <summary>
    /// Receives the decrypted payload as a byte array.
    /// </summary>
    public delegate void PlainData(byte[] Decrypted);

    #region ClientCertValidation

    /// <summary>
    /// Returns void, so a verdict on the certificate cannot come back through the return value.
    /// </summary>
    public delegate void VerifyClientCert(CeriticateInfo ClientCertInfo);

    #endregion ClientCertValidation

    #endregion DelegatesDef
}
