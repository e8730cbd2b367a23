// Stand-in for the Lync 2013 client SDK (Microsoft.Lync.Model.Extensibility): Automation brings up the conversation
// window of the conversation that holds the recipients.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Lync.Model.Extensibility
{
    public enum AutomationModalities
    {
        InstantMessage
    }

    public enum AutomationModalitySettings
    {
        FirstInstantMessage,
        SupressPresenceWindow
    }

    public class ConversationWindow
    {
        internal ConversationWindow(Conversation.Conversation conversation)
        {
            Conversation = conversation;
        }

        public Conversation.Conversation Conversation { get; private set; }
    }

    public class Automation
    {
        private readonly Conversation.ConversationManager _conversationManager;

        internal Automation(Conversation.ConversationManager conversationManager)
        {
            _conversationManager = conversationManager;
        }

        public IAsyncResult BeginStartConversation(AutomationModalities modalities, IEnumerable<string> participantUris, IDictionary<AutomationModalitySettings, object> contextData, AsyncCallback callback, object state)
        {
            // Lync starts a conversation with these participants; this stub only finds an existing
            // one holding all of them, and First throws when none does.
            Conversation.Conversation conversation = _conversationManager.Conversations.First(c => participantUris.All(c.Holds));
            return CompletedResult.Complete(callback, state, new ConversationWindow(conversation));
        }

        public ConversationWindow EndStartConversation(IAsyncResult result)
        {
            return (ConversationWindow)CompletedResult.End(result);
        }
    }
}
