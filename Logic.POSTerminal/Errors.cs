/*
 * Defines two exception types that pair a message with an error code, one tagged with
 * POSServerErrorCode and one with POSClientErrorCode. Each exposes its code through a read-only
 * property that only the public constructors assign.
 */
using System;

namespace Logic.POSTerminal
{
    [Serializable]
    public class ServerDataError : Exception
    {
        public ServerDataError(POSServerErrorCode code, string message) : base(message)
        {
            Code = code;
        }

        /// <summary>
        /// Keeps the underlying exception, so the original cause stays reachable through
        /// InnerException.
        /// </summary>
        public ServerDataError(POSServerErrorCode code, string message, Exception innerException) : base(message,
            innerException)
        {
            Code = code;
        }

        protected ServerDataError(System.Runtime.Serialization.SerializationInfo serializationInfo,
            System.Runtime.Serialization.StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
        }

        /// <summary>
        /// Set once at construction, so callers can branch on the code instead of parsing the
        /// message.
        /// </summary>
        public POSServerErrorCode Code { get; }
    }

    /// <summary>
    /// Unlike ServerDataError, this type has no Serializable attribute.
    /// </summary>
    public class ClientDataError : Exception
    {
        public ClientDataError(POSClientErrorCode code, string message) : base(message)
        {
            Code = code;
        }

        public ClientDataError(POSClientErrorCode code, string message, Exception innerException) : base(message,
            innerException)
        {
            Code = code;
        }

        protected ClientDataError(System.Runtime.Serialization.SerializationInfo serializationInfo,
            System.Runtime.Serialization.StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
        }

        /// <summary>
        /// Read-only, and assigned only by the two public constructors.
        /// </summary>
        public POSClientErrorCode Code { get; }
    }
}
