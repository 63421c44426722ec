/*
 * Tests the content installer against small .dazip archives built on the fly. WriteZip writes a
 * manifest plus one data entry, GetInstallInfo reads the package, and ExtractContent has to
 * succeed before InstallContent. The tests check version comparison on the manifest's GameVersion.
 * They also check that an entry name or a manifest folder climbing out with ".." leaves files
 * outside the install folders untouched.
 */
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using MivoVel.Engine.Content;
using Xunit;

namespace MivoVel.Tests
{
    public class ContentTests
    {
        /// <summary>
        /// Manifest.xml is always the first entry, and the given entry holds the four bytes of
        /// "data". Each entry's Size is set before its bytes are written. The method returns path
        /// so a call can be used inline as an argument.
        /// </summary>
        static string WriteZip(string path, string manifest, string entryName)
        {
            // Disposing the ZipOutputStream finishes the archive and closes the file stream it
            // wraps.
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
            // IsVersionGreater returns 1, 0 or -1 and reports through valid whether the strings
            // parsed.
            Assert.Equal(1, InstallInfo.IsVersionGreater(info.GameVersionRequired, "1.0", out valid));
            Assert.True(valid);
            Assert.Equal(0, InstallInfo.IsVersionGreater("1.5", "1.5", out valid));
            // "1.5" against "1.10" gives -1, so the parts are not compared as plain text, which
            // would rank "1.5" higher.
            Assert.Equal(-1, InstallInfo.IsVersionGreater("1.5", "1.10", out valid));
        }

        [Fact]
        public void ExtractionRefusesEntryOutsideItsFolder()
        {
            string myDocs = TestDirs.New();
            // The package sits in its own folder apart from myDocs. Any escape.txt that turns up
            // in myDocs or its temp folder can only come from the entry name "../../escape.txt".
            string dazip = WriteZip(Path.Combine(TestDirs.New(), "evil.dazip"),
                "<Manifest Type=\"AddIn\"><AddInsList/></Manifest>", "../../escape.txt");
            ContentInstaller installer = new ContentInstaller(myDocs);

            // One bad entry makes extraction of the whole package report failure.
            Assert.False(installer.ExtractContent(installer.GetInstallInfo(dazip)));
            Assert.False(File.Exists(Path.Combine(myDocs, "escape.txt")));
            Assert.False(File.Exists(Path.Combine(myDocs, "temp", "escape.txt")));
        }

        [Fact]
        public void InstallNeedsTheExtractionAndKeepsToItsFolders()
        {
            string myDocs = TestDirs.New();
            Directory.CreateDirectory(Path.Combine(myDocs, "Settings"));
            File.WriteAllText(Path.Combine(myDocs, "Settings", "keep.txt"), "keep");
            ContentInstaller installer = new ContentInstaller(myDocs);

            // Not extracted first: nothing is installed and the package stays
            string dazip = TestDirs.MakeDazip(TestDirs.New(), "unextracted");
            // InstallContent on info that was never extracted fails, and the package file is still
            // there afterwards.
            Assert.False(installer.InstallContent(installer.GetInstallInfo(dazip), true));
            Assert.True(File.Exists(dazip));

            // This manifest's Folder src climbs three levels up toward Settings.
            string upward = WriteZip(Path.Combine(TestDirs.New(), "upward.dazip"),
                "<Manifest Type=\"AddIn\"><AddInsList><AddInItem UID=\"upward\"><Version>1.0</Version>" +
                "<FileList><Folder src=\"../../../Settings\" Type=\"AddIn\"/></FileList></AddInItem></AddInsList></Manifest>",
                "Contents/addins/a.txt");
            InstallInfo info = installer.GetInstallInfo(upward);
            // Extraction succeeds because the entry name itself is harmless. Only the install step
            // meets the "../../../Settings" folder, and it must refuse it and leave keep.txt in
            // place.
            Assert.True(installer.ExtractContent(info));
            Assert.False(installer.InstallContent(info, true));
            Assert.True(File.Exists(Path.Combine(myDocs, "Settings", "keep.txt")));
        }
    }
}
