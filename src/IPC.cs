/*
 * Sends string messages to local named-pipe servers and returns each outcome as a status plus the
 * reply text. Connected pipes are cached by name in a static dictionary and reused by later calls.
 * A failed call disposes its pipe and drops it from the cache, so the next call to that name
 * connects again. Every use of the cache happens under a lock on the dictionary, and
 * DisposeAllPipes closes and forgets every cached pipe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;

namespace ProximityLockApi {
    public enum IPC_STATUS
    {
        OK,
        FAILED
    }

    /// <summary>
    /// Outcome of one pipe message: the status and the service's reply.
    /// </summary>
    public class IPC_Result
    {
        private readonly IPC_STATUS Status;
        private readonly String     Response;

        public IPC_Result(IPC_STATUS status, String response)
        {
            Status   = status;
            Response = response;
        }

        public IPC_STATUS GetStatus()
        {
            return Status;
        }

        public override String ToString()
        {
            return Status + " [" + Response + "]";
        }
    }

    /// <summary>
    /// Talks to the service over local named pipes. Each message and reply is one
    /// length-prefixed UTF-8 string (BinaryWriter.Write(String)), so a pipe stays open
    /// for the next message.
    /// </summary>
    public class IPC
    {
        internal const  String  ServicePipeName  = "SmartphoneSleepPipe";
        private  const  int     ConnectTimeoutMs = 1000;
        private  static Dictionary<String, NamedPipeClientStream> OpenPipes = new Dictionary<String, NamedPipeClientStream>();

        public static IPC_Result SendCommandToService(String message)
        {
            // The reply copied into resp is not used here, but the returned IPC_Result still
            // carries it.
            String resp = "";
            return SendPipeMessage(ServicePipeName, message, ref resp);
        }

        public static IPC_Result SendPipeMessage(String pipeName, String message, ref String response)
        {
            // The lock is held for the whole connect and round trip, so only one message is in
            // flight at a time across all pipe names, and one pipe's request and reply cannot
            // interleave with another call's.
            lock (OpenPipes)
            {
                NamedPipeClientStream pipe = null;
                try
                {
                    if (!OpenPipes.TryGetValue(pipeName, out pipe))
                    {
                        pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
                        // Connect throws if no server accepts within 1000 ms. The pipe is cached
                        // only after a successful connect, yet it is already assigned, so the
                        // catch below still disposes it.
                        pipe.Connect(ConnectTimeoutMs);
                        OpenPipes[pipeName] = pipe;
                    }
                    // leaveOpen is true, so disposing the writer and reader leaves the cached pipe
                    // open for the next message.
                    using (BinaryWriter writer = new BinaryWriter(pipe, System.Text.Encoding.UTF8, true))
                    using (BinaryReader reader = new BinaryReader(pipe, System.Text.Encoding.UTF8, true))
                    {
                        writer.Write(message);
                        writer.Flush();
                        // This blocks until a whole length-prefixed reply arrives. If the server
                        // has gone, the write or the read throws, and the call returns FAILED.
                        response = reader.ReadString();
                    }
                    return new IPC_Result(IPC_STATUS.OK, response);
                }
                catch (Exception exc)
                {
                    // A broken cached pipe lands here as well. The failing message is not retried,
                    // but removing the pipe lets the next call reconnect.
                    DEBUG.LogException("SendPipeMessage(" + pipeName + "):[EXCEPTION]", exc);
                    if (pipe != null)
                    {
                        pipe.Dispose();
                    }
                    OpenPipes.Remove(pipeName);
                    return new IPC_Result(IPC_STATUS.FAILED, exc.Message);
                }
            }
        }

        public static void DisposeAllPipes()
        {
            lock (OpenPipes)
            {
                foreach (NamedPipeClientStream pipe in OpenPipes.Values)
                {
                    pipe.Dispose();
                }
                OpenPipes.Clear();
            }
        }
    }
}
