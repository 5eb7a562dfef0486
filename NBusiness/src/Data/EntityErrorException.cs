/*
 * An exception for entity errors that carries a second exception alongside the usual inner one and
 * keeps it through runtime serialization. GetObjectData writes it under the key
 * "_originalException", and the protected deserialization constructor reads it back under the same
 * key, so the two must stay in step.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Security.Permissions;

namespace NBusiness.Data
{
    [Serializable()]
    public class EntityErrorException : Exception
    {
        /// <summary>
        /// Set only by the two constructors that take an originalException, or by deserialization;
        /// null otherwise.
        /// </summary>
        private Exception _originalException;

        public Exception OriginalException
        {
            get { return _originalException; }
        }

        public EntityErrorException()
            : base()
        {
        }
        public EntityErrorException(string message) : base(message)
        {
        }
        public EntityErrorException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected EntityErrorException(SerializationInfo info,
           StreamingContext context)
           : base(info, context)
        {
            // The key must match the one written in GetObjectData.
            _originalException = (Exception)info.GetValue("_originalException", typeof(Exception));
        }

        public EntityErrorException(string message,
            Exception innerException, Exception originalException)
             : base(message, innerException)
        {
            _originalException = originalException;
        }

        /// <summary>
        /// Passes a null message, so the base Exception reports its default message.
        /// </summary>
        public EntityErrorException(Exception innerException,
            Exception originalException)
            : base(null, innerException)
        {
            _originalException = originalException;
        }

        [SecurityPermission(SecurityAction.Demand,
          SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info,
          StreamingContext context)
        {
            if (info == null)
            {
                // Rejects a null info before writing anything.
                throw new ArgumentNullException(Properties.Resources.CompilationExceptionInfoParam,
                  Properties.Resources.CompilationExceptionInfoNullMessage);
            }

            info.AddValue("_originalException",
              _originalException,
              typeof(Exception));
            // The base call stores the message, inner exception and other Exception state next to
            // the extra field.
            base.GetObjectData(info, context);
        }
    }
}
