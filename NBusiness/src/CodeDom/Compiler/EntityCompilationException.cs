using System;
using System.Security.Permissions;
using System.Runtime.Serialization;
using NBusiness.Properties;

namespace NBusiness.CodeDom.Compiler
{
	/// <summary>
	/// Represents an exception that is thrown when compilation of code representing an entity fails.
	/// </summary>
	[Serializable]
	public class EntityCompilationException : Exception
	{
		/// <summary>
		/// The entity element that caused the exception.
		/// </summary>
		private EntityElement _element;
		
		/// <summary>
		/// Gets the entity element that caused the exception.
		/// </summary>
		public EntityElement Element { get { return this._element; } }

		/// <summary>
		/// Initialize a new instance of the <see cref="EntityCompilationException"/> class.
		/// </summary>
		public EntityCompilationException() {}

		/// <summary>
		/// Initialize a new instance of the <see cref="EntityCompilationException"/> class.
		/// </summary>
		/// <param name="message">The error message.</param>
		public EntityCompilationException( string message ) : base( message ) {}

		/// <summary>
		/// Initialize a new instance of the <see cref="EntityCompilationException"/> class.
		/// </summary>
		/// <param name="message">The error message.</param>
		/// <param name="innerException">The wrapped exception.</param>
		public EntityCompilationException( string message, Exception innerException ) : base( message, innerException ) {}

		/// <summary>
		/// Initialize a new instance of the <see cref="EntityCompilationException"/> class.
		/// </summary>
		/// <param name="info">The data for serializing or deserializing the exception.</param>
		/// <param name="context">The destination context for the serialization.</param>
		protected EntityCompilationException( SerializationInfo info, StreamingContext context ) : base( info, context ) { this._element = (EntityElement)info.GetValue( "_element", typeof(EntityElement) ); }

		/// <summary>
		/// Initializes a new instance of the <see cref="EntityCompilationException"/> class.
		/// </summary>
		/// <param name="message">The error message.</param>
		/// <param name="element">The entity element that caused the exception.</param>
		public EntityCompilationException( string message, EntityElement element ) : base( message ) { this._element = element; }

		/// <summary>
		/// Initializes a new instance of the <see cref="EntityCompilationException"/> class.
		/// </summary>
		/// <param name="message">The error message.</param>
		/// <param name="element">The entity element that caused the exception.</param>
		/// <param name="innerException">The wrapped exception.</param>
		public EntityCompilationException( string message, EntityElement element, Exception innerException ) : base( message, innerException ) { this._element = element; }

		/// <summary>
		/// Serializes the <see cref="EntityCompilationException"/> to the provided serialization information.
		/// </summary>
		/// <param name="info">The data for serializing or deserializing the exception.</param>
		/// <param name="context">The destination context for the serialization.</param>
		[SecurityPermission(SecurityAction.Demand, SerializationFormatter=true)]
		public override void GetObjectData( SerializationInfo info, StreamingContext context )
		{
			// Checked before any value is written, so a null info raises ArgumentNullException
			// with the parameter name and message taken from resources. Otherwise it would fail
			// later with a NullReferenceException at AddValue.
			if( info == null ) throw new ArgumentNullException( Resources.CompilationExceptionInfoParam, Resources.CompilationExceptionInfoNullMessage );

			// The element is stored under the key "_element". It is null when the exception was
			// built by a constructor that takes no element.
			info.AddValue( "_element", this._element );
			
			// The base call writes the message, inner exception and stack trace. Without it, the
			// serialized data would hold only the element.
			base.GetObjectData( info, context );
		}
	}
}
