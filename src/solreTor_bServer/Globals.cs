/*
 * Defines the BMAX_RECORDS ceiling, 268435455, and turns off XML-doc warning 1591.
 */
#pragma warning disable 1591
using XSharp;
using XSharp.Internal;
using XSharp.RT;

namespace solreTor_bServer
{
	internal static class Limits
	{
		internal const int BMAX_RECORDS = 268435455;
	}
}
