/*
 * Hosts the server end of a named pipe for a single client. Start waits asynchronously for the
 * client to connect, raises the connected event, and then hands the stream to the base class's
 * self-renewing read loop.
 */
using System;
using System.IO;
using System.IO.Pipes;

namespace Messaging
{
    public class LocalConnectionServer : PipeWrapper
    {
        public LocalConnectionServer(string name)
        {
            // With at most one server instance and asynchronous options, the Begin/End calls below
            // run without blocking a thread.
            _pipe = new NamedPipeServerStream(name,
                                              PipeDirection.InOut,
                                              1,
                                              PipeTransmissionMode.Byte,
                                              PipeOptions.Asynchronous);
        }

        public override void Start()
        {
            NamedPipeServerStream spipe = (NamedPipeServerStream)
            _pipe;
            spipe.BeginWaitForConnection(
                a =>
                {
                    try
                    {
                        // Closing the pipe during the wait ends it with one of these exceptions.
                        // The callback then returns without raising any event.
                        spipe.EndWaitForConnection(a);
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                    catch (IOException)
                    {
                        return;
                    }
                    DoConnected();
                    // The count of 1024 matches the length of the shared buffer in the base class.
                    spipe.BeginRead(buf, 0, 1024, OnReceive, spipe);
                }, null);
        }

        public override void Stop()
        {
            NamedPipeServerStream spipe = (NamedPipeServerStream)_pipe;
            // Disconnect is called only while a client is connected, and always before the base
            // class closes the stream.
            if (spipe.IsConnected)
                spipe.Disconnect();
            base.Stop();
        }
    }
}
