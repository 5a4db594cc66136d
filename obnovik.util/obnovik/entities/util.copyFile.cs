/*
 * Copies source over target, replacing an existing file; on failure it logs instead of throwing,
 * so the caller gets no exception.
 */
using System;
using System.IO;
using obnovik.util;

namespace obnovik.entities
{
    public static partial class util
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void copyFile(String sessionId, String source, String target)
        {
            try
            {
                File.Copy(source, target, true);
            }
            catch (Exception e)
            {
                // Log.TextBox gets only the message, while Log.Error gets the stack trace as well,
                // through e.ToString().
                Log.TextBox(sessionId, Log.E, "Error copying file " + source + " to " + target + ": " + e.Message);
                Log.Error(sessionId, "Error copying file " + source + " to " + target + ": " + e.ToString());
            }
        }
    }
}
