/*
 * An ApplicationException subtype whose constructors forward a message, an inner exception or
 * serialization data to the base class.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace obnovik.util{
	public class odataStreamsConfigException : ApplicationException {
		public odataStreamsConfigException() {}

		private string m_message;
		public odataStreamsConfigException ( string m ) : base(m) { m_message = m; }

		public odataStreamsConfigException ( string m, Exception inner ) : base(m, inner)	{ 
			m_message = m;
		}
		/// <summary>
		/// Runs when the exception is deserialized, and the base class restores its message and
		/// inner exception.
		/// </summary>
		protected odataStreamsConfigException ( System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context ) : base ( info, context )	{ }
	
	}
	
}
