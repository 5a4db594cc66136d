/*
 * Passes on the version given by obnovik.util_lic.license.
 */
namespace obnovik.entities
{
	public static partial class util
	{
		public static string version() {
			return obnovik.util_lic.license.version();
		}
	}
}
