/*
 * Packs the newest files from the data and work directories into encrypted, size-capped parts on
 * the RAM disk, then either leaves them there (USB path) or sends each one by HTTP PUT; in the
 * other direction it downloads an encrypted update package, decrypts and extracts it, and starts
 * an update program if one arrives. CalculateSpace derives a part size and a part limit from the
 * RAM disk's free space, GetFilesOrdered builds a newest-first file list, and
 * CreateAndEncryptZipfiles turns that list into parts. Progress text goes out through the static
 * StatusUpdate event, which the internet paths raise directly, so they expect a handler to be
 * attached. The Device and Network fields must be set before either internet method runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Diagnostics;
using Prisatro.Application.Config;
using Prisatro.Tools;
using System.Windows.Forms;
using Prisatro.Data;
using System.Net;
using System.Globalization;
using DataObject = Prisatro.Data.DataObject;

namespace Emergency
{
    /// <summary>
    /// Holds the directories to scan, the device description used for request headers and the
    /// network element whose connection the internet methods wait for.
    /// </summary>
    class Emergency
    {
        /// <summary>
        /// Root of the RAM disk: encrypted parts are written here, its free space sizes the parts,
        /// and the upload sends every file found in it.
        /// </summary>
        const string TargetDisk = @"\RamDisk";
        /// <summary>
        /// A part is named serial number + "_" + this prefix + part index + TargetEnding, all
        /// inside TargetDisk.
        /// </summary>
        const string TargetFile = "emergency_";
        const string TargetEnding = ".sync";

        public string BaseDir;
        public string DataDir;
        public string WorkDir;

        /// <summary>
        /// Temporary zip for the part being built, suffixed with the part index; it is deleted once
        /// its encrypted copy exists.
        /// </summary>
        const string TempFile = @"\Temp\emergency_";
        const string TempEnding = ".zip";

        /// <summary>
        /// When set, CreateAndEncryptZipfiles reports each file name as it is added.
        /// </summary>
        public bool Verbose;

        /// <summary>
        /// Set by DoUpdate only when the extracted package contained an update program that was
        /// then started.
        /// </summary>
        public bool HasUpdateExe;

        public DataObject Device;
        public NetworkElement Network;

        public delegate void StatusUpdateEventHandler(string text);
        /// <summary>
        /// Static, so every instance and the static file-listing helpers report through the same
        /// handlers.
        /// </summary>
        public static event StatusUpdateEventHandler StatusUpdate;

        /// <summary>
        /// Fills the three directory fields with fixed defaults; they are public, so a caller can
        /// replace them before use.
        /// </summary>
        public Emergency()
        {
            BaseDir = @"c:\Users\user\source\repos\Emergency\bin\Emergency.Desktop.VS2017.Debug\Test\";
            DataDir = @"c:\Users\user\source\repos\Emergency\bin\Emergency.Desktop.VS2017.Debug\Test\Storage Card\Data";
            WorkDir = @"c:\Users\user\source\repos\Emergency\bin\Emergency.Desktop.VS2017.Debug\Test\Storage Card\Work";
        }

        /// <summary>
        /// Asks for confirmation, lets the network connect, waits for internet, packs the files
        /// into parts and PUTs each part with device headers.
        /// </summary>
        public void DoInternetUpload()
        {
            // Reported by the outer catch to show how far the upload got: 0 before confirmation, 1
            // while connecting and packing, 3 during the upload, 7 after it.
            int step = 0;

            try
            {
                StatusUpdate("Connecting to the Internet, max 1 minute\r\n");

                if(MessageBox.Show(string.Format("Upload Data to Internet?\r\nMobile Phone ready?"), "Data Upload", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) ==DialogResult.No)
                {
                    Client.MainForm.CloseForm();
                    return;
                }
               
                step = 1;
                // Allows the connection first, because the loop below only observes HasInternet
                // and never connects by itself.
                Network.AllowConnect = true;
                MessageBox.Show(String.Format("ATTENTION: Compressing Files and Upload can take serveral minutes according your Internet connection!!\r\n\r\nPress ENTER"));

                int i;
                // Polls once a second for up to 60 tries, so the wait is about one minute at most
                // and ends early once internet is reported.
                for (i = 0; i < 60; i++)
                {
                    System.Threading.Thread.Sleep(1000);
                    if (Network.HasInternet)
                    {
                        break;
                    }
                }

                // Checked again after the loop; the throw reaches the outer catch, which reports
                // step 1.
                if (!Network.HasInternet)
                {
                    MessageBox.Show(String.Format("Error Internet Connection\r\nPress ENTER"));
                    throw new Exception();
                }

                StatusUpdate("Network: "+Network.Status+"\r\n");

                StatusUpdate("Compressing files will take minutes\r\n");

                long partsize;
                int maxcount;
                // Must run before packing, since it supplies the part size and the part limit
                // CreateAndEncryptZipfiles obeys.
                CalculateSpace(out partsize, out maxcount);
 
                if (StatusUpdate != null)
                {
                    StatusUpdate("Gathering file list...\r\n");
                }
                // Newest first, so when the part limit or free space ends packing early, the
                // oldest files are the ones left out.
                string[] orderred = GetFilesOrdered(DataDir, WorkDir);
                if (orderred.Length == 0)
                {
                    MessageBox.Show("No files found!\r\nShutdown now!");
                    Client.MainForm.CloseForm();
                    return;
                }

                // Leaves the encrypted parts on TargetDisk, where the loop below picks them up.
                CreateAndEncryptZipfiles(orderred, partsize, maxcount);

                StatusUpdate("Upload Files...\r\n");

                step = 2;
                step = 3;

                string snr = Device.GetAttribute("Serialnumber").StringValue;

                string company = Device.GetAttribute("Company").StringValue;
                string customerid = Device.GetAttribute("CustomerId").StringValue;
                string imagedate = Device.GetAttribute("ImageDate").StringValue;

                string cfgcompany = null;
                string cfgname = null;
                string cfgversion = null;

                bool hastourcfg = false;
                // Built once, so every part of this upload carries the same TimeStamp header.
                string timestamp = DateTime.Now.ToString("ddMMyy-HHmmss");

                int part = 0;

                try
                {
                    // Any failure here leaves the tour values unset; hastourcfg turns true as soon
                    // as the node is obtained, so a failure on a later attribute leaves that value
                    // null while the headers are still sent.
                    XmlConfig cfg = new XmlConfig();
                    cfg.Load(@"\Storage Card\Programs\VPScan\VPScan.exe.xfg");

                    // Send TourCfg
                    System.Xml.XmlNode tourConfig = cfg.GetXml("Tour.TourConfiguration", "applicationSettings/TourConfiguration");
                    hastourcfg = true;
                    cfgcompany = tourConfig.SelectSingleNode("@Company").Value;
                    cfgname = tourConfig.SelectSingleNode("@Name").Value;
                    cfgversion = tourConfig.SelectSingleNode("@Version").Value;
                }
                catch
                {
                }

                HttpWebRequest req = null;

                try
                {
                    // Lists every file on TargetDisk, not only the parts just written; each file
                    // is opened only as the loop reaches it.
                    foreach (FileStream zipfile in from s in Directory.GetFiles(TargetDisk) select new FileStream(s, FileMode.Open))
                    {
                        // One PUT request per file, each carrying the full set of identification
                        // headers.
                        req = (HttpWebRequest)WebRequest.Create("http://updates.example/upload-vp/emergency/upload.php");
                        req.Method = "PUT";
                        req.Headers.Add("Snr", snr);
                        req.Headers.Add("Company", company);
                        req.Headers.Add("CustomerId", customerid);
                        req.Headers.Add("ImageDate", imagedate);
                        req.Headers.Add("TimeStamp", timestamp);
                        // Starts at 0 and rises after each body is sent, so parts are numbered in
                        // the order Directory.GetFiles returns them.
                        req.Headers.Add("Part", part.ToString(CultureInfo.InvariantCulture));

                        if (hastourcfg)
                        {
                            req.Headers.Add("TourCfg-Company", cfgcompany);
                            req.Headers.Add("TourCfg-Name", cfgname);
                            req.Headers.Add("TourCfg-Version", cfgversion);
                        }

                        Prisatro.Tools.CRC32 crc = new Prisatro.Tools.CRC32(Prisatro.Tools.CRC_POLYNOM.CRC32);
                        // The CRC reads the stream to its end, so the rewind is needed or the body
                        // copy below would send nothing; the value goes out as eight lowercase hex
                        // digits, e.g. 255 becomes "000000ff".
                        uint checksum = crc.GetFromStream(zipfile);
                        zipfile.Seek(0, SeekOrigin.Begin);
                        req.Headers.Add("Content-CRC", checksum.ToString("x8"));

                        // Set from the file length before the request stream is opened.
                        req.ContentLength = zipfile.Length;
                        req.ContentType = "application/octet-stream";

                        Stream s = req.GetRequestStream();
                        zipfile.CopyTo(s);
                        s.Close();
                        zipfile.Close();
                        part++;

                        HttpWebResponse resp;
                        try
                        {
                            // The body is already sent; the response decides whether the next part
                            // is tried.
                            resp = (HttpWebResponse)req.GetResponse();
                        }
                        catch (WebException ex)
                        {
                            HttpWebResponse errorResponse = (HttpWebResponse)ex.Response;
                            // A 404 gets a message of its own; every other error status is shown
                            // by its code, and either way the upload ends without sending the
                            // remaining parts.
                            if (errorResponse.StatusCode == HttpStatusCode.NotFound)
                            {
                                MessageBox.Show(String.Format("INFO:\r\nNo Update found, nothing to do\r\nShutdown"));
                            }
                            else
                            {
                                MessageBox.Show(String.Format("Error HttpResponse: {0}\r\nShutdown", errorResponse.StatusCode));
                            }
                            try
                            { req.Abort(); }
                            catch { }
                            Client.MainForm.CloseForm();
                            return;
                        }
                        catch
                        {
                            MessageBox.Show(String.Format("Abs Error HttpResponse\r\n"));
                            try
                            { req.Abort(); }
                            catch { }
                            Client.MainForm.CloseForm();
                            return;
                        }

                        // Only 201 Created counts as success; any other code ends the upload here.
                        if (resp.StatusCode != HttpStatusCode.Created)
                        {
                            MessageBox.Show(String.Format("Error HttpResponse: {0}\r\n", resp.StatusCode));
                            try
                            { req.Abort(); }
                            catch { }
                            Client.MainForm.CloseForm();
                            return;
                        }
                        resp.Close();
                    }
                }
                catch
                {
                    // Reached when opening a file or writing a body fails; the request is aborted
                    // and the rethrow makes the outer catch report step 3.
                    StatusUpdate("Error Webrequest Upload\r\n");

                    if (req != null)
                    { req.Abort(); }                    
                    throw new Exception();
                }

                step = 7;

                StatusUpdate("Finished\r\n");
                MessageBox.Show(String.Format("Upload OK\r\n\r\nShutdown next\r\nPress ENTER"));
                return;
            }
            catch
            {
                // The step number shows which stage failed; the finally block closes the main form
                // after every exit path, including the early returns.
                MessageBox.Show(String.Format("ERROR!!\r\nCompress and Upload failed, Step {0}\r\n\r\nShutdown next\r\nPress ENTER",step));
                return;
            }
            finally
            {
                Client.MainForm.CloseForm();
            }
        }

        /// <summary>
        /// Same confirmation and one-minute connection wait as the upload, then one GET whose body
        /// is saved to the RAM disk and handed to DoUpdate.
        /// </summary>
        public void DoInternetDownload()
        {
            // Reported by the outer catch: 1 while connecting, 3 while requesting, 4 after a 200
            // answer, 5 while writing, 6 while updating.
            int step = 0;

            try
            {
                StatusUpdate("Connecting to the Internet, max 1 minute\r\n");

                if(MessageBox.Show(string.Format("Download from Internet?\r\nMobile Phone ready?"), "Softwareupdate", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) ==DialogResult.No)
                {
                    Client.MainForm.CloseForm();
                    return;
                }
                
                step = 1;
                Network.AllowConnect = true;
                MessageBox.Show(String.Format("ATTENTION: Download can take serveral minutes according your Internet connection!!\r\n\r\nPress ENTER"));

                int i;
                for (i = 0; i < 60; i++)
                {
                    System.Threading.Thread.Sleep(1000);
                    if (Network.HasInternet)
                    {
                        break;
                    }
                }

                if (!Network.HasInternet)
                {
                    MessageBox.Show(String.Format("Error Internet Connection\r\nPress ENTER"));
                    throw new Exception();
                }

                StatusUpdate("Network: "+Network.Status+"\r\n");

                StatusUpdate("Download Files...\r\n");

                step = 2;

                step = 3;

                HttpWebRequest req = null;

                // Download Update-File and save to ram drive
                try
                {
                    // Device attributes identify the caller, so the server can choose the package
                    // for this device.
                    req = (HttpWebRequest)WebRequest.Create("http://updates.example/update-vp/emergency/update.php");
                    req.Method = "GET";
                    req.Headers.Add("Snr", Device.GetAttribute("Serialnumber").StringValue);
                    req.Headers.Add("Company", Device.GetAttribute("Company").StringValue);
                    req.Headers.Add("CustomerId", Device.GetAttribute("CustomerId").StringValue);
                    req.Headers.Add("ImageDate", Device.GetAttribute("ImageDate").StringValue);

                    HttpWebResponse answer;

                    try
                    {
                        // Headers are added one at a time, so if a later attribute fails, the
                        // headers added before it stay on the request.
                        XmlConfig cfg = new XmlConfig();
                        cfg.Load(@"\Storage Card\Programs\VPScan\VPScan.exe.xfg");

                        // Send TourCfg
                        System.Xml.XmlNode tourConfig = cfg.GetXml("Tour.TourConfiguration", "applicationSettings/TourConfiguration");

                        req.Headers.Add("TourCfg-Company", tourConfig.SelectSingleNode("@Company").Value);
                        req.Headers.Add("TourCfg-Name", tourConfig.SelectSingleNode("@Name").Value);
                        req.Headers.Add("TourCfg-Version", tourConfig.SelectSingleNode("@Version").Value);
                    }
                    catch
                    {
                    }

                    try
                    {
                        answer = (HttpWebResponse)req.GetResponse();
                    }
                    catch (WebException ex)
                    {
                        HttpWebResponse errorResponse = (HttpWebResponse)ex.Response;
                        // A 404 gets a message of its own; other error statuses are shown by code,
                        // then the request is aborted and the form closed.
                        if (errorResponse.StatusCode == HttpStatusCode.NotFound)
                        {
                            MessageBox.Show(String.Format("INFO:\r\nNo Update found, nothing to do\r\nShutdown"));
                        }
                        else
                        {
                            MessageBox.Show(String.Format("Error HttpResponse: {0}\r\nShutdown", errorResponse.StatusCode));
                        }
                        try
                        { req.Abort(); }
                        catch { }
                        Client.MainForm.CloseForm();
                        return;
                    }
                    catch (Exception)
                    {
                        MessageBox.Show(String.Format("Abs Error HttpResponse\r\n"));
                        try
                        { req.Abort(); }
                        catch { }
                        Client.MainForm.CloseForm();
                        return;
                    }

                    // Only 200 OK lets the body be saved; any other success code also ends the
                    // download.
                    if (answer.StatusCode != HttpStatusCode.OK)
                    {
                        MessageBox.Show(String.Format("Error HttpResponse: {0}\r\n", answer.StatusCode));
                        try
                        { req.Abort(); }
                        catch
                        {}
                        Client.MainForm.CloseForm();
                        return;
                    }

                    step = 4;
                    System.IO.Stream inStream = answer.GetResponseStream();
                    // With no stream nothing is written, and DoUpdate works with whatever
                    // update.sync is already on the RAM disk, if any.
                    if (inStream != null)
                    {
                        BinaryReader br = new BinaryReader(inStream);

                        // Open File on ram drive
                        FileStream BinWriter;
                        try
                        {
                            // FileMode.Create truncates an update.sync left from an earlier run.
                            BinWriter = new FileStream(@"\RamDisk\update.sync", FileMode.Create, FileAccess.Write, FileShare.None);
                        }
                        catch 
                        { 
                            StatusUpdate("Error Open Ram-File\r\n");
                            
                            br.Close();
                            throw new Exception();
                        }

                        BinaryWriter bw = new BinaryWriter(BinWriter);

                        step = 5;
                        byte[] pBuf;
                        // ReadBytes returns fewer than 1024 bytes only at the end of the stream,
                        // e.g. 2500 bytes are copied as 1024, 1024 and 452; a body that is an
                        // exact multiple ends with one empty read.
                        do
                        {
                            pBuf = br.ReadBytes(1024);
                            bw.Write(pBuf);
                        }
                        while (pBuf.Length == 1024);

                        bw.Close();
                        BinWriter.Close();
                        br.Close();
                    }
                }
                catch 
                {
                    StatusUpdate("Error Webrequest\r\n");

                    if (req != null)
                    { req.Abort(); }
                    throw new Exception();
                }

                StatusUpdate("Update Files\r\n");

                // Set before DoUpdate, so a failure in decrypting or extracting is reported as
                // step 6.
                step = 6;
                DoUpdate();

                StatusUpdate("Finished\r\n");
                MessageBox.Show(String.Format("Congratulations:\r\nDownload and copy OK\r\n\r\nShutdown next\r\nPress ENTER"));
            }
            catch
            {
                MessageBox.Show(String.Format("ERROR!!\r\nDownload and copy failed, Step {0}\r\n\r\nShutdown next\r\nPress ENTER",step));
            }

            // Outside the try, so it runs after both success and the error message; early returns
            // inside close the form themselves.
            Client.MainForm.CloseForm();
        }

        /// <summary>
        /// Same packing path as the upload without any network step; returns false when there are
        /// no files and true once the parts are on the RAM disk, and leaves the form open.
        /// </summary>
        public bool DoUsb()
        {
            long partsize;
            int maxcount;

            CalculateSpace(out partsize, out maxcount);
 
            if (StatusUpdate != null)
            {
                StatusUpdate("Gathering file list...\r\n");
            }
            string[] orderred = GetFilesOrdered(DataDir, WorkDir);
            if (orderred.Length == 0)
            {
                MessageBox.Show("No files found!\r\nShutdown now!");
                return false;
            }

            CreateAndEncryptZipfiles(orderred, partsize, maxcount);

            Form1.Activity = false;
            StatusUpdate("Finished\r\n");
            return true;
        }

        /// <summary>
        /// Adds files in list order to a temporary zip until it nears the part size, then encrypts
        /// it into a numbered part on TargetDisk and starts the next one, stopping at the part
        /// limit, at the last file, or when free space runs out.
        /// </summary>
        private void CreateAndEncryptZipfiles(IList<string> orderedlist, long partsize, int maxcount)
        {
            string snr = Device.GetAttribute("Serialnumber").StringValue;
            int current = 0;
            string zipname = TempFile + current + TempEnding;

            // One encryptor is reused for every part.
            Crypt crypt = new Crypt(CryptAlgorithm.Sync);
            ZipStorer zip = ZipStorer.Create(zipname, "");

            // The list must not be empty; both callers return before this when no files were
            // found.
            string lastfile = orderedlist[orderedlist.Count-1];

            if (StatusUpdate != null)
            {
                StatusUpdate("Compressing...\r\n");
            }
            foreach (string file in orderedlist)
            {
                 try
                {
                    // The entry name drops the first character of the path, e.g. a leading
                    // backslash, so entries are stored relative to the root.
                    zip.AddFile(ZipStorer.Compression.Deflate, file, file.Substring(1), "");

                    if (Verbose && StatusUpdate != null)
                    {
                        StatusUpdate("Compressing " + file.Substring(file.LastIndexOf('\\') + 1) + "\r\n");
                    }
                }
                catch 
                {
                    // A file that cannot be added is reported and skipped; the size check below
                    // still runs for it.
                    if (StatusUpdate != null)
                    {
                        StatusUpdate("W: File " + file + " damaged! Skipped!\r\n");
                    }
                }

                FileInfo fi = new FileInfo(zipname);
                // Keeps adding while the zip is under 90% of partsize, e.g. with partsize
                // 2,250,000 the part is closed once it reaches 2,025,000 bytes; the last file
                // always closes the part.
                if (fi.Length < partsize * 0.9 && file != lastfile)
                {
                    continue;
                }

                // Closing finishes the zip before its bytes are encrypted.
                zip.Close();
                // Compares with the size read before closing; when the RAM disk cannot hold the
                // part, packing stops and the temporary zip is removed below.
                if ((long)GetDriveFreeBytes(TargetDisk) < fi.Length)
                {
                    break;
                }

                FileStream inStream = new FileStream(zipname, FileMode.Open);
                FileStream outStream = new FileStream(TargetDisk + "\\" + snr + "_" + TargetFile + current + TargetEnding, FileMode.Create);
                // The part name starts with the device serial number, then TargetFile, the part
                // index and TargetEnding.
                crypt.Encrypt(inStream, outStream);
                inStream.Close();
                outStream.Close();
                File.Delete(zipname);

                current++;

                // Caps the parts at maxcount even if files remain, e.g. at 8 parts the ninth is
                // never started.
                if (current == maxcount)
                {
                    break;
                }

                if (file == lastfile)
                {
                    break;
                }

                // Each part gets its own temporary zip named by the new index.
                zipname = TempFile + current + TempEnding;
                zip = ZipStorer.Create(zipname, "");
            }

            // Removes the temporary zip left by an early stop; File.Delete does not throw when it
            // was already deleted above.
            File.Delete(zipname);
        }

        /// <summary>
        /// Asks the system for free space on the drive holding folderName, appending the trailing
        /// backslash the call expects.
        /// </summary>
        private static ulong GetDriveFreeBytes(string folderName)
        {
            if (string.IsNullOrEmpty(folderName))
            {
                throw new ArgumentNullException("folderName");
            }

            if (!folderName.EndsWith("\\"))
            {
                folderName = folderName + '\\';
            }

            ulong freeBytesAvailable;
            ulong totalNumberOfBytes;
            ulong totalNumberOfFreeBytes;

            if (NativeMethods.GetDiskFreeSpaceEx(folderName, out freeBytesAvailable, out totalNumberOfBytes, out totalNumberOfFreeBytes))
            {
                // The first value is the space available to the calling user, which can be less
                // than the drive's total free space.
                return freeBytesAvailable;
            }
            throw new Exception("Couldn't retrieve free space of drive " + folderName);
        }

        /// <summary>
        /// Reserves spareSpacePercent of freeSpace, then halves the rest until it is below
        /// preferredSize, e.g. 20,000,000 free with 10% spare gives 18,000,000, then 9,000,000,
        /// 4,500,000 and 2,250,000, which is returned for a preferred size of 4,194,304.
        /// </summary>
        private static long GetPartsize(long freeSpace, int spareSpacePercent, long preferredSize)
        {
            // Include x% of the datamass as spare space
            long avail = freeSpace * (100 - spareSpacePercent) / 100;

            // Calculate Partsize
            while (avail >= preferredSize)
            {
                // Halving keeps the result a power-of-two fraction of the usable space; a value
                // already below preferredSize is returned unchanged, and 0 stays 0.
                avail /= 2;
            }

            return avail;
        }

        /// <summary>
        /// Collects files from every given directory and returns their full paths, newest
        /// LastWriteTime first.
        /// </summary>
        private static string[] GetFilesOrdered(params string[] directories)
        {
            // Get Filelist
            List<FileInfo> filelist = new List<FileInfo>();
            foreach (string directory in directories)
            {
                // Files from all directories are merged before sorting, so the order ignores which
                // directory a file came from.
                filelist.AddRange(GetAllFilesRecursice(directory));
            }

            // Sort filelist by LastWriteTime desc
            FileInfo[] sorted = (from x in filelist orderby x.LastWriteTime descending select x).ToArray();

            // Convert FileInfo[] to string[] (filenames)
            return sorted.Select(a => a.FullName).ToArray();
        }

        /// <summary>
        /// Returns recursively all files in defined directory, and all subdirectories
        /// </summary>
        /// <param name="path">Path to search for files</param>
        /// <returns>Returns a list of Files</returns>
        private static IEnumerable<FileInfo> GetAllFilesRecursice(string path)
        {
            // Only the top-level GetFiles is outside the handlers, so a failure listing the
            // starting directory reaches the caller.
            DirectoryInfo di = new DirectoryInfo(path);
            List<FileInfo> files = di.GetFiles().ToList();
            try
            {
                DirectoryInfo[] dirs = di.GetDirectories();
                foreach (DirectoryInfo subDir in dirs)
                {
                    try
                    {
                        files.AddRange(GetAllFilesRecursice(subDir.FullName));
                    }
                    catch
                    {
                        // Only the damaged subdirectory is skipped, not its siblings.
                        if (StatusUpdate != null)
                        {
                            StatusUpdate("W: Directory " + subDir.FullName + " damaged! Skipped!\r\n");
                        }
                    }
                }
            }
            catch
            {
                // Reached when the subdirectory list itself cannot be read; the files already
                // listed at this level are still returned.
                if (StatusUpdate != null)
                {
                    StatusUpdate("W: Directory " + di.FullName + " damaged! Skipped!\r\n");
                }
            }

            // Guards the result before it is merged by the caller.
            files.RemoveAll(item => item == null);

            return files;
        }

        /// <summary>
        /// Turns the RAM disk's free space into a part size and a part limit for
        /// CreateAndEncryptZipfiles.
        /// </summary>
        private void CalculateSpace(out long partsize, out int maxcount)
        {
            // Calculate free Space
            long avail = (long)GetDriveFreeBytes(TargetDisk);
            if (StatusUpdate != null)
            {
                StatusUpdate("Free space on RamDisk: " +avail+ "\r\n");
            }

            // Calculate Partsize
            partsize = GetPartsize(avail, 10, 4194304);
            if (StatusUpdate != null)
            {
                StatusUpdate("Calculated file size: " + partsize + "\r\n");
            }

            // Calculate max file count 
            maxcount = (int)(avail / partsize);
            if (StatusUpdate != null)
            {
                StatusUpdate("Maximum number of files: " + maxcount + "\r\n");
            }
        }

        /// <summary>
        /// Accepts only a name whose single backslash is its first character, e.g. "\RamDisk";
        /// "RamDisk" and "\Storage Card\Data" both throw.
        /// </summary>
        public void WaitForDisk(string diskName)
        {
            // Disk name needs to be "rootdir"
            if (diskName.LastIndexOf('\\') != 0)
            {
                throw new Exception("Invalid Disk Name defined!");
            }

            // Give Windows some time before remounting disks
            Thread.Sleep(10000);

            // No upper bound: the loop checks once a second until the directory exists.
            while (!Directory.Exists(diskName))
            {
                if (StatusUpdate != null)
                {
                    StatusUpdate("Waiting, please disconnect device...\r\n");
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Decrypts update.sync into a temporary zip, extracts each entry below the root, and
        /// starts update.exe if the package delivered one.
        /// </summary>
        public void DoUpdate()
        {
            if (File.Exists(@"\RamDisk\update.sync"))
            {
                if (StatusUpdate != null)
                {
                    StatusUpdate("Update found, executing...\r\n");
                }
                FileStream inStream = new FileStream(@"\RamDisk\update.sync", FileMode.Open);
                FileStream outStream = new FileStream(@"\Temp\update.zip", FileMode.Create);

                Crypt crypt = new Crypt(CryptAlgorithm.Sync);
                crypt.Decrypt(inStream, outStream);

                inStream.Close();
                outStream.Close();

                ZipStorer zip = ZipStorer.Open(@"\Temp\update.zip", FileAccess.Read);

                // Every entry is resolved against this root; entries resolving anywhere else are
                // reported and skipped rather than extracted.
                string rootDir = Path.GetFullPath(@"\");
                foreach (var entry in zip.ReadCentralDir())
                {
                    string target = Path.GetFullPath(@"\" + entry.FilenameInZip);
                    if (!target.StartsWith(rootDir, StringComparison.OrdinalIgnoreCase))
                    {
                        if (StatusUpdate != null)
                        {
                            StatusUpdate("W: Entry " + entry.FilenameInZip + " skipped!\r\n");
                        }
                        continue;
                    }
                    zip.ExtractFile(entry, target);
                }
                zip.Close();

                // The update program is looked for at the root after extraction, so it only starts
                // if the package placed it there or it was already present.
                if (File.Exists(@"\update.exe"))
                {
                    HasUpdateExe = true;
                    Process updateProg = new Process {StartInfo = {FileName = @"\update.exe"}};
                    updateProg.Start();
                    // Brings the started program's window to the front.
                    NativeMethods.SetForegroundWindow(updateProg.MainWindowHandle);
                }
                
            }
            else
            {
                if (StatusUpdate != null)
                {
                    StatusUpdate("Update not found, skipping...");
                }
            }
        }
    }
}
