/*
 * Tests Emergency's USB export, the size it picks for parts, and the client's start form.
 * NewEmergency sets up an Emergency over a temporary Storage Card with two data files and one work
 * file. DecryptZip undoes the export by decrypting with the Sync algorithm and then reading the
 * zip. The constructor creates /RamDisk and /Temp, where the export writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using Prisatro.Data;
using Prisatro.Tools;
using Xunit;

namespace Emergency.Tests
{
    /// <summary>
    /// The program on this machine: \RamDisk and \Temp are /RamDisk and /Temp (MONO_IOMAP=all).
    /// </summary>
    public class EmergencyTests
    {
        /// <summary>
        /// Collects StatusUpdate messages. The handler is removed in finally because the event is
        /// static and outlives the test.
        /// </summary>
        private readonly List<string> status = new List<string>();

        public EmergencyTests()
        {
            Directory.CreateDirectory("/RamDisk");
            Directory.CreateDirectory("/Temp");
        }

        internal static Emergency NewEmergency(string serialnumber, TempFolder tmp)
        {
            Emergency emergency = new Emergency();
            emergency.Device = new DataObject("Device", null, null);
            emergency.Device.SetAttribute("Serialnumber", serialnumber);
            emergency.DataDir = Path.Combine(tmp.Path, "Storage Card/Data");
            emergency.WorkDir = Path.Combine(tmp.Path, "Storage Card/Work");
            tmp.File("Storage Card/Data/a.txt", "data a");
            tmp.File("Storage Card/Data/sub/b.txt", "data b");
            tmp.File("Storage Card/Work/w.txt", "work w");
            return emergency;
        }

        internal static Dictionary<string, string> DecryptZip(string path)
        {
            MemoryStream zip = new MemoryStream();
            using (FileStream encrypted = File.OpenRead(path))
            {
                new Crypt(CryptAlgorithm.Sync).Decrypt(encrypted, zip);
            }
            using (ZipArchive archive = new ZipArchive(zip))
            {
                // Entry names lack the leading slash. Adding "/" makes them equal to the absolute
                // temporary paths the test looks up.
                return archive.Entries.ToDictionary(e => "/" + e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
            }
        }

        [Fact]
        public void UsbPacksTheDataAndWorkFilesIntoEncryptedParts()
        {
            using (TempFolder tmp = new TempFolder())
            {
                Emergency emergency = NewEmergency("SNUSB", tmp);
                // A folder that cannot be listed: MONO_IOMAP reads the backslash in its name as a
                // separator. Its siblings are packed all the same.
                string damaged = Path.Combine(tmp.Path, "Storage Card/Data/da\\maged");
                // Made with the mkdir program so the backslash stays part of the folder name.
                System.Diagnostics.Process.Start("mkdir", "\"" + damaged + "\"").WaitForExit();
                Emergency.StatusUpdate += status.Add;
                try
                {
                    Assert.True(emergency.DoUsb());
                }
                finally
                {
                    Emergency.StatusUpdate -= status.Add;
                    System.Diagnostics.Process.Start("rmdir", "\"" + damaged + "\"").WaitForExit();
                }

                // All three small files are expected in part 0. The part is deleted after reading
                // because /RamDisk is shared with other tests.
                string part = "/RamDisk/SNUSB_emergency_0.sync";
                Dictionary<string, string> files = DecryptZip(part);
                File.Delete(part);
                Assert.Equal("data a", files[Path.Combine(tmp.Path, "Storage Card/Data/a.txt")]);
                Assert.Equal("data b", files[Path.Combine(tmp.Path, "Storage Card/Data/sub/b.txt")]);
                Assert.Equal("work w", files[Path.Combine(tmp.Path, "Storage Card/Work/w.txt")]);
                // Exactly three files: the damaged folder adds nothing.
                Assert.Equal(3, files.Count);
                Assert.Contains("Finished\r\n", status);
                Assert.Contains("W: Directory " + damaged + " damaged! Skipped!\r\n", status);
                // No emergency_* files may be left behind in /Temp.
                Assert.Empty(Directory.GetFiles("/Temp", "emergency_*"));
            }
        }

        [Fact]
        public void PartsKeepTheSparePercentageOfTheFreeSpace()
        {
            MethodInfo getPartsize = typeof(Emergency).GetMethod("GetPartsize", BindingFlags.NonPublic | BindingFlags.Static);
            // With 10 % spare, 5,000,000 leaves 4,500,000, which is above the 4,194,304 limit; the
            // expected 2,250,000 is that amount split into two equal parts. With 0 % spare,
            // 4,000,000 is within the limit and comes back unchanged.
            Assert.Equal(2250000L, getPartsize.Invoke(null, new object[] { 5000000L, 10, 4194304L }));
            Assert.Equal(4000000L, getPartsize.Invoke(null, new object[] { 4000000L, 0, 4194304L }));
        }

        [Fact]
        public void StartShowsTheFourFunctions()
        {
            int result = -1;
            // HandleMain runs on an STA thread, as WinForms requires. The loop then waits up to 10
            // s for the form's handle.
            Thread main = new Thread(() => { result = Client.HandleMain(); });
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            for (int i = 0; i < 100 && (Client.MainForm == null || !Client.MainForm.IsHandleCreated); i++)
            {
                Thread.Sleep(100);
            }
            Form1 form = Client.MainForm;
            // Invoke reads the form's properties on its own UI thread.
            int functions = (int)form.Invoke(new Func<int>(() => form.FunctionCount));
            bool selectable = (bool)form.Invoke(new Func<bool>(() => form.CanSelectFunction));
            form.CloseForm();
            Assert.True(main.Join(10000));
            // The event is static, so the form's handler is removed once the form has closed.
            Emergency.StatusUpdate -= form.UpdateLog;

            Assert.Equal(4, functions);
            Assert.True(selectable);
            Assert.Equal(0, result);
            Assert.False(Client._keepalive);
        }
    }
}
