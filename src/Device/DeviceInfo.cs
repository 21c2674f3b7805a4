/*
 * Reports device identity and licensing through static properties. The serial number, license key
 * and customer ID come from one fixed HKLM registry key, and the OS name comes from
 * Environment.OSVersion. License and CustomerId are read once and cached in static fields, and
 * CustomerId is validated through License. Many other properties throw NotSupportedException or
 * return fixed values.
 */
using System;

namespace Device
{
    public class DeviceInfo
    {
        /// <summary>
        /// IsFlagSet is true when either demo flag is set.
        /// </summary>
        public struct DemoModeFlags
        {
        	public bool DemoVPScan;
        	public bool DemoVPSync;
        	public bool IsFlagSet { get { return (DemoVPScan || DemoVPSync); } }
        }

        // Hardwareerkennung 
        public static string ProcessorId
        { get { return "NotSupported"; } }

        // Seriennummer 
        public static string Serialnumber
        { 
            get
            {
                // "Server" is returned both when the key is missing and when the value is absent.
                // The registry is read on every access.
                string sernr = "Server";
                Microsoft.Win32.RegistryKey pServerKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\rensaTro\\AllPrograms");
                if (pServerKey != null)
                {
                    sernr = (string)pServerKey.GetValue("Serialnumber", "Server");
                    pServerKey.Close();
                }

                return sernr; 
            }
        }

        // Lizenz  
        private static License _license = null;
        public static License License
        {
            get
            {
                // Cached after the first access, even when the key is missing and License(null) is
                // stored, so registry changes are not seen while the process runs.
                if (_license == null)
                {
                    Microsoft.Win32.RegistryKey pServerKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\rensaTro\\AllPrograms");
                    if (pServerKey != null)
                    {
                        // A key without a LicenseKey value passes null, the same as a missing key.
                        _license = new License((string)pServerKey.GetValue("LicenseKey"));
                    }
                    else
                    {
                        _license = new License(null);
                    }                    
                }

                return _license; 
            }
        }

        // Firma
        public static Basics.Company Company
        { get { return License.Company; } }

        // Demo-Mode
        public static DemoModeFlags DemoMode
        {  
            get 
            {
              // A new default struct each time. Both flags are false, so IsFlagSet is false.
              return new DemoModeFlags();
            }
        }

        // Autoindex
        public static int Autoindex
        {
            // These index and date members throw NotSupportedException on every call.
            get { throw new NotSupportedException("DeviceInfo.Autoindex"); }
        }

        // IncrementAutoindex 
        public static void IncrementAutoindex()
        {
            throw new NotSupportedException("DeviceInfo.IncrementAutoindex");
        }

        // Eindeutiger Index 
        public static int Vendindex
        {
            get { throw new NotSupportedException("DeviceInfo.Vendindex"); }
        }

        // IncrementVendindex
        public static void IncrementVendindex()
        {
            throw new NotSupportedException("DeviceInfo.IncrementVendindex");
        }

        // Echtes-Install-Datum
        public static DateTime RealUseDate
        {
            get { throw new NotSupportedException("DeviceInfo.RealUseDate"); }
            set { throw new NotSupportedException("DeviceInfo.RealUseDate"); }
        }

        // Customer-Id 
        private static string _customerId = null;
        public static string CustomerId
        { 
            get 
            {
               // Computed once. "UNKNOWN" is used when the key or value is missing, and "INVALID"
               // when License rejects the ID. The result is cached, so validation does not run
               // again.
               if (_customerId == null)
               {
                    string customerId = "UNKNOWN";
                    Microsoft.Win32.RegistryKey pServerKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\rensaTro\\AllPrograms");
                    if (pServerKey != null)
                    {
                        customerId = (string)pServerKey.GetValue("CustomerId", "UNKNOWN");
                    }

                    // Reading this property also forces the License property to load and cache the
                    // license.
                    if (!License.CheckCustomerId(customerId)) { customerId = "INVALID"; }

                    _customerId = customerId;
                }

                return _customerId;
            }
            
            set { throw new NotSupportedException("DeviceInfo.CustomerId"); }

        }

        // Personalnummer 
        public static string Personalnumber
        {
            // Reading returns an empty string, while setting always throws.
            get { return ""; }
            set { throw new NotSupportedException("DeviceInfo.Personalnumber only in WinCE"); }
        }

 
        // Displaybezeichnung 
        public static int DisplayId
        { get { throw new NotSupportedException("DeviceInfo.DisplayId only in WinCE"); } }

        // Logic-Stand
        public static int LogicVersion
        { get { throw new NotSupportedException("DeviceInfo.LogicVersion"); } }

        // Hardware-Stand 
        public static int HardwareVersion
        { get { throw new NotSupportedException("DeviceInfo.HardwareVersion"); } }

        // Operationssystem   
        public static string OS
        { 
            get 
            {
                // Maps the platform to a short name. For example, PlatformID.Unix gives "Unix",
                // and Win32NT or any other value not listed falls to "Windows".
                switch (Environment.OSVersion.Platform)
                {
                    case PlatformID.WinCE:  return "WinCE";
                    case PlatformID.Unix:   return "Unix";
                    case PlatformID.MacOSX: return "MacOSX"; 
                    default:                return "Windows";
                }
            }
        }

        // Datum-Stand des Operationssystems  
        public static DateTime OSBuildDateTime
        { get { return DateTime.MinValue; } }

        // UBoot-Stand
        public static int UBootRevision
        { get { return -1; } }
     }
}
