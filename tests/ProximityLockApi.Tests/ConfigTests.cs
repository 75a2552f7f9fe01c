/*
 * Tests CONFIG commits against a separate service process run under mono. Each test checks the
 * returned commitStatus, the lines that process prints, and the values read back through the
 * Committed_Get methods. A static constructor points this process and the child at one registry
 * folder. Each test holds a SERVICE in a using block, whose Dispose calls MAIN.Dispose before
 * ending the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using ProximityLockApi;
using Xunit;

namespace ProximityLockApi.Tests {
    /// <summary>
    /// Runs the service stand-in (ServiceStub.exe) under mono, sharing this process's registry
    /// folder, and collects what it prints.
    /// </summary>
    public class SERVICE : IDisposable
    {
        private readonly Process Stub;
        private readonly StringBuilder Output = new StringBuilder();

        static SERVICE()
        {
            // The process id keeps this folder apart from other test runs. The static constructor
            // runs before the first instance, so the variable is set before either process touches
            // the registry.
            String registry = Path.Combine(Path.GetTempPath(), "ProximityLockApi.Tests.registry." + Process.GetCurrentProcess().Id);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        public SERVICE()
        {
            // This clears values left by earlier tests. Passing false means a missing tree is not
            // an error.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\CalviVel", false);
            // UseShellExecute is false, so the child inherits this process's environment,
            // including MONO_REGISTRY_PATH.
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceStub.exe"));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            Stub = Process.Start(info);
            // The handler runs on another thread, which is why it appends under the same lock that
            // OutputHas reads under.
            Stub.OutputDataReceived += (sender, e) => { lock (Output) { Output.AppendLine(e.Data); } };
            Stub.BeginOutputReadLine();
            // The pipe server exists before the banner line is printed, so tests connect only
            // after it is ready.
            Assert.True(OutputHas("serving"));
        }

        /// <summary>
        /// Waits up to five seconds for the text, as the stub's output arrives asynchronously.
        /// </summary>
        public bool OutputHas(String text)
        {
            // 100 tries of 50 ms give the five seconds. All output so far is searched, so a match
            // printed earlier in the test also counts.
            for (int tries = 0; tries < 100; tries++)
            {
                lock (Output)
                {
                    if (Output.ToString().Contains(text))
                    {
                        return true;
                    }
                }
                Thread.Sleep(50);
            }
            return false;
        }

        public void Stop()
        {
            // WaitForExit makes sure the old server is gone before the next SERVICE starts,
            // because the stub allows only one pipe instance.
            if (!Stub.HasExited)
            {
                Stub.Kill();
            }
            Stub.WaitForExit();
        }

        public void Dispose()
        {
            // MAIN.Dispose runs while the service is still alive, so its messages arrive. It also
            // keeps a cached pipe from reaching the next test's service.
            MAIN.Dispose();
            Stop();
        }
    }

    public class ConfigTests
    {
        [Fact]
        public void CommitWithLockOnStartsMonitorAndStoresValues()
        {
            using (SERVICE service = new SERVICE())
            {
                Assert.Equal(commitStatus.SUCCESS_MONITOR_RUNNING, CONFIG.Commit_Parameters(true, "00:1A:7D:DA:71:13", "Phone"));
                Assert.True(service.OutputHas("-> MONITOR:RUNNING"));
                UInt64 enabled = 0;
                String mac = "", name = "";
                Assert.True(CONFIG.Committed_Get_ProximityLockEnabled(ref enabled));
                Assert.True(CONFIG.Committed_Get_BTPhoneMac(ref mac));
                Assert.True(CONFIG.Committed_Get_BTPhoneName(ref name));
                // Committing with the lock on reads back as 1.
                Assert.Equal(1UL, enabled);
                Assert.Equal("00:1A:7D:DA:71:13", mac);
                Assert.Equal("Phone", name);
            }
        }

        [Fact]
        public void CommitWithLockOffStopsMonitorAndFailsWithNoService()
        {
            using (SERVICE service = new SERVICE())
            {
                Assert.True(CONFIG.Precommit_Set_Parameters(false, "00:1A:7D:DA:71:13", "Phone"));
                Assert.Equal(commitStatus.SUCCESS_MONITOR_STOPPED, CONFIG.Commit());
                Assert.True(service.OutputHas("-> MONITOR:STOPPED"));

                // The first commit finds its open pipe broken, the second finds no service.
                service.Stop();
                Assert.Equal(commitStatus.FAILED, CONFIG.Commit_Parameters(true, "00:1A:7D:DA:71:13", "Phone"));
                Assert.Equal(commitStatus.FAILED, CONFIG.Commit());
            }
        }

        [Fact]
        public void CommittedGetOfMissingKeyOrValueReturnsFalseAndKeepsArgument()
        {
            using (new SERVICE())
            {
                String mac = "unchanged";
                // The constructor deleted the tree, so the key is missing: the call gives false
                // and leaves the argument as it was.
                Assert.False(CONFIG.Committed_Get_BTPhoneMac(ref mac));
                Assert.Equal("unchanged", mac);

                // The key now exists but holds no values, and the getter still gives false without
                // touching the argument.
                Registry.LocalMachine.CreateSubKey(@"Software\CalviVel\Green").Close();
                UInt64 enabled = 7;
                Assert.False(CONFIG.Committed_Get_ProximityLockEnabled(ref enabled));
                Assert.Equal(7UL, enabled);
            }
        }

        [Fact]
        public void DisposeSendsPollNoAndClosesPipe()
        {
            using (SERVICE service = new SERVICE())
            {
                Assert.Equal(commitStatus.SUCCESS_MONITOR_RUNNING, CONFIG.Commit_Parameters(true, "00:1A:7D:DA:71:13", "Phone"));
                MAIN.Dispose();
                Assert.True(service.OutputHas("POLL:no -> OK"));
            }
            // A new service instance is reached only if Dispose dropped the old connection.
            using (new SERVICE())
            {
                Assert.Equal(commitStatus.SUCCESS_MONITOR_RUNNING, CONFIG.Commit_Parameters(true, "00:1A:7D:DA:71:13", "Phone"));
            }
        }
    }
}
