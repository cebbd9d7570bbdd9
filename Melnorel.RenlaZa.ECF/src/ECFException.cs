/*
 * Exceptions for ECF command failures: ECFException<T> derives from ECFException, so catching the
 * base catches both, and its parameterless form uses the failing AcaoECF subtype's class name as
 * the message.
 */
using System;

namespace Melnorel.RenlaZa.ECF
{
    public class ECFException : Exception
    {
        public ECFException()
        {
        }

        public ECFException(string message)
            : base(message)
        {
        }

        public ECFException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class ECFException<T> : ECFException
        where T : AcaoECF
    {
        /// <summary>
        /// For example, new ECFException&lt;AcaoGaveta&gt;() carries the message "AcaoGaveta".
        /// </summary>
        public ECFException()
            : base(typeof(T).Name)
        {
        }

        public ECFException(string message)
            : base(message)
        {
        }

        public ECFException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
