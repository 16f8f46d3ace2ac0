// Stand-in for the client library of the display's management server, which no package registry
// serves. It holds only the members that MdaBridge calls, and it talks to the server for real over a
// local named pipe named after the server, each message a length-prefixed string.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using MAXHUB.WCF.Network;

namespace MAXHUB.WCF.Framework
{
    public enum ServiceState
    {
        Disconnected,
        Connected
    }

    public class ClientService
    {
        private const int ConnectTimeout = 2000;
        private Func<string, string, string> m_responder;
        private Action<string, string> m_notifier;
        private NamedPipeClientStream m_pipe;
        private BinaryReader m_reader;
        private BinaryWriter m_writer;

        public event EventHandler<ServiceState> ServerStateChanged;
        public event EventHandler ServerFaulted;
        public event ErrorEventHandler ErrorOccurred;

        public ClientService(string clientName)
        {
        }

        /// <summary>
        /// The handlers are kept for requests and notifications that the server sends on its own.
        /// </summary>
        public void RegisterResponder(Func<string, string, string> responder)
        {
            m_responder = responder;
        }

        public void RegisterNotifier(Action<string, string> notifier)
        {
            m_notifier = notifier;
        }

        /// <summary>
        /// A server that can't be reached raises ErrorOccurred and leaves the client disconnected.
        /// </summary>
        public void Start(string serverName)
        {
            NamedPipeClientStream pipe = new NamedPipeClientStream(".", serverName, PipeDirection.InOut);
            try
            {
                pipe.Connect(ConnectTimeout);
            }
            catch (Exception ex)
            {
                pipe.Dispose();
                ErrorOccurred?.Invoke(this, new ErrorEventArgs(ex));
                return;
            }

            m_pipe = pipe;
            m_reader = new BinaryReader(pipe);
            m_writer = new BinaryWriter(pipe);
            ServerStateChanged?.Invoke(this, ServiceState.Connected);
        }

        public void Stop(bool wait)
        {
            if (m_pipe == null)
            {
                return;
            }

            m_pipe.Dispose();
            m_pipe = null;
            ServerStateChanged?.Invoke(this, ServiceState.Disconnected);
        }

        /// <summary>
        /// Sends the content and waits for the reply no longer than the header's timeout. A failure
        /// raises ErrorOccurred, drops the connection and is thrown.
        /// </summary>
        public ResponseMessage Request(RequestMessage request)
        {
            try
            {
                if (m_pipe == null)
                {
                    throw new InvalidOperationException($"Not connected to {request.Header.ServerName}");
                }

                m_writer.Write(request.Content);
                m_writer.Flush();
                Task<string> reply = Task.Run(() => m_reader.ReadString());
                if (!((IAsyncResult)reply).AsyncWaitHandle.WaitOne(request.Header.Timeout))
                {
                    throw new TimeoutException($"No reply from {request.Header.ServerName} in {request.Header.Timeout} ms");
                }

                return new ResponseMessage(reply.GetAwaiter().GetResult());
            }
            catch (Exception ex)
            {
                if (ex is IOException)
                {
                    ServerFaulted?.Invoke(this, EventArgs.Empty);
                }

                ErrorOccurred?.Invoke(this, new ErrorEventArgs(ex));
                Stop(false);
                throw;
            }
        }
    }
}

namespace MAXHUB.WCF.Network
{
    public class RequestMessageHeader
    {
        public RequestMessageHeader(string serverName, int timeout, object state)
        {
            ServerName = serverName;
            Timeout = timeout;
        }

        public string ServerName { get; }

        public int Timeout { get; }
    }

    public class RequestMessage
    {
        public RequestMessage(RequestMessageHeader header, string content)
        {
            Header = header;
            Content = content;
        }

        public RequestMessageHeader Header { get; }

        public string Content { get; }
    }

    public class ResponseMessage
    {
        public ResponseMessage(string content)
        {
            Content = content;
        }

        public string Content { get; }
    }
}
