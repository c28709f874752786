/*
 * Holds two native library names as string constants.
 */
using System.Security;
using System.Diagnostics.CodeAnalysis;

namespace QuadRemesh
{
    internal static class Import
    {
        public const string lib = @"rhcommon_c";
        public const string librdk = @"rhcommonrdk_c";
    }
}
