// Stand-in for NCKO, the maker's own library, which is not available here: only the member
// that LuceneBuild calls.
using System;

namespace NCKO
{
    public static class StatUtil
    {
        // Writes the time and the exception to standard error.
        public static void HandleException(Exception exception)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + exception);
        }
    }
}
