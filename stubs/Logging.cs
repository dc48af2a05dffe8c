// Stand-in for the outside logger in namespace LanlaZa: VY.HJ writes the message to standard
// error.
using System;

namespace LanlaZa
{
    public static class VY
    {
        public enum LY
        {
            Error
        }

        public static void HJ(string message, Exception exception, LY level, object context)
        {
            Console.Error.WriteLine("{0}: {1}{2}", level, message, exception == null ? "" : " " + exception);
        }
    }
}
