namespace obnovik.entities
{
	public class util01
	{
		public static string version() {
			return obnovik.util_lic.license.version();
		}
	}
}
