/*
 * Exception type for the users code. The message constructors pass the text to
 * ApplicationException and copy it into a private field. The other constructors leave that field
 * null.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace obnovik.util{
    public class usersException: System.ApplicationException {
        private string message;
        public static string version() { return (users.CURVERSION); }
        
        public usersException() {}

        public usersException( string m) : base(m)
        {
			message=m;
        }

        public usersException(string m, Exception inner) : base(m, inner)
        {
			message=m;
        }

        protected usersException(SerializationInfo info, StreamingContext context){}
    }
}
