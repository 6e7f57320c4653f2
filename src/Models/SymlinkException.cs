/*
 * Custom exception that only forwards an optional message and inner exception to the base
 * Exception constructors.
 */
using System;
using System.Runtime.Serialization;

namespace WebexPlugin.Models
{
    public class SymlinkException : Exception
    {
        public SymlinkException() { }
        public SymlinkException(string message) : base(message) { }
        public SymlinkException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// Serialization constructor hands the stored state to the base class to rebuild the
        /// exception.
        /// </summary>
        protected SymlinkException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
