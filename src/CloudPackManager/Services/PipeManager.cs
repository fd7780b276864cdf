/*
 * Keeps one client connection to a named pipe server and hands it out through a lazily created
 * shared instance. CreateClientPipe builds the client, attaches whichever handlers are given and
 * starts it. CloseAllPipe announces CLOSED before stopping the client, and SendMsgToBH pushes any
 * text while a client exists.
 */
using CloudPackManager.Enums;
using CloudPackManager.Pipe;
using System;

namespace CloudPackManager.Services
{
    public class PipeManager
    {
        private static PipeManager _Instance;

        /// <summary>
        /// Created on first access without a lock; the public constructor still allows other
        /// instances.
        /// </summary>
        public static PipeManager Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new PipeManager();
                }
                return _Instance;
            }
        }

        private readonly object lock_object = new object();

        private NamedPipeClient<string> ClientPipe;

        public PipeManager()
        {

        }

        public bool CreateClientPipe(ConnectionEventHandler<string, string> onConnected, ConnectionEventHandler<string, string> onDisconnected, ConnectionMessageEventHandler<string, string> onServerMessage, PipeExceptionEventHandler onException)
        {
            // Any earlier client is dropped without being stopped; only CloseAllPipe stops one.
            ClientPipe = null;
            try
            {
                ClientPipe = new NamedPipeClient<string>("BH2LMSERVER", ".");

                if (onConnected != null)
                {
                    ClientPipe.Connected += onConnected;
                }
                if (onDisconnected != null)
                {
                    ClientPipe.Disconnected += onDisconnected;
                }
                if (onServerMessage != null)
                {
                    ClientPipe.ServerMessage += onServerMessage;
                }
                if (onException != null)
                {
                    ClientPipe.Error += onException;
                }
                ClientPipe.Start();
            }
            catch (Exception e)
            {
                Assistant.LogToFile(e.Message);
                // A failed construction or start leaves ClientPipe null, so the method returns
                // false and SendMsgToBH does nothing.
                ClientPipe = null;
            }

            return ClientPipe != null;
        }

        public void CloseAllPipe()
        {
            lock (lock_object)
            {
                if (ClientPipe != null)
                {
                    try
                    {
                        // A failure to send CLOSED is ignored so that Stop still runs.
                        ClientPipe.PushMessage(BH_LM_COMMAND.CLOSED.ToString());
                    }
                    catch
                    {

                    }
                    ClientPipe.Stop();
                    ClientPipe = null;
                }
            }
        }

        public void SendMsgToBH(string msg)
        {
            // Does not take lock_object, unlike CloseAllPipe.
            if (ClientPipe != null)
            {
                try
                {
                    ClientPipe.PushMessage(msg);
                }
                catch (Exception e)
                {
                    Assistant.LogToFile(e.Message);
                }
            }
        }
    }
}
