/*
 * Holds the version constants: the four-part string matches MAJOR.MINOR.BUILD.PATCH, the semver
 * string drops PATCH, and the source branch name is kept alongside.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreDex
{
	[ExcludeFromCodeCoverage]
	internal static class TopologicalVersion
	{
		public const int MAJOR = 1;
		public const int MINOR = 2;
		public const int BUILD = 30;
		public const int PATCH = 0;

		public const string VERSION_STRING = "1.2.30.0";
		public const string SEMVER_STRING = "1.2.30";

		public const string BRANCH = "release/24.11";
	}
}
