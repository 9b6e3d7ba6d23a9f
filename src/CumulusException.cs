/*
 * Exception the client throws for failed service calls and uploads, optionally wrapping the
 * underlying cause.
 */
using System;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus
{
    public class CumulusException : Exception
    {
        public CumulusException(string message) : base(message)
        { }

        public CumulusException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
