// Stand-in for the Lync 2013 client SDK (Microsoft.Lync.Model) and the running client behind it.
// It keeps the client's state in memory and raises the events that Elyza 2013 handles;
// Start, Stop and ChangeState play the client's side for tests.
using System;
using System.Threading;

namespace Microsoft.Lync.Model
{
    public enum ClientState
    {
        Invalid,
        Uninitialized,
        SignedOut,
        SigningIn,
        SignedIn,
        SigningOut,
        ShuttingDown,
        Initializing
    }

    public class ClientStateChangedEventArgs : EventArgs
    {
        internal ClientStateChangedEventArgs(ClientState newState)
        {
            NewState = newState;
        }

        public ClientState NewState { get; private set; }
    }

    public class ClientNotFoundException : Exception
    {
        internal ClientNotFoundException()
            : base("The Lync client is not running.")
        {
        }
    }

    public class NotSignedInException : Exception
    {
    }

    public class LyncClient
    {
        private static LyncClient _running;

        private LyncClient(string selfUri)
        {
            ContactManager = new ContactManager();
            Self = new Self(ContactManager.GetContactByUri(selfUri));
            ConversationManager = new Conversation.ConversationManager(Self, ContactManager);
            State = ClientState.SignedIn;
        }

        public event EventHandler<ClientStateChangedEventArgs> StateChanged;
        public event EventHandler ClientDisconnected;

        public ClientState State { get; private set; }

        public Self Self { get; private set; }

        public ContactManager ContactManager { get; private set; }

        public Conversation.ConversationManager ConversationManager { get; private set; }

        /// <summary>
        /// sideBySide is ignored in this stub, where Lync uses it to choose the side-by-side
        /// client.
        /// </summary>
        public static LyncClient GetClient(bool sideBySide)
        {
            if (_running == null)
            {
                throw new ClientNotFoundException();
            }
            return _running;
        }

        public static Extensibility.Automation GetAutomation()
        {
            return new Extensibility.Automation(GetClient(false).ConversationManager);
        }

        // Starts the client, signed in as the given user (e.g. sip:me@contoso.com).
        public static LyncClient Start(string selfUri)
        {
            _running = new LyncClient(selfUri);
            return _running;
        }

        // The client goes away.
        public static void Stop()
        {
            LyncClient client = _running;
            _running = null;
            if (client != null && client.ClientDisconnected != null)
            {
                client.ClientDisconnected(client, EventArgs.Empty);
            }
        }

        public void ChangeState(ClientState newState)
        {
            State = newState;
            if (StateChanged != null)
            {
                StateChanged(this, new ClientStateChangedEventArgs(newState));
            }
        }
    }

    // Every Begin... call of the stand-in completes at once, before it returns.
    internal class CompletedResult : IAsyncResult
    {
        private readonly object _value;

        private CompletedResult(object asyncState, object value)
        {
            AsyncState = asyncState;
            _value = value;
        }

        public object AsyncState { get; private set; }

        public WaitHandle AsyncWaitHandle
        {
            get
            {
                return new ManualResetEvent(true);
            }
        }

        public bool CompletedSynchronously
        {
            get
            {
                return true;
            }
        }

        public bool IsCompleted
        {
            get
            {
                return true;
            }
        }

        internal static IAsyncResult Complete(AsyncCallback callback, object asyncState, object value)
        {
            CompletedResult result = new CompletedResult(asyncState, value);
            if (callback != null)
            {
                callback(result);
            }
            return result;
        }

        internal static object End(IAsyncResult result)
        {
            CompletedResult completed = result as CompletedResult;
            if (completed == null)
            {
                throw new ArgumentException("The result was not given by this client.", "result");
            }
            return completed._value;
        }
    }
}
