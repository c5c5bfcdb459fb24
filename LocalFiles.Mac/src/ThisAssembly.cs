/*
 * Holds repository metadata as constants: branch, commit hash, tag, commit count and the version
 * split into base and semantic parts. AppDelegate.About shows Git.BaseTag as the version.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Resources;
using System.Runtime.CompilerServices;

internal class ThisAssembly
{
    public static class Git
    {
        public const bool IsDirty = false;
        public const string IsDirtyString = "false";
        public const string RepositoryUrl = "";
        public const string Branch = "develop";
        public const string Commit = "9baa608";
        public const string Sha = "9baa608d965fd7f7bae153f0c867fd6a9d865975";
        public const string CommitDate = "2025-01-23T08:30:51+01:00";
        public const string Commits = "2";
        /// <summary>
        /// Combines BaseTag, the commit count and the short commit hash.
        /// </summary>
        public const string Tag = "1.1.0-2-g9baa608";
        public const string BaseTag = "1.1.0";

        /// <summary>
        /// BaseVersion holds the parts of BaseTag, while SemVer holds a version whose Patch differs
        /// from the base one in these values.
        /// </summary>
        public static class BaseVersion
        {
            public const string Major = "1";
            public const string Minor = "1";
            public const string Patch = "0";
        }

        public static class SemVer
        {
            public const string Major = "1";
            public const string Minor = "1";
            public const string Patch = "2";
            public const string Label = "";
            public const string DashLabel = "";
            public const string Source = "Tag";
        }
    }
}
