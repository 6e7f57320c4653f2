/*
 * Defines the exceptions the plugin throws when entropy is unavailable or cannot be set or
 * cleared, and when encrypting or decrypting data fails; each forwards its message, plus an
 * optional inner exception for the entropy types, to System.Exception.
 */
using System;

namespace WebexPlugin
{
    // Exception when entropy not available
    public class EntropyNotAvailableException : Exception
    {
        /// <summary>
        /// With no message, Exception supplies its default message text.
        /// </summary>
        public EntropyNotAvailableException()
        {
        }

        public EntropyNotAvailableException(string message) : base(message)
        {
        }

        /// <summary>
        /// Stores the underlying failure as InnerException, keeping its original cause and stack
        /// trace.
        /// </summary>
        public EntropyNotAvailableException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    // Exception if entropy can't be set
    public class EntropyNotSetException : Exception
    {
        public EntropyNotSetException()
        {
        }

        public EntropyNotSetException(string message) : base(message)
        {
        }

        public EntropyNotSetException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    // Exception if entropy can't be cleared
    public class EntropyNotClearedException : Exception
    {
        public EntropyNotClearedException()
        {
        }

        public EntropyNotClearedException(string message) : base(message)
        {
        }

        public EntropyNotClearedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    // Exception if data can't be encrypted
    public class EncryptionException : Exception
    {
        /// <summary>
        /// A message is required and no inner exception can be attached, so the cause must be
        /// described in the text.
        /// </summary>
        public EncryptionException(string message) : base(message)
        {
        }
    }

    // Exception if data can't be decrypted
    public class DecryptionException : Exception
    {
        /// <summary>
        /// Like EncryptionException, it has no constructor taking an inner exception.
        /// </summary>
        public DecryptionException(string message) : base(message)
        {
        }
    }
}
