/*
 * Pairs a user name with an integer mode. Only these two public fields are marked DataMember, so
 * data-contract serialization carries just them.
 */
using System.Runtime.Serialization;

namespace obnovik.util
{
	[DataContract]
	public class userPrivilege
	{
		[DataMember]
		public string userName;

		[DataMember]
		public int mode;
		
		public static string version() { return (users.CURVERSION); }

		public userPrivilege(string n, int m) {
			userName = n;
			mode = m;
		}
		public string getUserName() {
			return userName;
		}
		public int getMode() {
			return mode; 
		}
		public void setMode(int m) {
			mode = m; 
		}
	}
}
