/*
 * Defines an application exception for licensing failures that keeps its message text in a private
 * field of its own. The constructors that take a message copy it into that field. The
 * parameterless and serialization constructors leave the field null.
 */
using System;
using System.Runtime.Serialization;

namespace obnovik.util_lic
{
    public class licenseException : ApplicationException {
		/// <summary>
		/// Set only by the constructors that take a message. The text is not passed on to the
		/// ApplicationException base.
		/// </summary>
		private string message;
		
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string version() {
			return YWmqU29TYyvGZqNMrc.ym1sSBEpuS9jsl998k.R20MaikDqi(0);
		}
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public licenseException() {
		}

		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public licenseException(string m) {
			message = m;
		}
		
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public licenseException(string m, Exception inner) {
			message = m;
		}
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		protected licenseException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
		}
	}
}
