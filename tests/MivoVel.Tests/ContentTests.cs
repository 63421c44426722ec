using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using MivoVel.Engine.Content;
using Xunit;

namespace MivoVel.Tests
{
    public class ContentTests
    {
        static string WriteZip(string path, string manifest, string entryName)
        {
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(path)))
            {
                foreach (string[] entry in new[] { new[] { "Manifest.xml", manifest }, new[] { entryName, "data" } })
                {
                    byte[] data = Encoding.UTF8.GetBytes(entry[1]);
                    zip.PutNextEntry(new ZipEntry(entry[0]) { Size = data.Length });
                    zip.Write(data, 0, data.Length);
                }
            }
            return path;
        }

        [Fact]
        public void PackageNeedingNewerGameVersionIsDetected()
        {
            string folder = TestDirs.New();
            string dazip = WriteZip(Path.Combine(folder, "newer.dazip"),
                "<Manifest Type=\"AddIn\"><AddInsList><AddInItem UID=\"u\"><GameVersion>1.5</GameVersion>" +
                "<FileList><Folder src=\"addins\" Type=\"AddIn\"/></FileList></AddInItem></AddInsList></Manifest>",
                "Contents/addins/u/a.txt");
            InstallInfo info = new ContentInstaller(folder).GetInstallInfo(dazip);

            Assert.Equal(InstallInfo.eErrors.ERR_NONE, info.Error);
            Assert.Equal("1.5", info.GameVersionRequired);
            bool valid;
            Assert.Equal(1, InstallInfo.IsVersionGreater(info.GameVersionRequired, "1.0", out valid));
            Assert.True(valid);
            Assert.Equal(0, InstallInfo.IsVersionGreater("1.5", "1.5", out valid));
            Assert.Equal(-1, InstallInfo.IsVersionGreater("1.5", "1.10", out valid));
        }

        [Fact]
        public void ExtractionRefusesEntryOutsideItsFolder()
        {
            string myDocs = TestDirs.New();
            string dazip = WriteZip(Path.Combine(TestDirs.New(), "evil.dazip"),
                "<Manifest Type=\"AddIn\"><AddInsList/></Manifest>", "../../escape.txt");
            ContentInstaller installer = new ContentInstaller(myDocs);

            Assert.False(installer.ExtractContent(installer.GetInstallInfo(dazip)));
            Assert.False(File.Exists(Path.Combine(myDocs, "escape.txt")));
            Assert.False(File.Exists(Path.Combine(myDocs, "temp", "escape.txt")));
        }
    }
}
