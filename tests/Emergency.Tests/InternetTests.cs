/*
 * Runs the device's Internet upload and download end to end against an UpdateServer.Server on a
 * free local port, made the process-wide default web proxy. The constructor and Dispose bracket
 * each test. They start and stop the server, swap WebRequest.DefaultWebProxy and restore the
 * earlier one, and create the /RamDisk and /Temp folders the program uses. Run hooks
 * Emergency.StatusUpdate and answers message boxes while an action runs, returning the box texts.
 * Tests then inspect the server's uploads folder or the files a download wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using Prisatro.Tools;
using Xunit;

namespace Emergency.Tests
{
    /// <summary>
    /// Internet Upload and Download against the update server's stand-in, reached through a proxy
    /// setting as the program reaches it through http_proxy.
    /// </summary>
    public class InternetTests : IDisposable
    {
        private readonly TempFolder tmp = new TempFolder();
        private readonly UpdateServer.Server server;
        /// <summary>
        /// Captured when the field initializes, before the constructor replaces it, so Dispose can
        /// put the earlier proxy back.
        /// </summary>
        private readonly IWebProxy programProxy = WebRequest.DefaultWebProxy;

        public InternetTests()
        {
            int port = Local.FreePort();
            server = new UpdateServer.Server(port, Path.Combine(tmp.Path, "server"));
            server.Start();
            // As a proxy, the local server receives the program's HTTP requests whatever host
            // their URLs name.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            Directory.CreateDirectory("/RamDisk");
            Directory.CreateDirectory("/Temp");
            Client.MainForm = new Form1();
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = programProxy;
            server.Stop();
            tmp.Dispose();
        }

        /// <summary>
        /// Company, CustomerId and ImageDate are set on the device; CustomerId INVALID reappears
        /// later as an upload header. Each call makes a new NetworkElement, which the tests stop in
        /// their finally blocks.
        /// </summary>
        private Emergency NewEmergency(string serialnumber)
        {
            Emergency emergency = EmergencyTests.NewEmergency(serialnumber, tmp);
            emergency.Device.SetAttribute("Company", "Unknown");
            emergency.Device.SetAttribute("CustomerId", "INVALID");
            emergency.Device.SetAttribute("ImageDate", "0001-01-01");
            emergency.Network = new NetworkElement("Network", null);
            return emergency;
        }

        /// <summary>
        /// The handler is removed in finally, so a failing action does not leave the static event
        /// adding to this list in later tests. MessageBoxes is disposed before the texts are used,
        /// which stops its answering thread.
        /// </summary>
        private static List<string> Run(Action function, List<string> status)
        {
            Emergency.StatusUpdate += status.Add;
            try
            {
                using (MessageBoxes boxes = new MessageBoxes())
                {
                    function();
                    return boxes.Texts;
                }
            }
            finally
            {
                Emergency.StatusUpdate -= status.Add;
            }
        }

        [Fact]
        public void UploadSendsTheEncryptedPartsWithTheirHeaders()
        {
            // Clears parts left by earlier runs so only this run's parts are counted.
            foreach (string part in Directory.GetFiles("/RamDisk"))
            {
                File.Delete(part);
            }
            // Two more parts in the RAM disk, so that more requests than connections go out.
            File.WriteAllText("/RamDisk/SNUP_emergency_8.sync", "8");
            File.WriteAllText("/RamDisk/SNUP_emergency_9.sync", "9");
            // This configuration gives Company ACME and Version 7, which the upload must send as
            // TourCfg- headers.
            string tourConfig = "/Storage Card/Programs/VPScan/VPScan.exe.xfg";
            Directory.CreateDirectory(Path.GetDirectoryName(tourConfig));
            File.WriteAllText(tourConfig, "<configuration><configSections><sectionGroup name='applicationSettings'>" +
                "<section name='TourConfiguration' type='Tour.TourConfiguration, Tour' /></sectionGroup></configSections>" +
                "<applicationSettings><TourConfiguration Company='ACME' Name='North' Version='7' /></applicationSettings></configuration>");
            Emergency emergency = NewEmergency("SNUP");
            List<string> status = new List<string>();
            List<string> boxes;
            try
            {
                boxes = Run(emergency.DoInternetUpload, status);
            }
            finally
            {
                // Shared machine folders are cleaned even when the upload throws.
                emergency.Network.Stop();
                File.Delete(tourConfig);
                File.Delete("/RamDisk/SNUP_emergency_8.sync");
                File.Delete("/RamDisk/SNUP_emergency_9.sync");
            }

            Assert.Equal("Upload OK\r\n\r\nShutdown next\r\nPress ENTER", boxes.Last());
            Assert.Contains("Network: WiFiInternetProtocolRunning\r\n", status);
            // Exactly one upload folder exists for SNUP, holding three parts: the two one-byte
            // files plus the packed one. The packed part is the only one longer than a byte.
            string upload = Directory.GetDirectories(Path.Combine(tmp.Path, "server/uploads/SNUP")).Single();
            string[] parts = Directory.GetFiles(upload, "*.sync");
            Assert.Equal(3, parts.Length);
            string packed = parts.Single(part => new FileInfo(part).Length > 1);
            // The decrypted zip maps stored paths to contents; w.txt's text shows the work folder
            // under tmp was packed.
            Dictionary<string, string> files = EmergencyTests.DecryptZip(packed);
            Assert.Equal(3, files.Count);
            Assert.Equal("work w", files[Path.Combine(tmp.Path, "Storage Card/Work/w.txt")]);
            // Headers are stored in a .txt file beside the part, with the same name.
            string[] headers = File.ReadAllLines(Path.ChangeExtension(packed, ".txt"));
            Assert.Contains("TourCfg-Company: ACME", headers);
            Assert.Contains("TourCfg-Version: 7", headers);
            Assert.Contains("CustomerId: INVALID", headers);
        }

        [Fact]
        public void DownloadAppliesTheDevicesUpdate()
        {
            Emergency emergency = NewEmergency("SNDL");
            List<string> status = new List<string>();
            try
            {
                // The server has no update for SNDL yet, so the first download reports that there
                // is nothing to do.
                Assert.Equal("INFO:\r\nNo Update found, nothing to do\r\nShutdown", Run(emergency.DoInternetDownload, status).Last());

                MemoryStream zip = new MemoryStream();
                // leaveOpen keeps the MemoryStream usable after the archive is disposed, which
                // writes its central directory.
                using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                {
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry("Temp/download-test/program.txt").Open()))
                    {
                        writer.Write("downloaded version");
                    }
                }
                // Rewinds so Encrypt reads the zip from its first byte.
                zip.Position = 0;
                Directory.CreateDirectory(Path.Combine(tmp.Path, "server/updates"));
                // The update file is named after the device's serial number.
                using (FileStream update = File.Create(Path.Combine(tmp.Path, "server/updates/SNDL.sync")))
                {
                    new Crypt(CryptAlgorithm.Sync).Encrypt(zip, update);
                }
                Assert.StartsWith("Congratulations:", Run(emergency.DoInternetDownload, status).Last());
                // The entry path Temp/download-test/program.txt lands under the root, at
                // /Temp/download-test.
                Assert.Equal("downloaded version", File.ReadAllText("/Temp/download-test/program.txt"));
            }
            finally
            {
                emergency.Network.Stop();
                // Removes /RamDisk/update.sync and the extracted folder, so a later run starts
                // from the same state.
                File.Delete("/RamDisk/update.sync");
                if (Directory.Exists("/Temp/download-test"))
                {
                    Directory.Delete("/Temp/download-test", true);
                }
            }
        }
    }
}
