namespace VersionTailor
{
    public class VersionTailor
    {
        public static string currentVersion = obnovik.util_lic.license.version();
    }
}
