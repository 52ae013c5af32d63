/*
 * Defines the client's exception family: NetworkClientException is the common base, so one catch
 * covers all, and subclasses mark a missing Office installation, an unparsable command line, a
 * failed login and a resource absent from the cache.
 */
using System;

namespace ELVAZO.NetworkClient.Exceptions
{
    public class NetworkClientException : Exception
    {
        public NetworkClientException(string message)
            : base(message)
        {
        }

        public NetworkClientException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class NoOfficeInstalledException : NetworkClientException
    {
        public NoOfficeInstalledException(string message)
            : base(message)
        {
        }
    }

    public class ParseCommandLineException : NetworkClientException
    {
        /// <summary>
        /// Takes the underlying error together with the message; Program catches this type to print
        /// the message and exit with 1.
        /// </summary>
        public ParseCommandLineException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class LoginFailedException : NetworkClientException
    {
        public LoginFailedException(string message)
            : base(message)
        {
        }

        public LoginFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class NotInCacheException : NetworkClientException
    {
        public NotInCacheException(string message)
            : base(message)
        {
        }

        public NotInCacheException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
