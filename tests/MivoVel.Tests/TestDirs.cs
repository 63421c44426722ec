/*
 * Creates scratch folders under the system temp path and builds test zip packages holding an XML
 * manifest and one pseudo-random payload file. The assembly attribute makes xUnit run test
 * collections one at a time. MakeDazip writes the manifest entry first, then the payload, both
 * through AddEntry, and returns the archive path.
 */
using System;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MivoVel.Tests
{
    static class TestDirs
    {
        public static string New()
        {
            // A random name gives each call its own folder, and CreateDirectory also creates the
            // shared parent folder if it is absent.
            string path = Path.Combine(Path.GetTempPath(), "mivovel-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Writes a .dazip: Manifest.xml at the root naming one AddIn, and one file of size random
        /// bytes under Contents/addins.
        /// </summary>
        public static string MakeDazip(string folder, string uid, int size = 50000)
        {
            string path = Path.Combine(folder, uid + ".dazip");
            string manifest = "<Manifest Type=\"AddIn\"><AddInsList><AddInItem UID=\"" + uid + "\"><Version>1.0</Version>" +
                "<FileList><Folder src=\"addins\" Type=\"AddIn\"/></FileList></AddInItem></AddInsList></Manifest>";
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(path)))
            {
                AddEntry(zip, "Manifest.xml", Encoding.UTF8.GetBytes(manifest));
                byte[] content = new byte[size];
                // Seeding with size makes the payload repeatable, so two archives of equal size
                // get identical bytes.
                new Random(size).NextBytes(content);
                AddEntry(zip, "Contents/addins/" + uid + "/readme.txt", content);
            }
            return path;
        }

        static void AddEntry(ZipOutputStream zip, string name, byte[] data)
        {
            zip.PutNextEntry(new ZipEntry(name) { Size = data.Length });
            zip.Write(data, 0, data.Length);
            zip.CloseEntry();
        }
    }
}
