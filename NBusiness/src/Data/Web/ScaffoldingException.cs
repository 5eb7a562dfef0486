using System;
using System.Runtime.Serialization;

namespace NBusiness.Data.Web
{
    /// <summary>
    /// Thrown when the scaffolding cannot follow its reflection path.
    /// </summary>
    [Serializable()]
    public class ScaffoldingException : Exception
    {
        public ScaffoldingException(string message) : base(message)
        {
        }

        protected ScaffoldingException(SerializationInfo info,
           StreamingContext context)
           : base(info, context)
        { }
    }
}
