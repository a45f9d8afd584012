/*
 * Sends strings over a pipe as UTF-16 text, each ended by a null character, and raises events on
 * connect, after each write and for each whole message received. Write and Stop need _pipe to be
 * set first. OnReceive expects the pipe as its async state and starts the next read itself, so
 * reading goes on until the pipe closes or fails.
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
            // '\0' ends each message, so the reading side can split the byte stream into messages
            var data = Encoding.Unicode.GetBytes(msg + '\0');
            _pipe.Write(data, 0, data.Length);
            DoWriteCompleted();
        }

        public virtual void Stop()
        {
            _pipe.Close();
        }

        protected void OnReceive(IAsyncResult ar)
        {
            // The pipe comes from AsyncState, not from _pipe.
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
            // Zero bytes means the other end closed; returning without a new BeginRead ends the
            // read loop.
            if (read == 0)
                return;

            // a read may hold part of a message (even half a character) or several messages
            _received.Append(_chars, 0, _decoder.GetChars(buf, 0, read, _chars, 0));
            var data = _received.ToString();
            // Example: buffered "a\0b\0c" gives end 3, so "a" and "b" are raised and "c" stays for
            // the next read.
            var end = data.LastIndexOf('\0');
            if (end >= 0)
            {
                _received.Remove(0, end + 1);
                foreach (var message in data.Substring(0, end).Split('\0'))
                    if (Received != null)
                        DoReceived(message);
            }

            // The next read starts only after this one is handled, so messages are raised in
            // order; 1024 matches the size of buf.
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

        protected byte[] buf = new byte[1024];
        private readonly char[] _chars = new char[1024];
        /// <summary>
        /// The decoder keeps an odd trailing byte between calls, so a character split across two
        /// reads still decodes correctly.
        /// </summary>
        private readonly Decoder _decoder = Encoding.Unicode.GetDecoder();
        private readonly StringBuilder _received = new StringBuilder();
    }
}
