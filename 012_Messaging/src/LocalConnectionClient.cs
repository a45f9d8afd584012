/*
 * Connects to a named pipe on the local machine, then reads from it asynchronously into the base
 * class's buffer and callback.
 */
using System.IO.Pipes;

namespace Messaging
{
    public class LocalConnectionClient:PipeWrapper
    {
        public LocalConnectionClient(string name)
        {
            _pipe = new NamedPipeClientStream(
                            ".",
         name,
         PipeDirection.InOut,
         PipeOptions.Asynchronous);
        }

        public override void Start()
        {
            NamedPipeClientStream spipe = (NamedPipeClientStream)_pipe;
            // Connect blocks until the server end of the pipe is available.
            spipe.Connect();
            DoConnected();
            spipe.BeginRead(buf, 0, 1024, OnReceive, spipe);
        }
    }
}
