/*
 * Tests the folder (d:), file (f:), zip (z:) and crypt (c:) job steps. Each test runs a small job
 * document against real files in a temporary folder, then checks the files and log lines left
 * behind. A test builds the source tree with Source and runs its steps through Run. It then
 * inspects the disk with System.IO and System.IO.Compression. Steps nest: an f:Create or f:Open
 * supplies a stream that an inner z: or c: step writes or reads. Names such as Data, digits and
 * mem become workspace nodes, which later steps reach through xs: paths like /digits.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Prisatro.Data;
using Xunit;

namespace Emergency.Tests
{
    public class FileJobTests
    {
        /// <summary>
        /// Every {tmp} is replaced by the folder path, so job text can name files without knowing
        /// where the folder is. A fresh empty Root workspace is used unless one is passed. The log
        /// is returned so the test can compare its lines.
        /// </summary>
        private static RecordingLog Run(string steps, TempFolder tmp, DataObject workspace = null)
        {
            RecordingLog log = new RecordingLog();
            Jobs.Run(steps.Replace("{tmp}", tmp.Path), workspace ?? new DataObject("Root", null, null), log);
            return log;
        }

        /// <summary>
        /// Adds every file under src recursively with no pattern, so skip.log is listed too. The
        /// first test's *.txt pattern excludes it.
        /// </summary>
        private const string OpenSource =
            "<d:Open Name='Data' Directory='{tmp}/src'><d:AddDirectory Path='.' Recursive='true' /></d:Open>";

        /// <summary>
        /// Two .txt files on two levels and one .log give both pattern filtering and recursion
        /// something to exclude or find.
        /// </summary>
        private static void Source(TempFolder tmp)
        {
            tmp.File("src/digits.txt", "123456789");
            tmp.File("src/sub/b.txt", "bee");
            tmp.File("src/skip.log", "log");
        }

        [Fact]
        public void FolderAndFileSteps()
        {
            using (TempFolder tmp = new TempFolder())
            {
                Source(tmp);
                // *.txt with Recursive finds digits.txt and sub/b.txt but not skip.log, which
                // gives "2 files". The Memory file is opened twice, so the second f:Open reads the
                // same content again after the first ended. Its Size exceeds 100 because a zip's
                // local header, central directory and end record surround the nine packed bytes.
                // digits is packed into both zips before f:Delete removes it through Base;
                // skip.log is removed through a plain Path.
                RecordingLog log = Run(
                    "<d:Open Name='Data' Directory='{tmp}/src'><d:AddDirectory Path='.' Pattern='*.txt' Recursive='true' /></d:Open>" +
                    "<Log Format='{1} files' A1='xe:count(/Data/*)' />" +
                    "<f:Open Name='digits' Path='{tmp}/src/digits.txt'><f:Crc32 /></f:Open>" +
                    "<Log Format='crc {1}' A1='xs:/digits/@Crc32' />" +
                    "<f:Create Name='mem' Path='Memory'><z:Create Name='zip'><z:AddFile File='xs:/digits' /></z:Create></f:Create>" +
                    "<f:Open Base='xs:/mem'><f:Crc32 /></f:Open>" +
                    "<f:Open Base='xs:/mem'><f:Crc32 /></f:Open>" +
                    "<Log Format='memory {1}' A1='xe:/mem/@Size &gt; 100' />" +
                    "<f:Create Name='new' Path='{tmp}/new.zip'><z:Create Name='zip'><z:AddFile File='xs:/digits' /></z:Create></f:Create>" +
                    "<f:Delete Base='xs:/digits' />" +
                    "<f:Delete Path='{tmp}/src/skip.log' />",
                    tmp);

                // String concatenation formats the unsigned constant in decimal, so the Crc32
                // attribute must log as a decimal number.
                Assert.Equal(new[] { "2 files", "crc " + 0xCBF43926u, "memory True" }, log.Lines);
                Assert.False(File.Exists(Path.Combine(tmp.Path, "src/digits.txt")));
                Assert.False(File.Exists(Path.Combine(tmp.Path, "src/skip.log")));
                using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(tmp.Path, "new.zip")))
                {
                    // The entry name holds only the file name, not the folder the file was opened
                    // from.
                    Assert.Equal("digits.txt", zip.Entries.Single().FullName);
                }
            }
        }

        [Fact]
        public void CreatingOverALongerFileLeavesNoOldTail()
        {
            using (TempFolder tmp = new TempFolder())
            {
                // The existing file is 100000 bytes, far larger than the small zip that f:Create
                // writes over it.
                string path = tmp.File("old.zip", new string('x', 100000));
                Source(tmp);
                // The filter picks only b.txt from the recursive listing of src.
                Run(OpenSource + "<f:Create Name='new' Path='{tmp}/old.zip'><z:Create Name='zip'><z:AddFile File='xs:/Data/*[@FileName=\"b.txt\"]' /></z:Create></f:Create>", tmp);

                // A length under 1000 shows the file was cut to the new content. Otherwise the old
                // x bytes would follow the zip's end record, which readers search for from the end
                // of the file.
                Assert.True(new FileInfo(path).Length < 1000);
                using (ZipArchive zip = ZipFile.OpenRead(path))
                {
                    Assert.Equal("b.txt", zip.Entries.Single().FullName);
                }
            }
        }

        [Fact]
        public void ZipStepsPackAFolderAndExtractIt()
        {
            using (TempFolder tmp = new TempFolder())
            {
                Source(tmp);
                // A name with a percent sign and braces must pass through packing and extraction
                // as literal characters.
                tmp.File("src/sub/50% ver{2}.txt", "odd");
                // AddFolder stores entries under the folder name, which is why files come out
                // below all/src. LoadCentralDirectory lists the entries as children of
                // archive2/zip, so Extract can select one by @FileName.
                Run(OpenSource +
                    "<f:Create Name='archive' Path='{tmp}/data.zip'><z:Create Name='zip'><z:AddFolder Folder='xs:/Data' /></z:Create></f:Create>" +
                    "<f:Open Name='archive2' Path='{tmp}/data.zip'><z:Open Name='zip' LoadCentralDirectory='true'>" +
                    "  <z:Extract Base='xs:/archive2/zip/*[@FileName=\"b.txt\"]' TargetDirectory='{tmp}/one' />" +
                    "  <z:ExtractAll TargetDirectory='{tmp}/all' />" +
                    "</z:Open></f:Open>",
                    tmp);

                // Adding five to the length strips the temp path plus "/one/", leaving the path
                // under the target. Extract keeps the entry's full path, so exactly one file lands
                // there.
                Assert.Equal(new[] { "src/sub/b.txt" }, Directory.GetFiles(Path.Combine(tmp.Path, "one"), "*", SearchOption.AllDirectories).Select(f => f.Substring(tmp.Path.Length + 5)));
                Assert.Equal("123456789", File.ReadAllText(Path.Combine(tmp.Path, "all/src/digits.txt")));
                Assert.Equal("bee", File.ReadAllText(Path.Combine(tmp.Path, "all/src/sub/b.txt")));
                Assert.Equal("odd", File.ReadAllText(Path.Combine(tmp.Path, "all/src/sub/50% ver{2}.txt")));
            }
        }

        [Fact]
        public void ZipEntriesOutsideTheTargetAreRefused()
        {
            using (TempFolder tmp = new TempFolder())
            {
                // Writes the archive directly with System.IO.Compression, with an entry named
                // ../evil.txt that climbs one level above the extraction target.
                using (ZipArchive zip = ZipFile.Open(Path.Combine(tmp.Path, "evil.zip"), ZipArchiveMode.Create))
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry("../evil.txt").Open()))
                    {
                        writer.Write("evil");
                    }
                }
                // Both ExtractAll and Extract of a selected entry must throw IOException.
                // //ZipFile selects the listed entries wherever they sit under the opened zip.
                Assert.Throws<IOException>(() => Run(
                    "<f:Open Name='archive' Path='{tmp}/evil.zip'><z:Open Name='zip' LoadCentralDirectory='true'><z:ExtractAll TargetDirectory='{tmp}/out' /></z:Open></f:Open>", tmp));
                Assert.Throws<IOException>(() => Run(
                    "<f:Open Name='archive' Path='{tmp}/evil.zip'><z:Open Name='zip' LoadCentralDirectory='true'><z:Extract Base='xs://ZipFile' TargetDirectory='{tmp}/out' /></z:Open></f:Open>", tmp));
                // Had the climb been followed, evil.txt would land in the temp folder itself,
                // beside out.
                Assert.False(File.Exists(Path.Combine(tmp.Path, "evil.txt")));
            }
        }

        /// <summary>
        /// Three cases: an encrypted file on disk, the same with a CachePath, and an in-memory
        /// file. Writing nests f, then c, then z, so the zip bytes pass through encryption before
        /// reaching the file. Reading unwraps them in the same order.
        /// </summary>
        [Theory]
        [InlineData("{tmp}/data.sync", "")]
        [InlineData("{tmp}/data.sync", "CachePath='{tmp}/cache'")]
        [InlineData("Memory", "")]
        public void CryptStepsEncryptAZipAndDecryptItBack(string path, string cache)
        {
            using (TempFolder tmp = new TempFolder())
            {
                Source(tmp);
                // A Memory file has no path to reopen, so the second f:Open reaches it through the
                // encrypted node. A disk file is opened again by Path under the new name again.
                string file = (path == "Memory") ? "Base='xs:/encrypted'" : "Name='again' Path='" + path + "'";
                Run(OpenSource +
                    "<f:Create Name='encrypted' Path='" + path + "'><c:Create Name='crypt' Algorithm='Sync' " + cache + "><z:Create Name='zip'>" +
                    "  <z:AddFile File='xs:/Data/*[@FileName=\"digits.txt\"]' />" +
                    "</z:Create></c:Create></f:Create>" +
                    "<f:Open " + file + "><c:Open Name='plain' Algorithm='Sync' " + cache + "><z:Open Name='zip' LoadCentralDirectory='true'>" +
                    "  <z:ExtractAll TargetDirectory='{tmp}/out' />" +
                    "</z:Open></c:Open></f:Open>",
                    tmp);

                Assert.Equal("123456789", File.ReadAllText(Path.Combine(tmp.Path, "out/digits.txt")));
                // No cache folder may remain after the job, whether or not CachePath was given.
                Assert.False(File.Exists(Path.Combine(tmp.Path, "cache")));
                if (path != "Memory")
                {
                    byte[] encrypted = File.ReadAllBytes(Path.Combine(tmp.Path, "data.sync"));
                    // A zip file starts with the bytes "PK", so encrypted output must not start
                    // with them.
                    Assert.False(encrypted[0] == 'P' && encrypted[1] == 'K');
                }
            }
        }
    }
}
