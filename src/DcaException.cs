/*
 * Application exception that carries a Kind classifying the failure, alongside the usual message
 * and inner exception. Every public constructor chains into the three-argument one, which stores
 * Reason. Constructors that take no kind use Unknown.
 */
using System;
using System.Runtime.Serialization;

namespace Dalie64.DcaApp
{
    [Serializable()]
    class DcaException : Exception
    {
        public enum Kind
        {
            Unknown,
            MissingIndividualId,
            MissingInterface,
            NoResponse,
        }

        /// <summary>
        /// Set only through the constructor chain.
        /// </summary>
        public Kind Reason { get; private set; }

        public DcaException()
            : this(Kind.Unknown)
        {
        }

        public DcaException(string theMessage, System.Exception theInnerException)
            : this(Kind.Unknown, theMessage, theInnerException)
        {
        }

        /// <summary>
        /// Passes an empty message instead of leaving the base default text.
        /// </summary>
        public DcaException(Kind theReason)
            : this(theReason, string.Empty)
        {
        }

        public DcaException(Kind theReason, string theMessage)
            : this(theReason, theMessage, null)
        {
        }

        public DcaException(Kind theReason, string theMessage, System.Exception theInnerException)
            : base(theMessage, theInnerException)
        {
            Reason = theReason;
        }

        protected DcaException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
