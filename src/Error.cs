using System;

namespace RENDANOR.MesSyII.Lib
{
    public class Error
    {
        /// <summary>
        /// Throws an exception whose message is the source, a colon and the formatted text.
        /// </summary>
        public static void Throw(string source, string format, params object[] args)
        {
            throw new Exception(source + ": " + string.Format(format, args));
        }
    }
}
