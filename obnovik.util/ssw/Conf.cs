using System;

namespace ssw
{
    public class Conf
    {
        public static String swVersion = obnovik.util_lic.license.version();
    }
}
