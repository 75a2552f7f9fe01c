/*
 * Tests the BLUETOOTH device search and the caption helpers. Each test writes a device list to a
 * temp file and points the IRPROPS_STUB_DEVICES environment variable at it. A repeated search
 * returning false shows that found devices stay known across calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ProximityLockApi;
using Xunit;

namespace ProximityLockApi.Tests {
    /// <summary>
    /// Searches run on the irprops.cpl stand-in, which reads the device file that
    /// IRPROPS_STUB_DEVICES names.
    /// </summary>
    public class BluetoothTests
    {
        /// <summary>
        /// Each line holds a MAC, a space and a name, and the name may itself contain spaces. Every
        /// call rewrites the same file and sets a process-wide variable.
        /// </summary>
        private static void UseDeviceFile(params String[] lines)
        {
            String path = Path.Combine(Path.GetTempPath(), "ProximityLockApi.Tests.devices.txt");
            File.WriteAllLines(path, lines);
            Environment.SetEnvironmentVariable("IRPROPS_STUB_DEVICES", path);
        }

        [Fact]
        public void SearchReturnsTrueOnlyWhenNewDevicesAreFound()
        {
            UseDeviceFile("00:1A:7D:DA:71:13 Phone", "A0:B1:C2:D3:E4:F5 Work phone");
            Assert.True(BLUETOOTH.BTSearchKnownDevices());
            Dictionary<String, BLUETOOTH.BluetoothDevice> devices = BLUETOOTH.GetBTDictionary();
            Assert.Equal("Phone", devices["00:1A:7D:DA:71:13"].dev_info.szName);
            Assert.Equal("Work phone", devices["A0:B1:C2:D3:E4:F5"].dev_info.szName);

            // The same two devices are listed again, and nothing new gives false.
            Assert.False(BLUETOOTH.BTSearchKnownDevices());

            // With one more device the search returns true again, while the two earlier entries
            // still resolve.
            UseDeviceFile("00:1A:7D:DA:71:13 Phone", "A0:B1:C2:D3:E4:F5 Work phone", "11:22:33:44:55:66 Tablet");
            Assert.True(BLUETOOTH.BTSearchKnownDevices());
            Assert.True(BLUETOOTH.GetBTDictionary().ContainsKey("11:22:33:44:55:66"));
        }

        [Fact]
        public void SearchWithNoDeviceFileReturnsFalseAndKeepsCache()
        {
            Dictionary<String, BLUETOOTH.BluetoothDevice> before = BLUETOOTH.GetBTDictionary();
            Environment.SetEnvironmentVariable("IRPROPS_STUB_DEVICES", Path.Combine(Path.GetTempPath(), "ProximityLockApi.Tests.missing.txt"));
            Assert.False(BLUETOOTH.BTSearchKnownDevices());
            // Only the keys are compared: a search that finds no file leaves the known MACs as
            // they were.
            Assert.Equal(before.Keys, BLUETOOTH.GetBTDictionary().Keys);
        }

        [Fact]
        public void CaptionParsesBackToMacAndName()
        {
            String name = "", macstr = "";
            BLUETOOTH.ParseNameAndMacStrFromBTDeviceCaption(BLUETOOTH.MakeBTDeviceCaption("Work phone", "A0:B1:C2:D3:E4:F5"), ref name, ref macstr);
            Assert.Equal("A0:B1:C2:D3:E4:F5", macstr);
            Assert.Equal("Work phone", name);

            // A caption without a MAC gives an empty macstr, and the whole caption becomes the
            // name.
            BLUETOOTH.ParseNameAndMacStrFromBTDeviceCaption("Phone without MAC", ref name, ref macstr);
            Assert.Equal("", macstr);
            Assert.Equal("Phone without MAC", name);
        }
    }
}
