/*
 * Client end of the named pipe to the host program. Each message is framed as a 4-byte
 * little-endian length followed by that many UTF-8 bytes, in both directions.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace CloudPackManager.Pipe
{
    public delegate void ConnectionEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection);
    public delegate void ConnectionMessageEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection, TRead message);
    public delegate void PipeExceptionEventHandler(Exception exception);

    /// <summary>One connected pipe: reads framed messages until the link drops, and writes them.</summary>
    public class NamedPipeConnection<TRead, TWrite>
    {
        private readonly PipeStream _stream;
        private readonly object _writeLock = new object();

        public string Name { get; }
        public bool IsConnected => _stream.IsConnected;

        public NamedPipeConnection(string name, PipeStream stream)
        {
            Name = name;
            _stream = stream;
        }

        /// <summary>Returns the next message, or null when the other end has gone.</summary>
        public TRead ReadMessage()
        {
            var header = ReadExactly(4);
            if (header == null) return default;
            var body = ReadExactly(BitConverter.ToInt32(header, 0));
            if (body == null) return default;
            return (TRead)(object)Encoding.UTF8.GetString(body);
        }

        public void PushMessage(TWrite message)
        {
            var body = Encoding.UTF8.GetBytes(message?.ToString() ?? "");
            lock (_writeLock)
            {
                _stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
                _stream.Write(body, 0, body.Length);
                _stream.Flush();
            }
        }

        public void Close()
        {
            _stream.Dispose();
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n <= 0) return null;
                read += n;
            }
            return buffer;
        }
    }

    /// <summary>
    /// Start connects in the background, waiting until the server is there (messages pushed meanwhile
    /// are sent once it is); it raises Connected,
    /// ServerMessage for each message and Disconnected when the link drops, then waits for the
    /// server again until Stop is called.
    /// </summary>
    public class NamedPipeClient<T>
    {
        private readonly string _pipeName;
        private readonly string _serverName;
        private volatile bool _stopped;
        private NamedPipeConnection<T, T> _connection;
        private readonly System.Collections.Generic.Queue<T> _pending = new System.Collections.Generic.Queue<T>();
        private bool _wasConnected;

        public event ConnectionEventHandler<T, T> Connected;
        public event ConnectionEventHandler<T, T> Disconnected;
        public event ConnectionMessageEventHandler<T, T> ServerMessage;
        public event PipeExceptionEventHandler Error;

        public NamedPipeClient(string pipeName, string serverName)
        {
            _pipeName = pipeName;
            _serverName = serverName;
        }

        public void Start()
        {
            _stopped = false;
            new Thread(Listen) { IsBackground = true, Name = "Pipe " + _pipeName }.Start();
        }

        /// <summary>Sends the message, or keeps it until the server is there.</summary>
        public void PushMessage(T message)
        {
            NamedPipeConnection<T, T> connection;
            lock (_pending)
            {
                connection = _connection;
                if (connection == null)
                {
                    // Only the first wait for the server keeps messages; while the link is down they are lost.
                    if (!_wasConnected)
                        _pending.Enqueue(message);
                    return;
                }
            }
            connection.PushMessage(message);
        }

        public void Stop()
        {
            _stopped = true;
            _connection?.Close();
            _connection = null;
        }

        private void Listen()
        {
            while (!_stopped)
            {
                var stream = new NamedPipeClientStream(_serverName, _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    stream.Connect(1000);
                }
                catch (Exception e) when (e is TimeoutException || e is IOException)
                {
                    stream.Dispose();
                    Thread.Sleep(1000);
                    continue;
                }
                var connection = new NamedPipeConnection<T, T>(_pipeName, stream);
                try
                {
                    lock (_pending)
                    {
                        while (_pending.Count > 0)
                            connection.PushMessage(_pending.Dequeue());
                        _connection = connection;
                        _wasConnected = true;
                    }
                    Connected?.Invoke(connection);
                    T message;
                    while ((message = connection.ReadMessage()) != null)
                        ServerMessage?.Invoke(connection, message);
                }
                catch (Exception e)
                {
                    if (!_stopped) Error?.Invoke(e);
                }
                lock (_pending)
                    if (_connection == connection) _connection = null;
                connection.Close();
                if (!_stopped) Disconnected?.Invoke(connection);
            }
        }
    }
}
