/*
 * Provides a Bluetooth proximity-lock configuration API that stages settings in memory, ships them
 * to a background service over a named pipe, reads back the committed values from the registry,
 * and enumerates paired Bluetooth devices. CONFIG collects registry-style values and start/stop
 * flags, then Commit turns them into one CRLF-separated text message for IPC.SendCommandToService.
 * BLUETOOTH walks devices through the irprops.cpl search functions into a MAC-keyed dictionary
 * that callers read as a copy. All static state in these classes is guarded by the single
 * MAIN.DataStateMutex. Because a Mutex may be re-acquired by the thread that owns it, methods that
 * already hold it can call each other, provided every WaitOne is matched by one ReleaseMutex.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Security.Principal;
using System.Runtime.InteropServices;


namespace ProximityLockApi {
    /// <summary>
    /// Holds the shared lock and the shutdown path; Initialize does no setup work and always
    /// returns 0.
    /// </summary>
    public class MAIN
    {
        // DataStateMutex is used to control access to all static class data belonging to various classes throughout the ProximityLockApi.
        // This includes data variables associated with irprops.cpl Bluetooth library calls.
        //
        internal const string    DbgHdr                              = "[PL]";  // used to identify messages output by this module
        internal static Mutex DataStateMutex                         = new Mutex();
        
        public static int Initialize()
        {
            return 0;
        }
    
        public static void Dispose()
        {
            // Shutdown order matters: the service is told to stop polling while the pipes are
            // still open, and only then are all pipes disposed.
            DEBUG.DEBUG_OUT(101, DbgHdr + "[ProximityLockApi-Dispose] KSPS QUERY[POLL:no]...\n");

            // Send "POLL:no" to stop KSPS polling for data
            String resp = "";
            // resp is filled by reference with the service's reply, which is only logged here; a
            // failed send does not stop the pipes from being disposed.
            IPC.SendPipeMessage(IPC.ServicePipeName, "POLL:no\r\n", ref resp);
            DEBUG.DEBUG_OUT(101, DbgHdr + "[ProximityLockApi-Dispose] KSPS RESPONSE[no more POLLs]: " + resp + "\n");

            // Close our IPC streams
            IPC.DisposeAllPipes();

            DEBUG.DEBUG_OUT(101, "ProximityLockApi-Dispose() - done\n");

            Logger.Instance.Log("[" + DateTime.Now.ToString("hh:mm:ss.fff tt") +"] " + "ProximityLockApi-Dispose(): done");
        }

    } // class MAIN

    /// <summary>
    /// Staged configuration, kept in memory until Commit sends it to the service; the Committed_Get
    /// methods read the registry instead of this staged copy.
    /// </summary>
    public class CONFIG
    {
        /// <summary>
        /// Upper limit on the length of a built config message; anything longer is replaced by
        /// "TOO_BIG".
        /// </summary>
        private static readonly   UInt32                MAX_MESSAGE_CHARS               = 4096;
        private static            String                BindAdapterString               = "" ;
        private static            String                UnbindAdapterString             = "";
        /// <summary>
        /// Staged values keyed as "S/" plus the value name, e.g. "S/BTPhoneMac"; assigning to an
        /// existing key overwrites it, so there is one entry per name.
        /// </summary>
        private static            Dictionary<String, String >   RegistryStringValues        = new Dictionary<String, String>();
        private static            Dictionary<String, UInt32 >   RegistryDwordValues         = new Dictionary<String, UInt32>();
        /// <summary>
        /// Start and stop requests for the device monitor; ToMessageString combines them, and
        /// setting both gives a restart command.
        /// </summary>
        private static            bool                  PreCommit_StartKSPS = false;
        private static            bool                  PreCommit_StopKSPS = false;
        /// <summary>
        /// UInt32.MaxValue means "never set"; because it is not 1, a Commit made before any
        /// Precommit_Set call chooses to stop the monitor.
        /// </summary>
        private static            UInt32                PreCommit_SPSEnable            = UInt32.MaxValue;
        private static            String                PreCommit_BTPhoneMac           = "";
        private static            String                PreCommit_BTPhoneName          = "";

        /// <summary>
        /// Builds the text sent to the service: a "CONFIG:yes" header, one "key:value\r\n" line per
        /// string value and then per DWORD value, the UNBIND and BIND lines, and at most one
        /// monitor command. For example, staged SPSEnable=1 with only the start flag set gives
        /// lines such as "S/SPSEnable:1" followed by "STARTKSPS:yes".
        /// </summary>
        private static String ToMessageString()
        {
            String message = "";

            MAIN.    DataStateMutex.WaitOne();

            message = "CONFIG:yes\r\n";

            foreach (KeyValuePair<string, string> kv in RegistryStringValues)
            {
               message = message + kv.Key + ":" + kv.Value + "\r\n";
            }

            foreach (KeyValuePair<string, UInt32> kv in RegistryDwordValues)
            {
               message = message + kv.Key + ":" + kv.Value + "\r\n";
            }

            message = message + "UNBIND:" + UnbindAdapterString + "\r\n";
            message = message + "BIND:"   + BindAdapterString   + "\r\n";

            // The flags are not cleared after a commit, so they carry over into later messages: a
            // commit that stops the monitor and a later one that starts it leave both flags true,
            // and RESTARTKSPS is sent.
            if(PreCommit_StartKSPS && PreCommit_StopKSPS)
            {
                message += "RESTARTKSPS:yes\r\n";
            }
            else if(PreCommit_StartKSPS)
            {
                message += "STARTKSPS:yes\r\n";
            }
            else if(PreCommit_StopKSPS)
            {
                message += "STOPKSPS:yes\r\n";
            }

            if (message.Length > MAX_MESSAGE_CHARS)
            {   
                // The check runs after the whole message is built, so an oversized config is sent
                // as the single word "TOO_BIG" rather than as a shortened message.
                message = "TOO_BIG";
            }

            MAIN.    DataStateMutex.ReleaseMutex();
            return message;
        }

        /// <summary>
        /// Returns false only if the dictionary assignment throws; on either path the mutex is
        /// released exactly once.
        /// </summary>
        private static bool SetRegistryKSPSParameterStringValue(String ValueName, String strValue)
        {
            MAIN.    DataStateMutex.WaitOne();
            try
            {
                RegistryStringValues["S/"+ValueName] = strValue;
                MAIN.    DataStateMutex.ReleaseMutex();
                return true;
            }
            catch(System.Exception)
            {
            } 
            MAIN.    DataStateMutex.ReleaseMutex();
            return false;
        }

        private static bool SetRegistryKSPSParameterDWORDValue(String ValueName, UInt32 ulValue)
        {
            MAIN.    DataStateMutex.WaitOne();
            try
            {
                RegistryDwordValues["S/"+ValueName] = ulValue;
                MAIN.    DataStateMutex.ReleaseMutex();
                return true;
            }
            catch(System.Exception)
            {
            } 
            MAIN.    DataStateMutex.ReleaseMutex();
            return false;
        }

        /// <summary>
        /// Reads a committed value from a fixed key under HKEY_LOCAL_MACHINE and returns false when
        /// the key or value is missing or a read throws; result keeps its old value in all of those
        /// cases. A stored DWORD of 1 gives result 1.
        /// </summary>
        internal static bool GetRegistryKSPSParameterDWORDValue(String ValueName, ref UInt64 result)
        {
            RegistryKey rg = null;
            MAIN.    DataStateMutex.WaitOne();
            try
            {
                // The key is opened by its full path, so no intermediate key handle is left
                // open. A missing key gives null and the method returns false.
                rg = Registry.LocalMachine.OpenSubKey("Software\\CalviVel\\Green");
                if(rg != null)
                {         
                    Object dword = rg.GetValue(ValueName);
                    if(dword != null)
                    {
                        // The value is converted through Int32 before being widened to UInt64.
                        result = (UInt64)Convert.ToInt32(dword);
                        string descriptorString = string.Format("GetRegistrySAPParameterDWORDValue: Get {0} ({1}), under key: {2}", 
                                                                ValueName,
                                                                result,
                                                                rg.ToString()
                                                               );

                        Logger.Instance.Log("[" + DateTime.Now.ToString("hh:mm:ss.fff tt") +"] " + descriptorString);

                        // The success path closes the key and releases the mutex itself before
                        // returning, so the cleanup after the catch runs only on the failure
                        // paths.
                        rg.Close();
                        MAIN.    DataStateMutex.ReleaseMutex();
                        return true;
                    }
                }
            }
            catch(Exception e)
            {
                string descriptorString;
                if(rg != null)
                {
                    descriptorString = string.Format("GetRegistrySAPParameterStringValue: EXCEPTION {0} - failed to get {1} under key: {2}", 
                                                      e.Message,
                                                      ValueName, 
                                                      rg.ToString()
                                                     );
                }
                else
                {
                    descriptorString = string.Format("GetRegistrySAPParameterStringValue: EXCEPTION {0} - failed to get {1}", 
                                                      e.Message,
                                                      ValueName
                                                     );
                }

                        // The exception is logged and not rethrown; the caller sees only the false
                        // return.
                        Logger.Instance.Log("[" + DateTime.Now.ToString("hh:mm:ss.fff tt") +"] " + descriptorString);
                DEBUG.DEBUG_OUT(102, MAIN.DbgHdr + descriptorString + "\n" );
            }

            if(rg != null)
            {
                rg.Close();
            }

            MAIN.    DataStateMutex.ReleaseMutex();
            return false;
        }

        /// <summary>
        /// Same flow as the DWORD reader, but the stored value is cast straight to string, so a
        /// value of another type throws inside the try and is reported as a failure.
        /// </summary>
        internal static bool GetRegistryKSPSParameterStringValue(String ValueName, ref String result)
        {

            RegistryKey rg = null;
            MAIN.    DataStateMutex.WaitOne();
            try
            {
                rg = Registry.LocalMachine.OpenSubKey("Software\\CalviVel\\Green");
            
                if(rg != null )
                {
                    Object str = rg.GetValue(ValueName);
                    if(str != null)
                    {
                        result = (string)str;
                        string descriptorString = string.Format("GetRegistrySAPParameterStringValue: Get {0} ({1}), under key: {2}", 
                                                                ValueName,
                                                                result,
                                                                rg.ToString()
                                                               );

                        Logger.Instance.Log("[" + DateTime.Now.ToString("hh:mm:ss.fff tt") +"] " + descriptorString);                
                        rg.Close();
                        MAIN.    DataStateMutex.ReleaseMutex();
                        return true;
                    }
                }
            }
            catch(Exception e)
            {
                string descriptorString;
                if(rg != null)
                {
                    descriptorString = string.Format("GetRegistrySAPParameterStringValue: EXCEPTION {0} - failed to get {1} under key: {2}", 
                                                      e.Message,
                                                      ValueName, 
                                                      rg.ToString()
                                                     );
                }
                else
                {
                    descriptorString = string.Format("GetRegistrySAPParameterStringValue: EXCEPTION {0} - failed to get {1}", 
                                                      e.Message,
                                                      ValueName
                                                     );
                }            
                        Logger.Instance.Log("[" + DateTime.Now.ToString("hh:mm:ss.fff tt") +"] " + descriptorString);
                DEBUG.DEBUG_OUT(102, MAIN.DbgHdr + descriptorString + "\n" );
            }

            if(rg != null)
            {
                rg.Close();
            }
            MAIN.    DataStateMutex.ReleaseMutex();
            return false;
        }

       
        /// <summary>
        /// Stages the enable flag in the dictionary and, only if that works, also records it in
        /// PreCommit_SPSEnable, the field Commit checks.
        /// </summary>
        private static
        bool PreCommit_Set_ProximityLockEnabled(UInt32 ulValue)
        {
            MAIN.    DataStateMutex.WaitOne();
            bool result = SetRegistryKSPSParameterDWORDValue("SPSEnable", ulValue);
            if(result)
            {
                PreCommit_SPSEnable = ulValue;
            }
            MAIN.    DataStateMutex.ReleaseMutex();
            return result;
        }

        /// <summary>
        /// Records the MAC in PreCommit_BTPhoneMac, whose length decides in Commit whether the
        /// monitor is started.
        /// </summary>
        private static
        bool PreCommit_Set_BTPhoneMac(String macaddress)
        {
            MAIN.    DataStateMutex.WaitOne();
            bool result = SetRegistryKSPSParameterStringValue("BTPhoneMac", macaddress);
            if(result)
            {
                PreCommit_BTPhoneMac = macaddress;
            }
            MAIN.    DataStateMutex.ReleaseMutex();
            return result;
        }

        private static
        bool Precommit_Set_BTPhoneName(String name)
        {
            MAIN.    DataStateMutex.WaitOne();
            bool result = SetRegistryKSPSParameterStringValue("BTPhoneName", name);
            if(result)
            {
                PreCommit_BTPhoneName = name;
            }
            MAIN.    DataStateMutex.ReleaseMutex();
            return result;
        }

        /// <summary>
        /// Only sets a flag; the request reaches the service when ToMessageString runs during
        /// Commit.
        /// </summary>
        private static
        void Precommit_CMD_StartDeviceMonitor()
        {
            MAIN.    DataStateMutex.WaitOne();
            PreCommit_StartKSPS = true;
            MAIN.    DataStateMutex.ReleaseMutex();
        }

        /// <summary>
        /// With NoRestart the start flag is cleared, so the message contains STOPKSPS instead of
        /// RESTARTKSPS.
        /// </summary>
        private static
        void Precommit_CMD_StopDeviceMonitor(bool NoRestart)
        {   
            MAIN.    DataStateMutex.WaitOne();
            PreCommit_StopKSPS = true;
            if(NoRestart)
            {
                PreCommit_StartKSPS = false;
            }
            MAIN.    DataStateMutex.ReleaseMutex();
        }

        /// <summary>
        /// Stages all three values under one lock. The &amp;&amp; chain stops at the first failure,
        /// so later values are not staged; values already staged stay in place.
        /// </summary>
        public static
        bool Precommit_Set_Parameters(bool EnableProximityLock, String BTMac, String BTName)
        {
            MAIN.    DataStateMutex.WaitOne();
            // true maps to 1 and false to 0, matching the 1 that Commit tests for.
            if( PreCommit_Set_ProximityLockEnabled((UInt32)(EnableProximityLock     ?  1 : 0))   && 
                PreCommit_Set_BTPhoneMac          (BTMac)         && 
                Precommit_Set_BTPhoneName         (BTName)  
              )
            {
                MAIN.    DataStateMutex.ReleaseMutex();
                return true;
            }
            MAIN.    DataStateMutex.ReleaseMutex();
            return false;
        }

        /// <summary>
        /// Reads what is committed in the registry, not the staged values set through
        /// Precommit_Set_Parameters.
        /// </summary>
        public static
        bool Committed_Get_ProximityLockEnabled(ref UInt64 result)
        {
            return GetRegistryKSPSParameterDWORDValue("SPSEnable", ref result);
        }

        public static
        bool Committed_Get_BTPhoneMac(ref String macaddress)
        {
            return GetRegistryKSPSParameterStringValue("BTPhoneMac", ref macaddress);
        }

        public static
        bool Committed_Get_BTPhoneName(ref String name)
        {
            return GetRegistryKSPSParameterStringValue("BTPhoneName", ref name);
        }

        /// <summary>
        /// Chooses start or stop from the staged values, sends the whole staged config in one
        /// message, and maps the IPC status to a result. Enabled with a non-empty MAC gives
        /// SUCCESS_MONITOR_RUNNING when the send is OK; any other staged state gives
        /// SUCCESS_MONITOR_STOPPED; a non-OK send gives FAILED.
        /// </summary>
        public static
        commitStatus Commit()
        {
            MAIN.    DataStateMutex.WaitOne();
            // Decide whether the device monitor should be started or stopped before sending the config to the service
            if( (1 == PreCommit_SPSEnable && PreCommit_BTPhoneMac.Length > 0) )
            {
                // Both helpers take the mutex again; this thread already holds it, so they do not
                // block.
                Precommit_CMD_StartDeviceMonitor();
            }
            else
            {
                Precommit_CMD_StopDeviceMonitor(true);
            }
                   
            IPC_Result    ipcResult = IPC.SendCommandToService(ToMessageString());
            string m = string.Format("[{0}] {1} ipcResult: {2}",
                                      DateTime.Now.ToString("hh:mm:ss.fff tt"),
                                     "ApplyButton_Click: SmartphoneSleepPipe",
                                      ipcResult.ToString()
                                     );
            Logger.Instance.Log(m);
            
            
            // See if the message was accepted
            if(ipcResult.GetStatus() == IPC_STATUS.OK )
            {   
                // The same condition as above is evaluated again to pick the result; with the
                // mutex held the staged fields cannot change in between.
                if(1 == PreCommit_SPSEnable && PreCommit_BTPhoneMac.Length > 0)
                {            
                    MAIN.    DataStateMutex.ReleaseMutex();
                    return commitStatus.SUCCESS_MONITOR_RUNNING;
                }
                else
                {
                    MAIN.    DataStateMutex.ReleaseMutex();
                    return commitStatus.SUCCESS_MONITOR_STOPPED;
                }
            }
            else
            {
                MAIN.    DataStateMutex.ReleaseMutex();
                return commitStatus.FAILED;
            }            
        }

        /// <summary>
        /// Stages and sends under one lock so no other thread can change the staged values between
        /// the two steps; if staging fails, nothing is sent.
        /// </summary>
        public static
        commitStatus Commit_Parameters(bool EnableProximityLock, String BTMac, String BTName)
        {
            MAIN.    DataStateMutex.WaitOne();
            if( Precommit_Set_Parameters(EnableProximityLock, BTMac, BTName) )
            {
                commitStatus retstat = Commit();
                MAIN.    DataStateMutex.ReleaseMutex();
                return retstat;
            }
            MAIN.    DataStateMutex.ReleaseMutex();
            return commitStatus.FAILED;
        }

    }

    /// <summary>
    /// Windows Bluetooth interop: native struct layouts, device enumeration into a shared MAC-keyed
    /// dictionary, and helpers that join or split a "[MAC] name" display caption.
    /// </summary>
    public class BLUETOOTH
    {
    
        #region Inner Classes
      
        /// <summary>
        /// Sequential layout of eight 16-bit fields, matching the native SYSTEMTIME so it can be
        /// embedded in BLUETOOTH_DEVICE_INFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEMTIME
        {
            [MarshalAs(UnmanagedType.U2)]
            public short Year;
            [MarshalAs(UnmanagedType.U2)]
            public short Month;
            [MarshalAs(UnmanagedType.U2)]
            public short DayOfWeek;
            [MarshalAs(UnmanagedType.U2)]
            public short Day;
            [MarshalAs(UnmanagedType.U2)]
            public short Hour;
            [MarshalAs(UnmanagedType.U2)]
            public short Minute;
            [MarshalAs(UnmanagedType.U2)]
            public short Second;
            [MarshalAs(UnmanagedType.U2)]
            public short Milliseconds;
           public SYSTEMTIME(DateTime dt) {
                       dt = dt.ToUniversalTime();  // SYSTEMTIME class must be in UTC
                       Year         = (short)dt.Year;
                       Month        = (short)dt.Month;
                       // The DayOfWeek enum casts to 0 for Sunday through 6 for Saturday, the same
                       // numbering SYSTEMTIME uses.
                       DayOfWeek    = (short)dt.DayOfWeek;
                       Day          = (short)dt.Day;
                       Hour         = (short)dt.Hour;
                       Minute       = (short)dt.Minute;
                       Second       = (short)dt.Second;
                       Milliseconds = (short)dt.Millisecond;
                   }
        }

        /// <summary>
        /// Unicode charset so szName is marshalled as a fixed inline buffer of 248 UTF-16
        /// characters, as in the native structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BLUETOOTH_DEVICE_INFO
        {
            public UInt32 dwSize;           // size, in bytes, of this data structure
            public UInt64 Address;         // Bluetooth device address

            public UInt32 ulClassofDevice;  /* Class of device */
            [MarshalAs(UnmanagedType.Bool)]
            public bool fConnected;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fRemembered;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fAuthenticated;
            public SYSTEMTIME stLastSeen;
            public SYSTEMTIME stLastUsed;
       
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)]
            public string szName;    // Bluetooth friendly name
            
            /// <summary>
            /// dwSize must be set before the struct is passed to the find functions, which use it
            /// to check the structure version; the search code calls this on every fresh instance.
            /// </summary>
            public void Initialize()
            {
                dwSize = (UInt32)Marshal.SizeOf(typeof(BLUETOOTH_DEVICE_INFO));
            }
        };
       
        /// <summary>
        /// Search filter passed to BluetoothFindFirstDevice; hRadio left as zero means all local
        /// radios are searched.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BLUETOOTH_DEVICE_SEARCH_PARAMS
        {
            public UInt32 dwSize;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fReturnAuthenticated;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fReturnRemembered;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fReturnUnknown;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fReturnConnected;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fIssueInquiry;
            public byte cTimeoutMultiplier;
            public IntPtr hRadio;
            public void Initialize()
            {
                dwSize = (UInt32)Marshal.SizeOf(typeof(BLUETOOTH_DEVICE_SEARCH_PARAMS));
            }
        };

            /// <summary>
            /// Wraps one snapshot of native device info; the field is readonly, so newer data
            /// arrives as a new BluetoothDevice rather than as an update.
            /// </summary>
            public class BluetoothDevice
            {
                public readonly BLUETOOTH_DEVICE_INFO dev_info;

                public BluetoothDevice(BLUETOOTH_DEVICE_INFO info)
                {
                    dev_info = info;
                }
            }

        #endregion
        
        /// <summary>
        /// Layout of a Bluetooth socket address as filled by WSAStringToAddress for the Bluetooth
        /// address family.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SOCKADDR_BTH 
        {
              public Int16 addressFamily;
              public UInt64 btAddr;
              public System.Guid serviceClassId;
              public UInt32 port;
        }

            [DllImport("Ws2_32.dll", EntryPoint = "WSAStringToAddressW", CharSet = CharSet.Unicode)]
            private static extern UInt32 WSAStringToAddress(string AddressString, Int32 AddressFamily, IntPtr lpProtocolInfo, ref BLUETOOTH.SOCKADDR_BTH lpsaAddress, ref Int32 dwAddressLength);
    
        [DllImport("irprops.cpl", SetLastError = true)]
        private static extern IntPtr BluetoothFindFirstDevice(ref BLUETOOTH_DEVICE_SEARCH_PARAMS searchParams, ref BLUETOOTH_DEVICE_INFO deviceInfo);

        [DllImport("irprops.cpl", SetLastError = true)]
        static extern bool BluetoothFindNextDevice(IntPtr hFind, ref BLUETOOTH_DEVICE_INFO pbtdi);

        [DllImport("irprops.cpl", SetLastError = true)]
        static extern bool BluetoothFindDeviceClose(IntPtr hFind);

        /// <summary>
        /// Formats the low 48 bits of the address as six uppercase hex bytes from most to least
        /// significant, separated by colons. For example, 0x001A7DDA7113 becomes
        /// "00:1A:7D:DA:71:13", the form used as the dictionary key.
        /// </summary>
        static String
        BTAddressToString(UInt64 mac)
        {
            String result = "";

            for(int offset = 5; offset >= 0 ; offset--) 
            {  
                Byte    mac1byte = (Byte)(mac >>(offset*8) & 0xFF);
                result += mac1byte.ToString("X2");
                if(offset != 0 )
                {
                    result += ":";
                }  
            }
            return result;
        }

        /// <summary>
        /// Persists across searches and is never cleared here, so a device seen once stays listed
        /// even after a later search no longer finds it.
        /// </summary>
        private static Dictionary<String, BLUETOOTH.BluetoothDevice> _MacStrToBTDeviceDictionary = new Dictionary<String, BLUETOOTH.BluetoothDevice>();

        /// <summary>
        /// Returns a new dictionary copied under the lock, so callers can enumerate it while
        /// another search runs; the BluetoothDevice values are the same shared instances.
        /// </summary>
        public static
        Dictionary<String, BLUETOOTH.BluetoothDevice> GetBTDictionary()
        {
            MAIN.    DataStateMutex.WaitOne();
            Dictionary<String, BLUETOOTH.BluetoothDevice> result 
                = _MacStrToBTDeviceDictionary.ToDictionary(kv => kv.Key, kv => kv.Value);
            MAIN.    DataStateMutex.ReleaseMutex();
            return result;
        }
        
        /// <summary>
        /// Any exception from the native search is logged and reported as false, and the mutex is
        /// still released.
        /// </summary>
        public static
        bool BTSearchKnownDevices()        
        {
            bool found = false;
            MAIN.    DataStateMutex.WaitOne();   
            
            try
            {
                found = BTSearchKnownDevicesInternal();
            }
            catch(Exception exc)
            {
                DEBUG.    LogException("BTSearchKnownDevices:[EXCEPTION]", exc);
            }
            MAIN.    DataStateMutex.ReleaseMutex();
            return found;
        }

        
        /// <summary>
        /// Asks for authenticated and connected devices with an inquiry. True means at least one
        /// MAC was added that was not already in the dictionary, while devices seen before only
        /// have their info refreshed.
        /// </summary>
        private static bool BTSearchKnownDevicesInternal()        
        {          
            Dictionary<String, BLUETOOTH.BluetoothDevice> devDict = _MacStrToBTDeviceDictionary;
            bool found = false;
            BLUETOOTH_DEVICE_SEARCH_PARAMS  btSearchParams  = new BLUETOOTH_DEVICE_SEARCH_PARAMS();
            btSearchParams.Initialize();
            btSearchParams.fReturnAuthenticated = true;
            btSearchParams.fReturnRemembered = false;
            btSearchParams.fReturnConnected = true;
            btSearchParams.fReturnUnknown = false;
            btSearchParams.fIssueInquiry = true;
            // The inquiry timeout is this multiplier times 1.28 seconds.
            btSearchParams.cTimeoutMultiplier = 1;
       
            bool    moreFoundDevices = false;

            BLUETOOTH_DEVICE_INFO devInfo = new BLUETOOTH_DEVICE_INFO();
            devInfo.Initialize();
        
            // A zero handle means nothing was found or the call failed; the loop is then skipped
            // and no close call is made.
            IntPtr    findHandle = BluetoothFindFirstDevice(ref btSearchParams, ref devInfo);
            if (findHandle != IntPtr.Zero )
            {
                moreFoundDevices = true;
            }
           
            while (moreFoundDevices != false)
            {
                BluetoothDevice knownBTDevice = new BluetoothDevice(devInfo);
                String mac_Address = BTAddressToString(devInfo.Address);

                DEBUG.    DEBUG_OUT(101, MAIN.DbgHdr + " Found BT Device: MAC = " + mac_Address + "\n");

                // Removing and then adding replaces the stored info; only a MAC not yet in the
                // dictionary sets found.
                if(devDict.ContainsKey(mac_Address))              
                {
                   devDict.Remove(mac_Address);
                }  
                else
                {
                   found=true;
                }
                devDict.Add(mac_Address,  knownBTDevice);               
 
                // Waits one second per device while the shared lock is held, so other callers of
                // DataStateMutex block for about a second for each device found.
                Thread.Sleep(1000);
              
                // A fresh, size-initialized struct for each call, so the previous device's data,
                // which is now held by its BluetoothDevice, is not written over.
                devInfo = new BLUETOOTH_DEVICE_INFO();
                devInfo.Initialize();
                if ( BluetoothFindNextDevice(findHandle, ref devInfo) )
                {
                    moreFoundDevices = true;
                }
                else
                {
                    moreFoundDevices = false;
                }
            }  

            if (findHandle != IntPtr.Zero)
            {
                BluetoothFindDeviceClose(findHandle);
            }
            return found;
        }

        /// <summary>
        /// The caption's format is what ParseNameAndMacStrFromBTDeviceCaption expects to read back.
        /// </summary>
        public static
        String 
        MakeBTDeviceCaption(String name, String macstr)
        {
            return ("[" + macstr + "] " + name);
        }

        /// <summary>
        /// Reverses MakeBTDeviceCaption: "[00:11:22:33:44:55] Phone" gives macstr
        /// "00:11:22:33:44:55" and name "Phone". It assumes the caption starts with '[', because
        /// the MAC always starts at index 1.
        /// </summary>
        public static
        void
        ParseNameAndMacStrFromBTDeviceCaption(String caption, ref String name, ref String macstr)
        {
            int closeBracketPos = caption.IndexOf("]", 0);
            // If there is no ']' or it sits at index 0 or 1, there is no MAC text, so macstr
            // becomes empty and name is the whole caption unchanged.
            if(closeBracketPos > 1)
            {
                int start = 1;
                macstr = caption.Substring(start, closeBracketPos-start);
                name = caption.Substring(closeBracketPos+1).Trim();
                return;
            }
            macstr="";
            name = caption;
        }

    } // class BLUETOOTH
}
