/*
 * Keeps an archive password as ASCII bytes and returns it as a string through one static property.
 */
using System.Text;
using System.Runtime.CompilerServices;

namespace Soldebex.GT
{
	internal sealed class Pwd
	{
		private static readonly byte[]
            ANSWER_P_BYTES = Encoding.ASCII.GetBytes("ARCHIVE_PASSWORD_PLACEHOLDER");

        public static string ArchivePwd
        { get { return Encoding.ASCII.GetString(ANSWER_P_BYTES); } }
    }
}
