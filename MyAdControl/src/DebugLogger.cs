/*
 * Logging hook whose calls are compiled only when DEBUG is defined; its body does nothing.
 */
using System.Diagnostics;

namespace MyAdControl
{
    public class DebugLogger
    {
        [Conditional("DEBUG")]
        public static void Logging(string message, params object[] values)
        {
        }
    }
}
