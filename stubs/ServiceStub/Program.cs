// Stand-in for the Windows service on the other end of "SmartphoneSleepPipe": it is not that
// service. It serves the pipe one connection after another, stores a committed config under
// HKLM\Software\CalviVel\Green, keeps the monitor's state and answers each message with one reply.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Microsoft.Win32;

namespace ServiceStub {
    public class PROGRAM
    {
        private static String MonitorState = "STOPPED";
        private static bool   Polling      = true;

        public static void Main()
        {
            using (NamedPipeServerStream pipe = new NamedPipeServerStream("SmartphoneSleepPipe", PipeDirection.InOut, 1))
            {
                Console.WriteLine("ServiceStub: serving SmartphoneSleepPipe");
                BinaryReader reader = new BinaryReader(pipe, Encoding.UTF8, true);
                BinaryWriter writer = new BinaryWriter(pipe, Encoding.UTF8, true);
                while (true)
                {
                    pipe.WaitForConnection();
                    try
                    {
                        while (true)
                        {
                            String message = reader.ReadString();
                            String reply   = Handle(message);
                            Console.WriteLine("ServiceStub: " + message.Split('\r')[0] + " -> " + reply + " (polling: " + Polling + ")");
                            writer.Write(reply);
                            writer.Flush();
                        }
                    }
                    catch (IOException)
                    {
                        // the client closed the pipe: wait for the next one
                    }
                    pipe.Disconnect();
                }
            }
        }

        private static String Handle(String message)
        {
            if (message.StartsWith("CONFIG:yes"))
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\CalviVel\Green"))
                {
                    foreach (String line in message.Split(new String[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int colon = line.IndexOf(':');
                        String name  = line.Substring(0, colon);
                        String value = line.Substring(colon + 1);
                        if (name.StartsWith("S/"))
                        {
                            name = name.Substring(2);
                            if (name == "SPSEnable")
                            {
                                key.SetValue(name, Int32.Parse(value), RegistryValueKind.DWord);
                            }
                            else
                            {
                                key.SetValue(name, value, RegistryValueKind.String);
                            }
                        }
                        else if (name == "STARTKSPS" || name == "RESTARTKSPS")
                        {
                            MonitorState = "RUNNING";
                        }
                        else if (name == "STOPKSPS")
                        {
                            MonitorState = "STOPPED";
                        }
                    }
                }
                return "MONITOR:" + MonitorState;
            }
            if (message == "TOO_BIG")
            {
                return "REFUSED:TOO_BIG";
            }
            if (message.StartsWith("POLL:no"))
            {
                Polling = false;
                return "OK";
            }
            return "UNKNOWN";
        }
    }
}
