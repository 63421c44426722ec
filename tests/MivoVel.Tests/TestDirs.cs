using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MivoVel.Tests
{
    static class TestDirs
    {
        public static string New()
        {
            string path = Path.Combine(Path.GetTempPath(), "mivovel-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
