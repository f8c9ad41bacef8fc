// Stand-in for GSF.IO.FilePath: paths taken against the running program's folder.
using System;
using System.IO;

namespace GSF.IO
{
    public static class FilePath
    {
        public static string GetAbsolutePath(string filePath) => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filePath));
    }
}
