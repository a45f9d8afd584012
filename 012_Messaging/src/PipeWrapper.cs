/*
 * Provides the shared pipe logic for both ends. Outgoing text is encoded as UTF-16 and written
 * synchronously. Incoming data arrives through an asynchronous read loop, whose callback decodes
 * each chunk, raises Received and posts the next read. A subclass creates the pipe and starts the
 * loop by passing OnReceive with the stream as state.
 */
#region

using System;
using System.Text;
using System.IO;
using System.IO.Pipes;

#endregion

namespace Messaging
{

    public abstract class PipeWrapper : IPipeWrapper
    {
        protected PipeStream _pipe;

        public event EventHandler Connected;
        public event EventHandler WriteCompleted;
        public event EventHandler<MessageArgs> Received;

        public abstract void Start();

        public void Write(string msg)
        {
            var data = Encoding.Unicode.GetBytes(msg);
            // This write blocks. WriteCompleted fires only after it returns, on the caller's
            // thread.
            _pipe.Write(data, 0, data.Length);
            DoWriteCompleted();
        }

        public virtual void Stop()
        {
            _pipe.Close();
        }

        protected void OnReceive(IAsyncResult ar)
        {
            // The stream comes from the async state supplied by whoever posted the read.
            PipeStream localpipe = (PipeStream)ar.AsyncState;
            int read;
            try
            {
                read = localpipe.EndRead(ar);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (IOException)
            {
                return;
            }
            // A read of zero bytes means the other end closed. Returning here ends the loop, since
            // no new read is posted.
            if (read == 0)
                return;

            // The text is cut at the first NUL character. For example, the bytes for "hi\0\0"
            // yield "hi".
            var data = Encoding.Unicode.GetString(buf, 0, read);
            var end = data.IndexOf('\0');
            if (end >= 0)
                data = data.Substring(0, end);

            if (Received != null)
                DoReceived(data);

            // Posting the next read only after handling the current one keeps a single read
            // pending on the shared buffer.
            localpipe.BeginRead(buf, 0, 1024, OnReceive, localpipe);
        }

        protected void DoConnected()
        {
            if (Connected != null) Connected(this, EventArgs.Empty);
        }

        protected void DoWriteCompleted()
        {
            if (WriteCompleted != null) WriteCompleted(this, EventArgs.Empty);
        }

        protected void DoReceived(string msg)
        {
            if (Received != null) Received(this, new MessageArgs(msg));
        }

        /// <summary>
        /// This buffer is shared by every read, and its length of 1024 bounds each chunk.
        /// </summary>
        protected byte[] buf = new byte[1024];
    }
}
