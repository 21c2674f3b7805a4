/*
 * Builds machine identifiers: the computer's account-domain SID taken from its first local
 * account, and a hardware string built from the first processor's ID and a volume serial number,
 * both read through WMI. GetUniqueID picks the first ready lettered drive when none is given and
 * strips the trailing ":\" before the lookups.
 */
using System;
using System.IO;
using System.Linq;
using System.DirectoryServices;
using System.Security.Principal;
using System.Management; 

namespace Emergency
{
    /// <summary>
    /// This class gets the computer SID and a hardware based identifier
    /// </summary>
    public static class Id
    {
        // Get computer SID
        public static SecurityIdentifier GetComputerSid()
        {
            using (DirectoryEntry computer = new DirectoryEntry(string.Format("WinNT://{0},Computer", Environment.MachineName)))
            using (DirectoryEntry account = computer.Children.Cast<DirectoryEntry>().First())
            {
                var propertyValues = account.InvokeGet("objectSID");
                // AccountDomainSid drops the account's relative part, leaving the identifier the
                // machine's accounts share.
                return new SecurityIdentifier(propertyValues as byte[], 0).AccountDomainSid;
            }
        }

        // Return a hardware identifier
        public static string GetUniqueID()
        {
            return GetUniqueID(string.Empty);
        }

        // Return a hardware identifier
        public static string GetUniqueID(string drive)
        {
            string volumeSerial;
            string cpuID;

            // Without a drive, the first ready drive whose root ends in ":\" is used.
            if(drive == string.Empty)
            {
                // Find first drive
                foreach(DriveInfo compDrive in DriveInfo.GetDrives())
                {
                    if(compDrive.IsReady)
                    {
                        string name = compDrive.RootDirectory.ToString();
                        if(name.EndsWith(":\\"))
                        {
                            drive = name;
                            break;
                        }
                    }
                }
            }

            if(drive.EndsWith(":\\"))
            {
                //C:\ -> C
                // remove last 2 chars ":\"
                drive = drive.Substring(0, drive.Length - 2);
            }

            volumeSerial = GetVolumeSerial(drive);
            cpuID = GetCPUID();

            // Needs a CPU ID of at least 13 characters; for "ABCDEFGHIJKLMNOP" it gives "NOP" +
            // "BCDE" + serial + "EFGH".
            return cpuID.Substring(13) + cpuID.Substring(1, 4) + volumeSerial + cpuID.Substring(4, 4);
        }

        public static string GetVolumeSerial(string drive)
        {
            // Selects the logical disk by its device ID, the letter followed by a colon.
            ManagementObject disk = new ManagementObject(@"win32_logicaldisk.deviceid=""" + drive + @":""");
            disk.Get();
            string volumeSerial = disk["VolumeSerialNumber"].ToString();
            disk.Dispose();

            return volumeSerial;
        }

        public static string GetCPUID()
        {
            string cpuInfo = "";
            ManagementClass mc = new ManagementClass("win32_processor");
            ManagementObjectCollection moc = mc.GetInstances();

            foreach(ManagementObject mo in moc)
            {
                // Only the first processor instance is read; the loop stops after it.
                if(cpuInfo == "")
                {
                    //Get only the first CPU's ID
                    cpuInfo = mo.Properties["processorID"].Value.ToString();
                    mo.Dispose();
                    break;
                }
            }
            moc.Dispose();
            mc.Dispose();

            return cpuInfo;
        }
        
    }
}
