// Stand-in for WCF's duplex channels (System.ServiceModel): one TCP connection carries calls both ways, each argument
// written by DataContractSerializer; a two-way call waits for its reply, which holds the final values of ref arguments.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace System.ServiceModel
{
    /// <summary>
    /// A channel that can be closed, and tells when it is.
    /// </summary>
    public interface ICommunicationObject
    {
        /// <summary>
        /// Raised, with the channel as sender, when its connection has ended.
        /// </summary>
        event EventHandler Closed;

        /// <summary>
        /// Ends the connection, and returns when the far side has seen it end.
        /// </summary>
        void Close();
    }

    /// <summary>
    /// One end of a connection: a proxy of the far side's contract that sends its calls, and runs the far side's calls
    /// on the local object, in the order sent, one at a time.
    /// </summary>
    internal class Channel : DispatchProxy, ICommunicationObject
    {
        const byte CALL = 0;
        const byte REPLY = 1;
        const byte FAULT = 2;

        private readonly BlockingCollection<Action> _calls = new BlockingCollection<Action>();
        private readonly Dictionary<int, TaskCompletionSource<Frame>> _dictionaryPending =
            new Dictionary<int, TaskCompletionSource<Frame>>();
        private Socket _socket;
        private BinaryReader _reader;
        private BinaryWriter _writer;
        private Type _localContract;
        private object _localObject;
        private OperationContext _operationContext;
        private Thread _worker;
        private int _lastId;
        private bool _ended;

        public event EventHandler Closed;

        /// <summary>
        /// Starts a channel on a connected socket. A client passes its user name, which is sent first; the service
        /// passes null, reads the name and keeps the session's OperationContext.
        /// </summary>
        internal static Channel Open(Type remoteContract, Socket socket, Type localContract, object localObject, string userName)
        {
            Channel channel = (Channel)Create(remoteContract, typeof(Channel));
            NetworkStream networkStream = new NetworkStream(socket);
            channel._socket = socket;
            channel._reader = new BinaryReader(networkStream);
            channel._writer = new BinaryWriter(networkStream);
            channel._localContract = localContract;
            channel._localObject = localObject;
            if (userName != null)
            {
                channel._writer.Write(userName);
            }
            channel._worker = new Thread(channel.RunCalls) { IsBackground = true };
            channel._worker.Start();
            new Thread(() => channel.ReadFrames(userName == null)) { IsBackground = true }.Start();
            return channel;
        }

        public void Close()
        {
            lock (_dictionaryPending)
            {
                if (!_ended)
                {
                    _socket.Shutdown(SocketShutdown.Send);
                }
            }
            if (Thread.CurrentThread != _worker)
            {
                _worker.Join();
            }
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            ParameterInfo[] parameters = targetMethod.GetParameters();
            OperationContractAttribute operationContract = targetMethod.GetCustomAttribute<OperationContractAttribute>();
            if (operationContract != null && operationContract.IsOneWay)
            {
                Send(CALL, 0, targetMethod.Name, Serialize(parameters, args, false));
                return null;
            }

            TaskCompletionSource<Frame> pending = new TaskCompletionSource<Frame>(TaskCreationOptions.RunContinuationsAsynchronously);
            int id;
            lock (_dictionaryPending)
            {
                if (_ended)
                {
                    // A call made after the connection has ended throws IOException here, unlike
                    // WCF, which throws a CommunicationException such as
                    // CommunicationObjectFaultedException.
                    throw new IOException("The connection has ended.");
                }
                id = ++_lastId;
                _dictionaryPending.Add(id, pending);
            }
            Send(CALL, id, targetMethod.Name, Serialize(parameters, args, false));
            // The reply is awaited with no time limit, unlike WCF, where the binding's SendTimeout
            // (one minute by default) ends the wait with a TimeoutException.
            Frame reply = pending.Task.GetAwaiter().GetResult();
            if (reply.Kind == FAULT)
            {
                // A failed operation comes back here as an InvalidOperationException carrying the
                // far side's exception message, unlike WCF, which throws a FaultException at the
                // caller.
                throw new InvalidOperationException(reply.Text);
            }
            int value = 0;
            for (int index = 0; index < parameters.Length; index++)
            {
                if (parameters[index].ParameterType.IsByRef)
                {
                    args[index] = Deserialize(reply.Values[value++], parameters[index].ParameterType);
                }
            }
            // Only ref and out arguments come back: the operation's return value is never sent,
            // and the proxy gives null, unlike WCF, which returns the result of a two-way
            // operation.
            return null;
        }

        private void ReadFrames(bool isService)
        {
            try
            {
                if (isService)
                {
                    _operationContext = new OperationContext(this, _reader.ReadString());
                }
                while (true)
                {
                    Frame frame = new Frame();
                    frame.Kind = _reader.ReadByte();
                    frame.Id = _reader.ReadInt32();
                    frame.Text = _reader.ReadString();
                    frame.Values = new byte[_reader.ReadInt32()][];
                    for (int index = 0; index < frame.Values.Length; index++)
                    {
                        frame.Values[index] = _reader.ReadBytes(_reader.ReadInt32());
                    }

                    if (frame.Kind == CALL)
                    {
                        _calls.Add(() => RunCall(frame));
                        continue;
                    }
                    TaskCompletionSource<Frame> pending;
                    lock (_dictionaryPending)
                    {
                        _dictionaryPending.Remove(frame.Id, out pending);
                    }
                    pending.SetResult(frame);
                }
            }
            catch (Exception)
            {
                // The connection has ended: what waits on it fails, and Closed follows the calls already read.
                lock (_dictionaryPending)
                {
                    _ended = true;
                    foreach (TaskCompletionSource<Frame> pending in _dictionaryPending.Values)
                    {
                        pending.SetException(new IOException("The connection has ended."));
                    }
                    _dictionaryPending.Clear();
                }
                _calls.Add(() =>
                {
                    Closed?.Invoke(this, EventArgs.Empty);
                    _socket.Dispose();
                });
                _calls.CompleteAdding();
            }
        }

        private void RunCalls()
        {
            foreach (Action call in _calls.GetConsumingEnumerable())
            {
                try
                {
                    call();
                }
                catch (IOException)
                {
                    // The caller is gone: no one waits for the reply.
                }
            }
        }

        private void RunCall(Frame frame)
        {
            byte kind = REPLY;
            string text = string.Empty;
            List<byte[]> values = new List<byte[]>();
            try
            {
                MethodInfo method = _localContract.GetMethod(frame.Text);
                ParameterInfo[] parameters = method.GetParameters();
                object[] args = new object[parameters.Length];
                for (int index = 0; index < parameters.Length; index++)
                {
                    args[index] = Deserialize(frame.Values[index], parameters[index].ParameterType);
                }
                OperationContext.Current = _operationContext;
                method.Invoke(_localObject, args);
                values = Serialize(parameters, args, true);
            }
            catch (Exception exception)
            {
                kind = FAULT;
                // The session keeps serving calls after an operation throws, unlike WCF, where an
                // exception other than FaultException faults a sessionful channel.
                text = (exception.InnerException ?? exception).Message;
            }
            if (frame.Id != 0)
            {
                Send(kind, frame.Id, text, values);
            }
        }

        private void Send(byte kind, int id, string text, List<byte[]> values)
        {
            lock (_writer)
            {
                _writer.Write(kind);
                _writer.Write(id);
                _writer.Write(text);
                _writer.Write(values.Count);
                foreach (byte[] value in values)
                {
                    _writer.Write(value.Length);
                    _writer.Write(value);
                }
                _writer.Flush();
            }
        }

        private static List<byte[]> Serialize(ParameterInfo[] parameters, object[] args, bool refOnly)
        {
            List<byte[]> values = new List<byte[]>();
            for (int index = 0; index < parameters.Length; index++)
            {
                Type type = parameters[index].ParameterType;
                if (!refOnly || type.IsByRef)
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        new DataContractSerializer(type.IsByRef ? type.GetElementType() : type).WriteObject(memoryStream, args[index]);
                        values.Add(memoryStream.ToArray());
                    }
                }
            }
            return values;
        }

        private static object Deserialize(byte[] value, Type type)
        {
            return new DataContractSerializer(type.IsByRef ? type.GetElementType() : type).ReadObject(new MemoryStream(value));
        }

        private sealed class Frame
        {
            public byte Kind;
            public int Id;
            public string Text;
            public byte[][] Values;
        }
    }
}
