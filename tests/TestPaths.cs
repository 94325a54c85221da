using System;
using System.IO;

namespace Tests
{
    internal static class TestPaths
    {
        /// <summary>The repository root: the first folder above the test binaries that holds stubs/.</summary>
        public static string Root
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }
    }
}
