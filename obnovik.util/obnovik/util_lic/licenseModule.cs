/*
 * Holds one licensed module's entry (id, name, expiry date, version limit, options and token
 * count) and decides when it is built whether the entry is still valid. The constructor parses the
 * expiry date with a fixed format and compares it with today. If the date has passed, it logs a
 * notice to both the text box and the warning log for the session, then stores false.
 * checkValidity later returns that stored outcome. getTokens converts the stored token text to an
 * integer on each call, and logs an error and returns 0 when it cannot.
 */
using System;
using System.Collections;

namespace obnovik.util_lic
{
    public class licenseModule {
		private String id;
		private string name;
		private DateTime maxdate;
		private string maxVersion;
		private ArrayList options;
		private string tokens;
		private bool result;
		private string sess;

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string version() {
			return YWmqU29TYyvGZqNMrc.ym1sSBEpuS9jsl998k.R20MaikDqi(0);
		}
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public licenseModule(string sess, string _id, string _name, string _maxDate, string _maxVersion, 
				ArrayList _options, string _tokens) {
			this.id = _id;
			this.name = _name;
			// ParseExact throws FormatException when the text does not fit the format, so a bad
			// date stops construction before the expiry check.
			this.maxdate = DateTime.ParseExact(
				_maxDate, YWmqU29TYyvGZqNMrc.ym1sSBEpuS9jsl998k.R20MaikDqi(2436), null);
			this.maxVersion = _maxVersion;
			options = _options;
			this.sess = sess;
			tokens = _tokens;

			// DateTime.Today is midnight of the current day, so a module whose maximum date is
			// today still counts as valid; it turns invalid the next day.
			if (DateTime.Today > maxdate) {
				obnovik.util.Log.TextBox(this.sess, YWmqU29TYyvGZqNMrc.ym1sSBEpuS9jsl998k.R20MaikDqi(2460)
					+ maxdate.ToString() + YWmqU29TYyvGZqNMrc.ym1sSBEpuS9jsl998k.R20MaikDqi(2482)
					+ name + YWmqU29TYyvGZqNMrc.ym1sSBEpuS9jsl998k.R20MaikDqi(2514));
				obnovik.util.Log.Warning(this.sess, YWmqU29TYyvGZqNMrc.ym1sSBEpuS9jsl998k.R20MaikDqi(2460)
					+ maxdate.ToString() + YWmqU29TYyvGZqNMrc.ym1sSBEpuS9jsl998k.R20MaikDqi(2482)
					+ name + YWmqU29TYyvGZqNMrc.ym1sSBEpuS9jsl998k.R20MaikDqi(2514));
				this.result = false;
			}
			else {
				this.result = true;
			}
		}
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public bool checkValidity() {
			return this.result;
		}
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public string getMaxVersion() {
			return maxVersion;
		}
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public string getId() {
			return id;
		}
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public DateTime getMaxDate() {
			return maxdate;
		}
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public string getName() {
			return name;
		}
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public ArrayList getOptions() {
			return options;
		}
		
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public int getTokens() {
			// A null token string gives 0 without throwing, while non-numeric or out-of-range text
			// goes to the catch.
			try {
				return Convert.ToInt32(tokens);
			}
			catch (Exception) {
				obnovik.util.Log.TextBox(sess, obnovik.util.Log.E, YWmqU29TYyvGZqNMrc.ym1sSBEpuS9jsl998k.R20MaikDqi(2536)
					+ tokens + YWmqU29TYyvGZqNMrc.ym1sSBEpuS9jsl998k.R20MaikDqi(2596));
				obnovik.util.Log.Error(sess, YWmqU29TYyvGZqNMrc.ym1sSBEpuS9jsl998k.R20MaikDqi(2612) 
					+ tokens + YWmqU29TYyvGZqNMrc.ym1sSBEpuS9jsl998k.R20MaikDqi(2596));
				return 0;
			}
		}
	}
}
