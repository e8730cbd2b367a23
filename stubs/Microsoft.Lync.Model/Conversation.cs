// Stand-in for the Lync 2013 client SDK (Microsoft.Lync.Model.Conversation): conversations, their participants
// and IM modalities, kept in memory. OpenIncomingConversation, Receive and Leave play the other person for tests;
// SentMessages and ComposingCount hold what was sent to the conversation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Lync.Model.Conversation
{
    public enum ConversationState
    {
        Inactive,
        Active,
        Terminated
    }

    public enum ConversationProperty
    {
        TargetContact,
        Subject
    }

    public enum ModalityTypes
    {
        InstantMessage
    }

    public enum ModalityAction
    {
        SendInstantMessage,
        SetIMComposing
    }

    public enum InstantMessageContentType
    {
        PlainText,
        Html
    }

    public class ConversationManagerEventArgs : EventArgs
    {
        internal ConversationManagerEventArgs(Conversation conversation)
        {
            Conversation = conversation;
        }

        public Conversation Conversation { get; private set; }
    }

    public class ParticipantCollectionChangedEventArgs : EventArgs
    {
        internal ParticipantCollectionChangedEventArgs(Participant participant)
        {
            Participant = participant;
        }

        public Participant Participant { get; private set; }
    }

    public class ConversationStateChangedEventArgs : EventArgs
    {
        internal ConversationStateChangedEventArgs(ConversationState oldState, ConversationState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public ConversationState OldState { get; private set; }

        public ConversationState NewState { get; private set; }
    }

    public class MessageSentEventArgs : EventArgs
    {
        internal MessageSentEventArgs(string text, IDictionary<InstantMessageContentType, string> contents)
        {
            Text = text;
            Contents = contents;
        }

        public string Text { get; private set; }

        public IDictionary<InstantMessageContentType, string> Contents { get; private set; }
    }

    public class ModalityStateChangedEventArgs : EventArgs
    {
    }

    public class ConversationManager
    {
        private readonly Self _self;
        private readonly ContactManager _contactManager;
        private readonly List<Conversation> _conversations = new List<Conversation>();

        internal ConversationManager(Self self, ContactManager contactManager)
        {
            _self = self;
            _contactManager = contactManager;
        }

        public event EventHandler<ConversationManagerEventArgs> ConversationAdded;
        public event EventHandler<ConversationManagerEventArgs> ConversationRemoved;

        public IList<Conversation> Conversations
        {
            get
            {
                return _conversations.AsReadOnly();
            }
        }

        // Someone opens an IM conversation with me: ConversationAdded, then ParticipantAdded for each participant.
        public Conversation OpenIncomingConversation(string fromUri, string displayName)
        {
            Contact them = _contactManager.GetContactByUri(fromUri);
            them.Store(ContactInformationType.DisplayName, displayName);
            them.Store(ContactInformationType.PrimaryDisplayName, displayName);
            Conversation conversation = new Conversation(this, _self.Contact, them);
            _conversations.Add(conversation);
            if (ConversationAdded != null)
            {
                // Handlers here run on the caller's thread before this method returns, where Lync
                // raises its events from a thread of its own.
                ConversationAdded(this, new ConversationManagerEventArgs(conversation));
            }
            conversation.AddParticipants();
            return conversation;
        }

        internal void Remove(Conversation conversation)
        {
            _conversations.Remove(conversation);
            if (ConversationRemoved != null)
            {
                ConversationRemoved(this, new ConversationManagerEventArgs(conversation));
            }
        }
    }

    public class Conversation
    {
        private readonly ConversationManager _manager;
        private readonly List<Participant> _participants;
        private readonly List<IDictionary<InstantMessageContentType, string>> _sentMessages = new List<IDictionary<InstantMessageContentType, string>>();

        internal Conversation(ConversationManager manager, Contact self, Contact them)
        {
            _manager = manager;
            State = ConversationState.Inactive;
            SelfParticipant = new Participant(this, self);
            _participants = new List<Participant> { SelfParticipant, new Participant(this, them) };
            Modalities = new Dictionary<ModalityTypes, Modality>();
            Modalities[ModalityTypes.InstantMessage] = SelfParticipant.Modalities[ModalityTypes.InstantMessage];
            Properties = new Dictionary<ConversationProperty, object>();
            Properties[ConversationProperty.TargetContact] = them;
            Properties[ConversationProperty.Subject] = string.Empty;
        }

        public event EventHandler<ParticipantCollectionChangedEventArgs> ParticipantAdded;
        public event EventHandler<ParticipantCollectionChangedEventArgs> ParticipantRemoved;
        public event EventHandler<ConversationStateChangedEventArgs> StateChanged;

        public ConversationState State { get; private set; }

        public Participant SelfParticipant { get; private set; }

        public IDictionary<ModalityTypes, Modality> Modalities { get; private set; }

        public IDictionary<ConversationProperty, object> Properties { get; private set; }

        // Each message sent to the conversation, by content type.
        public IList<IDictionary<InstantMessageContentType, string>> SentMessages
        {
            get
            {
                return _sentMessages.AsReadOnly();
            }
        }

        // How often "is typing" was shown.
        public int ComposingCount { get; internal set; }

        public bool CanSetProperty(ConversationProperty property)
        {
            return property == ConversationProperty.Subject;
        }

        public IAsyncResult BeginSetProperty(ConversationProperty property, object value, AsyncCallback callback, object state)
        {
            Properties[property] = value;
            return CompletedResult.Complete(callback, state, null);
        }

        public void EndSetProperty(IAsyncResult result)
        {
            CompletedResult.End(result);
        }

        public void End()
        {
            if (State != ConversationState.Terminated)
            {
                ChangeState(ConversationState.Terminated);
                _manager.Remove(this);
            }
        }

        // The other person sends an IM; html, when given, is its HTML form.
        public void Receive(string text, string html = null)
        {
            Dictionary<InstantMessageContentType, string> contents = new Dictionary<InstantMessageContentType, string>();
            contents[InstantMessageContentType.PlainText] = text;
            if (html != null)
            {
                contents[InstantMessageContentType.Html] = html;
            }
            ((InstantMessageModality)_participants[1].Modalities[ModalityTypes.InstantMessage]).Receive(new MessageSentEventArgs(text, contents));
        }

        // The other person leaves, which ends the conversation.
        public void Leave()
        {
            if (ParticipantRemoved != null)
            {
                ParticipantRemoved(this, new ParticipantCollectionChangedEventArgs(_participants[1]));
            }
            End();
        }

        internal void ChangeState(ConversationState newState)
        {
            ConversationState oldState = State;
            State = newState;
            if (StateChanged != null)
            {
                StateChanged(this, new ConversationStateChangedEventArgs(oldState, newState));
            }
        }

        internal void AddParticipants()
        {
            foreach (Participant participant in _participants)
            {
                if (ParticipantAdded != null)
                {
                    ParticipantAdded(this, new ParticipantCollectionChangedEventArgs(participant));
                }
            }
        }

        internal bool Holds(string uri)
        {
            return _participants.Any(p => p.Contact.Uri == uri);
        }

        internal void Record(IDictionary<InstantMessageContentType, string> message)
        {
            _sentMessages.Add(message);
        }
    }

    public class Participant
    {
        internal Participant(Conversation conversation, Contact contact)
        {
            Contact = contact;
            Modalities = new Dictionary<ModalityTypes, Modality>();
            Modalities[ModalityTypes.InstantMessage] = new InstantMessageModality(conversation, this);
        }

        public Contact Contact { get; private set; }

        public IDictionary<ModalityTypes, Modality> Modalities { get; private set; }
    }

    public class Modality
    {
        internal Modality(Conversation conversation, Participant participant)
        {
            Conversation = conversation;
            Participant = participant;
        }

        public Conversation Conversation { get; private set; }

        public Participant Participant { get; private set; }

        // Accepting the IM modality makes the conversation active.
        public void Accept()
        {
            if (Conversation.State == ConversationState.Inactive)
            {
                Conversation.ChangeState(ConversationState.Active);
            }
        }

        public bool CanInvoke(ModalityAction action)
        {
            // The action is ignored in this stub: every action is allowed exactly when the
            // conversation is active, where Lync answers for each action on its own.
            return Conversation.State == ConversationState.Active;
        }
    }

    public class InstantMessageModality : Modality
    {
        internal InstantMessageModality(Conversation conversation, Participant participant)
            : base(conversation, participant)
        {
        }

        public event EventHandler<MessageSentEventArgs> InstantMessageReceived;

        public IAsyncResult BeginSendMessage(string message, AsyncCallback callback, object state)
        {
            Dictionary<InstantMessageContentType, string> contents = new Dictionary<InstantMessageContentType, string>();
            contents[InstantMessageContentType.PlainText] = message;
            return BeginSendMessage(contents, callback, state);
        }

        public IAsyncResult BeginSendMessage(IDictionary<InstantMessageContentType, string> formattedMessage, AsyncCallback callback, object state)
        {
            // Nothing is delivered in this stub; a copy of the message is only kept in
            // SentMessages, where Lync sends it to the other participants.
            Conversation.Record(new Dictionary<InstantMessageContentType, string>(formattedMessage));
            return CompletedResult.Complete(callback, state, null);
        }

        public IAsyncResult BeginSetComposing(bool isComposing, AsyncCallback callback, object state)
        {
            if (isComposing)
            {
                // Lync shows the typing notice to the other participants; in this stub true only
                // counts and false does nothing.
                Conversation.ComposingCount++;
            }
            return CompletedResult.Complete(callback, state, null);
        }

        internal void Receive(MessageSentEventArgs message)
        {
            if (InstantMessageReceived != null)
            {
                InstantMessageReceived(this, message);
            }
        }
    }
}
