/*
 * Gives debug logging two static entry points, with the formatted overload building a string for
 * the plain one.
 */
namespace Soldebex.GT
{
	using System;
	using System.Data.Common;

    /// <summary>
    /// Utilities to log debug messages.
    /// </summary>
    public sealed class DebugLog
    {
        public static void AddToLog ( string AMessage )
        {
        }

        public static void AddToLog( string format, params object[] args )
        {
            // String.Format throws FormatException when the format cites an index beyond args, for
            // example "{1}" with one argument.
            AddToLog ( String.Format ( format, args ) );
        }

    }
}
