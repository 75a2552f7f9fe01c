// Example: uses ProximityLockApi as its settings program does. It lists the paired devices as
// captions; given one of them, it commits the lock on for that phone, else the lock off.
using System;
using System.Collections.Generic;
using ProximityLockApi;

namespace Example {
    public class PROGRAM
    {
        public static void Main(String[] args)
        {
            MAIN.Initialize();

            BLUETOOTH.BTSearchKnownDevices();
            foreach (KeyValuePair<String, BLUETOOTH.BluetoothDevice> kv in BLUETOOTH.GetBTDictionary())
            {
                Console.WriteLine(BLUETOOTH.MakeBTDeviceCaption(kv.Value.dev_info.szName, kv.Key));
            }

            commitStatus status;
            if (args.Length > 0)
            {
                String name = "", macstr = "";
                BLUETOOTH.ParseNameAndMacStrFromBTDeviceCaption(args[0], ref name, ref macstr);
                status = CONFIG.Commit_Parameters(true, macstr, name);
            }
            else
            {
                status = CONFIG.Commit_Parameters(false, "", "");
            }
            Console.WriteLine("Commit: " + status);

            UInt64 enabled = 0;
            String mac = "", phone = "";
            CONFIG.Committed_Get_ProximityLockEnabled(ref enabled);
            CONFIG.Committed_Get_BTPhoneMac(ref mac);
            CONFIG.Committed_Get_BTPhoneName(ref phone);
            Console.WriteLine("Committed: ProximityLockEnabled=" + enabled + " BTPhoneMac=" + mac + " BTPhoneName=" + phone);

            MAIN.Dispose();
        }
    }
}
