using System;
using System.IO.Pipes;

namespace Messaging
{
    public class LocalConnectionServer : PipeWrapper
    {
        public LocalConnectionServer(string name)
        {
            // Allows one server instance per pipe name, so a second server with the same name
            // fails while this one exists.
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
            // Returns at once. The callback runs once a client connects, raises Connected, then
            // starts the read loop.
            spipe.BeginWaitForConnection(
                a =>
                {
                    spipe.EndWaitForConnection(a);
                    DoConnected();
                    spipe.BeginRead(buf, 0, 1024, OnReceive, spipe);
                }, null);
        }

        /// <summary>
        /// Drops the connected client before the base class closes the stream.
        /// </summary>
        public override void Stop()
        {
            ((NamedPipeServerStream)_pipe).Disconnect();
            base.Stop();
        }
    }
}
