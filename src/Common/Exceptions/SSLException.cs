/*
 * Defines the exceptions the SSL server throws. SSLException derives from ApplicationException,
 * and five sealed subclasses name the area that failed: finding an existing client ID, a
 * disconnected session, reading, sending and closing. Callers can catch one case alone, or every
 * case through the base. Each class forwards the usual constructors to its base, and all six are
 * marked Serializable.
 */
using System;

namespace ELVENO.eBeam.eBeamServer2.eBeamSSL.Common.Exceptions
{
    [Serializable]
    public class SSLException : ApplicationException
    {
        public SSLException(string message, Exception innerException) : base(message, innerException) { }
        public SSLException(string message) 
            : base(message) { }
        public SSLException() { }
        
    }

    [Serializable]
    public sealed class SSLServerFailedToFindExistingClientID : SSLException
    {
        public SSLServerFailedToFindExistingClientID(string message, Exception innerException) : base(message, innerException) { }
        public SSLServerFailedToFindExistingClientID(string message) 
            : base(message) { }
        public SSLServerFailedToFindExistingClientID()
        {
        }
       
    }

    [Serializable]
    public sealed class SSLServerDisconnectedException : SSLException
    {
        public SSLServerDisconnectedException(string message, Exception innerException) : base(message, innerException) { }
        public SSLServerDisconnectedException(string message) 
            : base(message) { }
        public SSLServerDisconnectedException()
        {
        }
      
    }
    
    [Serializable]
    public sealed class SSLReadException : SSLException
    {
        public SSLReadException(string message, Exception innerException) : base(message, innerException) { }
        public SSLReadException(string message) 
            : base(message) { }
        public SSLReadException()
        {
        }
      
    }

    [Serializable]
    public sealed class SSLSendException : SSLException
    {
        /// <summary>
        /// Appends the error code as a decimal number straight after the message with no separator,
        /// so callers end the message with a space, as SendSSL does.
        /// </summary>
        public SSLSendException(string message, UInt32 error) : base(message+ Convert.ToString(error)) { }
        public SSLSendException(string message, Exception innerException) : base(message, innerException) { }
        public SSLSendException(string message) 
            : base(message) { }
        public SSLSendException()
        {
        }
      
    }

    [Serializable]
    public sealed class SSLCloseException : SSLException
    {
        public SSLCloseException(string message, Exception innerException) : base(message, innerException) { }
        public SSLCloseException(string message) 
            : base(message) { }
        public SSLCloseException()
        {
        }
      
    }
}
