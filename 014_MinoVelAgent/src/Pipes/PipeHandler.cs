using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Security.Principal;
using System.Threading;
using Beldeno.Tools;
using MinoVel.Core.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MinoVel.Agent.Pipes
{
    public abstract class PipeHandler
    {
        bool _shutDown;
        NamedPipeServerStream _pipeSender;
        NamedPipeClientStream _pipeReceiver;

        StreamReader _reader;
        StreamWriter _writer;

        Thread _senderThread;
        
        
        Queue<string> _messages = new Queue<string>();

        private readonly string _serverPipeName;
        private readonly string _clientPipeName;

        protected PipeHandler(string serverPipeName, string clientPipeName, string clientHost = ".")
        {
            _serverPipeName = serverPipeName;
            var pipeSecurity = new PipeSecurity();
            var pipeAccessRule = new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                                    PipeAccessRights.ReadWrite, AccessControlType.Allow);

            pipeSecurity.AddAccessRule(pipeAccessRule);

            try
            {
                _pipeSender = new NamedPipeServerStream(serverPipeName, PipeDirection.InOut, 1, 
                    PipeTransmissionMode.Message,PipeOptions.None,4096,4096, pipeSecurity) {ReadMode = PipeTransmissionMode.Message};
            }
            catch (PlatformNotSupportedException)
            {
                // Mono has no message mode or pipe security; a byte-mode pipe carries the same lines
                _pipeSender = new NamedPipeServerStream(serverPipeName, PipeDirection.InOut, 1);
            }
            _writer = new StreamWriter(_pipeSender);
            
            _clientPipeName = clientPipeName;
            _pipeReceiver = new NamedPipeClientStream(".", clientPipeName, PipeDirection.InOut);
            _reader = new StreamReader(_pipeReceiver);
        }

        // NamedPipeServerStream sync message exchange

        #region MessageCircle

        private void ReaderThreadFunc()
        {
            while (!_shutDown)
            {
                if (!_pipeReceiver.IsConnected)
                {
                    try
                    {
                        _pipeReceiver.Connect(500);
                        _pipeReceiver.ReadMode = PipeTransmissionMode.Message;
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                }
                bool somethingToRead;
                try
                {
                    somethingToRead = WIN32.SomethingToRead(_pipeReceiver);
                }
                catch (EntryPointNotFoundException)
                {
                    // Mono has no PeekNamedPipe: ReadLine below waits for the next line
                    somethingToRead = true;
                }
                if (!somethingToRead)
                {
                    Thread.Sleep(100);
                    continue;
                }
                try
                {
                    var line = _reader.ReadLine();
                    if (line == null) // the other side has closed the pipe
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    var msg = JsonHelper.DeserializeObject<KeyValuePair<TransmissionUnitType, object>>(line);
                    HandleMessage(msg);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (JsonSerializationException)
                {
                    continue;
                }
                catch (Exception)
                {
                    continue;
                }

            }
        }

        protected abstract void HandleMessage(KeyValuePair<TransmissionUnitType, object> msg);

        private void SenderThreadFunc()
        {
            while (!_shutDown)
            {
                if (!_pipeSender.IsConnected)
                {
                    try
                    {
                        _pipeSender.WaitForConnection();
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                }
                if (_messages.Count == 0)
                {
                    Thread.Sleep(100);
                    continue;
                }
                var msg = _messages.Dequeue();
                try
                {
                    _writer.WriteLine(msg);
                    _writer.Flush();
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }

        protected void StartListenProcess()
        {
            _senderThread = new Thread(SenderThreadFunc) { Name = "PipeServer + SenderThreadFunc", IsBackground = true};
            _senderThread.Start();
        }

        protected void StartConnectionProcess()
        {
            var thread = new Thread(ReaderThreadFunc) { Name = "PipeServer + ReaderThreadFunc", IsBackground = true };
            thread.Start();
        }

        #endregion

        protected void DoEnqueueMessage(TransmissionUnitType type, Object obj)
        {
            if (_pipeSender != null && _pipeSender.IsConnected)
                _messages.Enqueue(JsonHelper.SerializeObjectDefault(new KeyValuePair<TransmissionUnitType, object>(type, obj)));
        }

        protected T GetObject<T>(Object obj)
        {
            if (obj is JObject)
            {
                try
                {
                    return JsonHelper.DeserializeObject<T>(obj.ToString());
                }
                catch
                {

                }
            }
            return default(T);
        }

        protected T[] GetCollection<T>(object obj)
        {
            var array = obj as JArray;
            if (array == null)
                return null;
            try
            {
                return JsonHelper.DeserializeObject<T[]>(array.ToString());
            }
            catch
            {
                return null;
            }
        }

        public void Dispose()
        {
            _shutDown = true;
            _pipeSender.Close();
            _pipeSender.Dispose();
            _pipeSender.Close();
            _pipeReceiver.Dispose();
            _reader.Dispose();
            try
            {
                _writer.Dispose();
            }
            catch
            {
            }
            AbortSenderThread();

            if (_senderThread != null && _senderThread.ThreadState != ThreadState.Stopped && _senderThread.ThreadState != ThreadState.Aborted)
            {
                var pipe = new NamedPipeClientStream(".", _serverPipeName, PipeDirection.InOut);
                try
                {
                    pipe.Connect(100);
                }
                catch
                {
                }
                pipe.Close();
                pipe.Dispose();
            }
            
        }

        [SecurityPermission(SecurityAction.Demand, ControlThread = true)]
        private void AbortSenderThread()
        {
            if (_senderThread != null)
            {
                _senderThread.Abort();
            }
        }

    }
}
