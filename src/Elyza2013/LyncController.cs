/*
 * Connects to a Lync client that is already running, tracks its state, and answers instant
 * messages sent to the signed-in user. Init gets the client and caches its conversation manager,
 * contact manager, self and automation objects through SetupLyncClient, then subscribes handlers
 * in WireUpEvents; DeInit unsubscribes them and clears the references. When a conversation is
 * added, its IM modality is accepted and the conversation is paired with its own Charles object in
 * a dictionary; when a remote participant joins, their IM modality is hooked to
 * InstantMessageReceived. Text that starts with '/' is parsed as a remote-control command, and
 * other text is cleaned and passed to that conversation's Charles. Any reply goes back as plain
 * text or styled HTML, and state changes and log lines leave the class only through its events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using System.Drawing;

namespace Elyza2013
{
    public class LyncController
    {
        /// <summary>
        /// Set by Init and cleared by DeInit or ClientDisconnected. WhoAmI dereferences it without
        /// a check, so WhoAmI needs a successful Init first.
        /// </summary>
        private LyncClient _lyncClient;
        /// <summary>
        /// Starts as not running, so a controller that never reached a client reports that state.
        /// </summary>
        private LyncClientState _clientState = LyncClientState.lcsNotRunning;
        /// <summary>
        /// Becomes Initialised only at the end of a successful Init, Error after a failed Init or
        /// Probe, and Uninitialised again in DeInit.
        /// </summary>
        private LyncControllerState _controllerState = LyncControllerState.lcnsUninitialised;
        /// <summary>
        /// These four references are filled from the same client in SetupLyncClient and nulled in
        /// DeInit. The handlers below use them without null checks, so they rely on Init having
        /// succeeded.
        /// </summary>
        private Microsoft.Lync.Model.Extensibility.Automation _automation;
        private Microsoft.Lync.Model.Self _self;
        private ContactManager _contactManager;
        private Microsoft.Lync.Model.Conversation.ConversationManager _conversationManager;

        public event EventHandler<LyncClientStateChangeEventArgs> ClientStateChanged;
        public event EventHandler<LyncControllerStateChangeEventArgs> ControllerStateChanged;
        /// <summary>
        /// Both participant events pass the participant's display name as the sender argument
        /// instead of this controller; ConversationParticipantClear passes null as sender.
        /// </summary>
        public event EventHandler ConversationParticipantAdded;
        public event EventHandler ConversationParticipantRemoved;
        public event EventHandler ConversationParticipantClear;
        public event EventHandler<LoggerEventArgs> LogThis;

        /// <summary>
        /// One Charles per conversation, keyed by the Conversation object. Entries are added in
        /// Conversations_ConversationAdded, removed in Conversations_ConversationRemoved and read
        /// by the message handler. Add throws ArgumentException for a key already present, and the
        /// indexer throws KeyNotFoundException for a conversation that was never added.
        /// </summary>
        private Dictionary<Conversation, Charles> elizas = new Dictionary<Conversation, Charles>(); 

        /// <summary>
        /// Does nothing; Init must be called before any member that touches the client.
        /// </summary>
        public LyncController()
        {
        }

        public LyncClientState ClientState
        {
            get
            {
                return _clientState;
            }
            protected set
            {
                // The field is stored before notifying, so handlers that read ClientState see the
                // new value. No comparison is made, so setting the same value again still raises
                // the event.
                _clientState = value;
                if (ClientStateChanged != null)
                {
                    try
                    {
                        // Invoke runs the handlers synchronously through the dispatcher of the
                        // calling thread. Any exception they throw is swallowed, so a failing
                        // subscriber does not reach the code that set the state.
                        Dispatcher.CurrentDispatcher.Invoke(ClientStateChanged, this, new LyncClientStateChangeEventArgs(value));
                    }
                    catch
                    { }
                }
            }
        }

        public LyncControllerState ControllerState
        {
            get
            {
                return _controllerState;
            }
            protected set
            {
                // The value is stored at once, but the notification is only queued.
                _controllerState = value;
                if (ControllerStateChanged != null)
                {
                    try
                    {
                        // BeginInvoke queues the handlers at Input priority on the setting
                        // thread's dispatcher instead of running them now. When they run, a later
                        // set may already have changed ControllerState, while their event args
                        // still carry the value queued here.
                        Dispatcher.CurrentDispatcher.BeginInvoke(ControllerStateChanged, DispatcherPriority.Input, this, new LyncControllerStateChangeEventArgs(value));
                    }
                    catch
                    { }
                }
            }
        }

        public string WhoAmI
        {
            get
            {
                // Reads the live Self from the client rather than the cached _self, and throws if
                // _lyncClient is null.
                return _lyncClient.Self.Contact.Uri;
            }
        }

        public void Init()
        {
            try
            {
                // The client is fetched here and again inside SetupLyncClient; this copy only
                // decides whether setup runs at all.
                _lyncClient = LyncClient.GetClient(false);

                if (_lyncClient != null)
                {
                    // The order matters: SetupLyncClient fills the managers that WireUpEvents
                    // subscribes to, and ControllerState becomes Initialised only after both calls
                    // return.
                    SetupLyncClient();
                    WireUpEvents();
                    // The cast maps the SDK state to LyncClientState by numeric value, so the
                    // members of the two enums are matched by number.
                    this.ClientState = (LyncClientState)_lyncClient.State;
                    this.ControllerState = LyncControllerState.lcnsInitialised;
                }
            }
            catch (ClientNotFoundException)
            {
                // No running client: both states are recorded so callers can see why the
                // controller cannot be used.
                ClientState = LyncClientState.lcsNotRunning;
                ControllerState = LyncControllerState.lcnsError;
            }
            catch (NullReferenceException e)
            {
                // A NullReferenceException with _lyncClient still null is treated like a missing
                // client; one raised after the client was obtained is thrown on to the caller.
                if (_lyncClient == null)
                {
                    ClientState = LyncClientState.lcsNotRunning;
                    ControllerState = LyncControllerState.lcnsError;
                }
                else throw e; //otherwise it's a genuine exception
            }
            catch (Exception) //catch everything else
            {
                // Any other failure marks only the controller as errored and leaves ClientState as
                // it was.
                ControllerState = LyncControllerState.lcnsError;
            }
        }

        public void DeInit()
        {
            // Each handler is removed before its reference is dropped, so the client stops calling
            // into this controller. Every block is null-guarded, so a second DeInit or one after a
            // failed Init skips what is already cleared.
            if (_lyncClient != null)
            {
                _lyncClient.StateChanged -= LyncClient_StateChanged;
                _lyncClient.ClientDisconnected -= LyncClient_ClientDisconnected;
                _lyncClient = null;
                // ControllerState returns to Uninitialised only when a client was held; if
                // ClientDisconnected already cleared _lyncClient, the state keeps its current
                // value.
                ControllerState = LyncControllerState.lcnsUninitialised;
            }
            if (_conversationManager != null)
            {
                _conversationManager.ConversationAdded -= Conversations_ConversationAdded;
                _conversationManager.ConversationRemoved -= Conversations_ConversationRemoved;
                _conversationManager = null;
            }
            if (_contactManager != null)
            {
                _contactManager = null;
            }
            if (_self != null)
            {
                try
                {
                    // WireUpEvents treats a failure of this same Contact access as being signed
                    // out, so a failure here is ignored and _self is cleared anyway.
                    _self.Contact.ContactInformationChanged -= Self_ContactInformationChanged;
                }
                catch
                { }
                _self = null;
            }
            if (_automation != null)
            {
                _automation = null;
            }
        }

        /// <summary>
        /// Copies the client's current state into ClientState, which raises ClientStateChanged on
        /// every call that has a client, even when the state has not changed. While _lyncClient is
        /// null it does nothing. An exception while reading the state is taken to mean the client
        /// has gone, and both states are set to match.
        /// </summary>
        public void Probe()
        {
            try
            {
                if (_lyncClient != null)
                {
                    ClientState = (LyncClientState)_lyncClient.State;
                }
            }
            catch (Exception)
            {
                ClientState = LyncClientState.lcsNotRunning;
                ControllerState = LyncControllerState.lcnsError;
            }
        }

        public static string GetHumanReadableClientState(LyncClientState lcs)
        {
            // Maps each client state to display text; any value outside the listed cases falls
            // through to "Unknown".
            switch (lcs)
            {
                case LyncClientState.lcsInitializing: { return "Initialising"; }
                case LyncClientState.lcsInvalid: { return "Invalid"; }
                case LyncClientState.lcsShuttingDown: { return "Shutting Down"; }
                case LyncClientState.lcsSignedIn: { return "Signed In"; }
                case LyncClientState.lcsSignedOut: { return "Signed Out"; }
                case LyncClientState.lcsSigningIn: { return "Signing In"; }
                case LyncClientState.lcsSigningOut: { return "Signing Out"; }
                case LyncClientState.lcsUninitialized: { return "Uninitialised"; }
                case LyncClientState.lcsUnknown: { return "Unknown"; }
                case LyncClientState.lcsNotRunning: { return "Not Running"; }
            }
            return "Unknown";
        }

        public static string GetHumanReadableControllerState(LyncControllerState lcs)
        {
            // Values other than the three controller states fall through to "Unknown".
            switch (lcs)
            {
                case LyncControllerState.lcnsUninitialised: { return "Uninitialised"; }
                case LyncControllerState.lcnsInitialised: { return "Initialised"; }
                case LyncControllerState.lcnsError: { return "Error"; }
            }
            return "Unknown";
        }

        private void WireUpEvents()
        {
            // Must run after SetupLyncClient, because _lyncClient, _conversationManager and _self
            // are dereferenced without checks. The first four subscriptions are already in place
            // if the self-contact subscription then fails.
            _lyncClient.StateChanged += LyncClient_StateChanged;
            _lyncClient.ClientDisconnected += LyncClient_ClientDisconnected;
            _conversationManager.ConversationAdded += Conversations_ConversationAdded;
            _conversationManager.ConversationRemoved += Conversations_ConversationRemoved;
            try
            {
                _self.Contact.ContactInformationChanged += Self_ContactInformationChanged;
            }
            catch
            {
                // Failing to reach the self contact is read as the client being signed out.
                ClientState = LyncClientState.lcsSignedOut;
            }
        }

        private void SetupLyncClient()
        {
            // Any failure is swallowed, so fields after the failing step keep their earlier
            // values, which are null on a first Init.
            try
            {
                _lyncClient = LyncClient.GetClient(false);
                _conversationManager = _lyncClient.ConversationManager;
                _contactManager = _lyncClient.ContactManager;
                _self = _lyncClient.Self;
                // GetAutomation is static and separate from the client instance; this Automation
                // object starts the reply conversations in Conversation_ParticipantAdded.
                _automation = LyncClient.GetAutomation();
            }
            catch
            { }
        }

        public void LyncClient_StateChanged(object sender, ClientStateChangedEventArgs a)
        {
            // Every state change is mirrored into ClientState, but only the signed-in and
            // signed-out transitions are logged.
            ClientState = (LyncClientState)a.NewState;
            switch (a.NewState)
            {
                case Microsoft.Lync.Model.ClientState.SignedIn:
                    {
                        LogEvent("My client status changed", "Signed In");
                        break;
                    }
                case Microsoft.Lync.Model.ClientState.SignedOut:
                    {
                        LogEvent("My client status changed", "Signed Out");
                        break;
                    }
            }
        }

        public void LyncClient_ClientDisconnected(object sender, EventArgs a)
        {
            // The client reference is dropped without unsubscribing, and the state becomes
            // unknown. Probe does nothing while _lyncClient is null, so only a new Init can
            // reattach.
            if (_lyncClient != null)
                _lyncClient = null;
            ClientState = LyncClientState.lcsUnknown;
        }

        private void Conversations_ConversationAdded(object sender, ConversationManagerEventArgs e)
        {
            LogEvent("Conversation added", String.Format("Current conversations: {0}", _conversationManager.Conversations.Count));
            e.Conversation.ParticipantAdded += Conversation_ParticipantAdded;
            e.Conversation.ParticipantRemoved += Conversation_ParticipantRemoved;
            e.Conversation.StateChanged += Conversation_StateChanged;
            //Auto-accept instant message conversations
            if (e.Conversation.Modalities.ContainsKey(ModalityTypes.InstantMessage))
            {
                e.Conversation.Modalities[ModalityTypes.InstantMessage].Accept();
            }

            Charles aChatter = new CH_Eliza();
            // Add throws ArgumentException if this conversation is already a key, after the
            // handler subscriptions above have been made.
            elizas.Add(e.Conversation, aChatter);
        }

        private void Conversations_ConversationRemoved(object sender, ConversationManagerEventArgs e)
        {
            LogEvent("Conversation removed", String.Format("Current conversations: {0}", _conversationManager.Conversations.Count));
            elizas.Remove(e.Conversation);
            RemoveFromActiveConversations(e.Conversation);
            if (_conversationManager.Conversations.Count == 0)
            {
                if (ConversationParticipantClear != null)
                    ConversationParticipantClear(null, new EventArgs());
            }
        }

        //Fires when someone responds to Elyza
        private void Conversation_ParticipantAdded(object sender, ParticipantCollectionChangedEventArgs e)
        {
            // Skips the local user joining. The URIs are strings, so != compares their text, not
            // their references.
            if (e.Participant.Contact.Uri != (sender as Conversation).SelfParticipant.Contact.Uri)
            {
                if (GlobalVar.BlockFederation == true)
                {
                    //Check the domains of both the PM and the caller. If they're from different domains, be sure to shut it down!
                    if ((sender as Conversation).SelfParticipant.Contact.Uri.ToString().Substring((sender as Conversation).SelfParticipant.Contact.Uri.ToString().IndexOf("@")) !=
                        e.Participant.Contact.Uri.ToString().Substring(e.Participant.Contact.Uri.ToString().IndexOf("@")))
                        {
                            LogEvent("Domains don't match - REJECT", e.Participant.Contact.Uri.ToString().Substring(e.Participant.Contact.Uri.ToString().IndexOf("sip:") + 4));
                            (sender as Conversation).End();
                            return;
                        }
                }
                LogEvent("Conversation participant added", e.Participant.Contact.GetContactInformation(ContactInformationType.DisplayName).ToString());

                // sAutoReply stays empty, so the automation request below carries an empty first
                // message.
                string sAutoReply = "";

                // The handler is attached to the remote participant's IM modality, not the local
                // one, so InstantMessageReceived fires for text that participant sends.
                if (((Conversation)sender).Modalities.ContainsKey(ModalityTypes.InstantMessage))
                {
                    InstantMessageModality anIMPM = e.Participant.Modalities[ModalityTypes.InstantMessage] as InstantMessageModality;
                    anIMPM.InstantMessageReceived += InstantMessageModality_InstantMessageReceived;
                }
                // Options for the automation request: the first message text and presence-window
                // suppression.
                Dictionary<Microsoft.Lync.Model.Extensibility.AutomationModalitySettings, object> imProp = new Dictionary<Microsoft.Lync.Model.Extensibility.AutomationModalitySettings, object>();
                imProp.Add(Microsoft.Lync.Model.Extensibility.AutomationModalitySettings.FirstInstantMessage, sAutoReply);
                imProp.Add(Microsoft.Lync.Model.Extensibility.AutomationModalitySettings.SupressPresenceWindow, true);

                List<string> recipients = new List<string>();
                recipients.Add(e.Participant.Contact.Uri);

                // Subscribers receive the participant's display name as the sender argument.
                if (ConversationParticipantAdded != null)
                    ConversationParticipantAdded(e.Participant.Contact.GetContactInformation(ContactInformationType.DisplayName).ToString(), new EventArgs());
                // Asks Automation to start an IM conversation with this participant. The
                // Automation object is passed as the state so that StartConversationCallback can
                // call EndStartConversation on it.
                _automation.BeginStartConversation(Microsoft.Lync.Model.Extensibility.AutomationModalities.InstantMessage,
                                                                recipients, imProp, StartConversationCallback, _automation);
            }
        }

        //Fires when someone initiates a conversation with Elyza
        private void Conversation_StateChanged(object sender, ConversationStateChangedEventArgs e)
        {
            LogEvent("Conversation state changed", e.OldState.ToString() + " :> " + e.NewState.ToString());
            // Only the move from Active to Terminated is handled. The target contact is reported
            // as removed, a Blocked privacy relationship is reset to FRIENDS, and the conversation
            // is ended.
            if (e.OldState == ConversationState.Active && e.NewState == ConversationState.Terminated)
            {
                Conversation aConversation = (Conversation)sender;
                List<string> recipients = new List<string>();
                // A null target contact skips the contact steps, but the conversation is still
                // ended below.
                Contact theirContact = (Contact)aConversation.Properties[ConversationProperty.TargetContact];
                if (theirContact != null)
                {
                    try
                    {
                        // If the local activity text reads "Do not disturb" when the conversation
                        // ends, the same value the /avail command uses is published.
                        if ((sender as Conversation).SelfParticipant.Contact.GetContactInformation(ContactInformationType.Activity).ToString() == "Do not disturb")
                        {
                            UpdateMyStatus("3500");
                        }
                        if (ConversationParticipantRemoved != null)
                            ConversationParticipantRemoved(theirContact.GetContactInformation(ContactInformationType.DisplayName).ToString(), new EventArgs());
     
                        //Restore the privacy relationship. Revert to FRIENDS only if BLOCKED. Other settings can stay
                        AccessLevel aLevel = (AccessLevel)theirContact.Settings[ContactSetting.PrivacyRelationship];
                        string sThem = theirContact.Uri.ToString();
                        while (sThem.Contains("sip:"))
                        { sThem = sThem.Replace("sip:", ""); }
                        // Only Blocked is reverted; other levels stay as set.
                        // ChangePrivacyRelationship returns an empty string once the change has
                        // been started, so an empty result is logged as restored.
                        switch (aLevel)
                        {
                            case AccessLevel.Blocked:
                            {
                                if (ChangePrivacyRelationship(theirContact.Uri.ToString(), "FRIENDS") == string.Empty)
                                    LogEvent("Restored privacy relationship", sThem + " : FRIENDS");
                                else
                                    LogEvent("Failed to restore privacy", sThem);
                                break;
                            }
                        }
                        LogEvent("Conversation participant removed", theirContact.GetContactInformation(ContactInformationType.DisplayName).ToString());
                    }
                    catch
                    { }
                }
                try
                {
                    // End is tried even when the contact steps failed, and its own exceptions are
                    // swallowed.
                    aConversation.End();
                }
                catch
                { }
            }
        }

         private void InstantMessageModality_ModalityStateChanged(object sender, ModalityStateChangedEventArgs e)
        {
        }
        private void AVModality_ModalityStateChanged(object sender, ModalityStateChangedEventArgs e)
        {
        }
        private void AudioChannel_StateChanged(object sender, Microsoft.Lync.Model.Conversation.AudioVideo.ChannelStateChangedEventArgs e)
        {
        }
        private void VideoChannel_StateChanged(object sender, Microsoft.Lync.Model.Conversation.AudioVideo.ChannelStateChangedEventArgs e)
        {
        }

        /// <summary>
        /// Runs for each message a remote participant sends. The text loses its line breaks and is
        /// trimmed, then routed. A leading '/' selects remote-control commands when
        /// GlobalVar.EnableRemoteControl is set; other text goes to the conversation's Charles when
        /// GlobalVar.EnableELIZA is set. A command either sets sUserReply, sets sCommand to a value
        /// published through UpdateMyStatus, or acts directly. Any non-empty sUserReply is sent
        /// back through the same modality at the end.
        /// </summary>
        private void InstantMessageModality_InstantMessageReceived(object sender, MessageSentEventArgs e)
        {
            InstantMessageModality im = sender as InstantMessageModality;
            string sCommand = "";
            string sUserReply = "";
            string sParticipant = "";
            // sender is cast with as, so a sender that is not an IM modality produces no action.
            if (im != null)
            {
                string sSenderName = "";
                sSenderName = im.Participant.Contact.GetContactInformation(ContactInformationType.PrimaryDisplayName).ToString();
                sParticipant = im.Participant.Contact.Uri.ToString();
                string sThem = sParticipant;
                while (sThem.Contains("sip:"))
                {
                    sThem = sThem.Replace("sip:", "");
                }
                string value;
                bool isHTML = false;
                // Only whether the incoming message had an HTML part matters; that decides whether
                // the reply is sent as styled HTML.
                if (e.Contents.TryGetValue(InstantMessageContentType.Html, out value))
                {
                    isHTML = true;
                }
                // e.Text is used rather than the HTML content; for example "/dnd\r\n" becomes
                // "/dnd" before the checks below.
                string sMessageIn = e.Text;
                sMessageIn = sMessageIn.Replace("\n", string.Empty);
                sMessageIn = sMessageIn.Replace("\r", string.Empty);
                sMessageIn = sMessageIn.Trim();
                // IndexOf equal to 0 means the message starts with '/'. When remote control is
                // off, such messages get no reply and are not passed to Charles.
                if (sMessageIn.IndexOf("/") == 0)
                {
                    //Commands start with a /
                    if (GlobalVar.EnableRemoteControl == true)
                    {
                        // Drops the slash, so the prefix tests below see text such as pn "Hi".
                        sMessageIn = sMessageIn.Remove(0, 1);
                        //Check for Personal Note
                        if (sMessageIn.StartsWith("pn", StringComparison.OrdinalIgnoreCase))
                        {
                            sMessageIn = sMessageIn.Remove(0, 2);
                            sMessageIn = sMessageIn.Trim();
                            // With nothing after the command the note is cleared;
                            // ChangePersonalNote turns the empty text into a single space.
                            if (sMessageIn == string.Empty)
                            { ChangePersonalNote(sSenderName, sMessageIn); }
                            else
                            {
                                // The note must be quoted: the text between the first and last
                                // double quote is used. For example, pn say "hi" now trims to say
                                // "hi" now, then becomes hi" now, then hi. With no quote, or only
                                // one, nothing changes.
                                if (sMessageIn.IndexOf("\"") != -1)
                                {
                                    sMessageIn = sMessageIn.Remove(0, sMessageIn.IndexOf("\"") + 1);
                                    if (sMessageIn.LastIndexOf("\"") != -1)
                                    {
                                        sMessageIn = sMessageIn.Substring(0, sMessageIn.LastIndexOf("\""));
                                        ChangePersonalNote(sSenderName, sMessageIn);
                                    }
                                }
                            }
                        }
                        //Check for Subject
                        else if (sMessageIn.StartsWith("su", StringComparison.OrdinalIgnoreCase))
                        {
                            // Same parsing as the personal note, applied to the subject of the
                            // conversation the message came from.
                            sMessageIn = sMessageIn.Remove(0, 2);
                            sMessageIn = sMessageIn.Trim();
                            if (sMessageIn == string.Empty)
                            { ChangeSubject(im.Conversation, sSenderName, sMessageIn); }
                            else
                            {
                                if (sMessageIn.IndexOf("\"") != -1)
                                {
                                    sMessageIn = sMessageIn.Remove(0, sMessageIn.IndexOf("\"") + 1);
                                    if (sMessageIn.LastIndexOf("\"") != -1)
                                    {
                                        sMessageIn = sMessageIn.Substring(0, sMessageIn.LastIndexOf("\""));
                                        ChangeSubject(im.Conversation, sSenderName, sMessageIn);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Other commands are matched case-insensitively on at most their first
                            // three letters, e.g. "/Available" becomes "ava" and "/dnd" stays
                            // "dnd". Unmatched text leaves both sCommand and sUserReply empty, so
                            // nothing is sent.
                            sMessageIn = sMessageIn.ToLower();
                            if (sMessageIn.Length > 3) sMessageIn = sMessageIn.Substring(0, 3);
                            switch (sMessageIn)
                            {
                                case "ad":
                                case "add":
                                    {
                                        // Add and remove act on the sender's own URI; the reply is
                                        // the "(Y)" or "(N)" those methods return.
                                        sUserReply = AddContact(sParticipant);
                                        break;
                                    }
                                case "re":
                                case "rem":
                                case "remove":
                                    {
                                        sUserReply = DeleteContact(sParticipant);
                                        break;
                                    }
                                case "fr":
                                case "fri":
                                    {
                                        // ChangePrivacyRelationship returns empty when the change
                                        // has been started, so these commands send no reply unless
                                        // it failed or the level was BLOCKED. The log line is
                                        // written in every case.
                                        sUserReply = ChangePrivacyRelationship(sParticipant, "FRIENDS");
                                        LogEvent("Changed privacy relationship", sThem + " : FRIENDS");
                                        break;
                                    }
                                case "wo":
                                case "wor":
                                    {
                                        sUserReply = ChangePrivacyRelationship(sParticipant, "WORKGROUP");
                                        LogEvent("Changed privacy relationship", sThem + " : WORKGROUP");
                                        break;
                                    }
                                case "co":
                                case "col":
                                    {
                                        sUserReply = ChangePrivacyRelationship(sParticipant, "COLLEAGUE");
                                        LogEvent("Changed privacy relationship", sThem + " : COLLEAGUE");
                                        break;
                                    }
                                case "ex":
                                case "ext":
                                    {
                                        sUserReply = ChangePrivacyRelationship(sParticipant, "EXTERNAL");
                                        LogEvent("Changed privacy relationship", sThem + " : EXTERNAL");
                                        break;
                                    }
                                case "bl":
                                case "blo":
                                    {
                                        sUserReply = ChangePrivacyRelationship(sParticipant, "BLOCKED");
                                        LogEvent("Changed privacy relationship", sThem + " : BLOCKED");
                                        break;
                                    }
                                case "av":
                                case "ava":
                                case "available":
                                    {
                                        // Presence commands only choose a value here; it is
                                        // published once after the switch, passed unchanged to
                                        // UpdateMyStatus.
                                        sCommand = "3500";
                                        break;
                                    }
                                case "in":
                                case "ina":
                                case "inactive":
                                    {
                                        sCommand = "5500";
                                        break;
                                    }
                                case "bu":
                                case "bus":
                                case "busy":
                                    {
                                        sCommand = "6500";
                                        break;
                                    }
                                case "dn":
                                case "dnd":
                                    {
                                        sCommand = "9500";
                                        break;
                                    }
                                case "br":
                                case "brb":
                                    {
                                        sCommand = "12500";
                                        break;
                                    }
                                case "aw":
                                case "awa":
                                case "away":
                                    {
                                        sCommand = "15500";
                                        break;
                                    }
                                case "of":
                                case "off":
                                    {
                                        sCommand = "18500";
                                        break;
                                    }
                                case "ty":
                                case "typ":
                                case "type":
                                    {
                                        // /type shows the composing indicator once and sends no
                                        // reply text.
                                        if (im.CanInvoke(ModalityAction.SetIMComposing) == true)
                                        {
                                            try
                                            {
                                                im.BeginSetComposing(true, ComposingCallback, null);
                                            }
                                            catch { }
                                        }
                                        break;
                                    }
                                case "ti":
                                case "tim":
                                case "time":
                                    {
                                        // Reports the local time of the machine this runs on.
                                        sUserReply = "The time here is " + DateTime.Now.ToShortTimeString();
                                        break;
                                    }
                                case "?":
                                case "he":
                                case "hel":
                                case "help":
                                    {
                                        sUserReply = HelpMessage();
                                        break;
                                    }
                                case "ve":
                                case "ver":
                                case "version":
                                    {
                                        // Built from the running process name and the executing
                                        // assembly's version.
                                        sUserReply = System.Diagnostics.Process.GetCurrentProcess().ProcessName + ", version " +
                                              System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                                        sUserReply += " (4th May 2014)\nDownload from http://gallery.technet.microsoft.com/Elyza-2013-an-auto-c6362de4";
                                        break;
                                    }
                            }
                            // Only the presence commands set sCommand, so only they publish a
                            // status.
                            if (!string.IsNullOrEmpty(sCommand))
                                UpdateMyStatus(sCommand);
                        }
                    }
                }
                else
                {
                    if (GlobalVar.EnableELIZA == true)
                    {
                        // The indexer throws KeyNotFoundException if this conversation was not
                        // registered in Conversations_ConversationAdded.
                        Charles aLady = elizas[im.Conversation];
                        // A message that contains this fixed phrase anywhere, in any case, gets
                        // the text from EasterPelneria instead of a Charles reply.
                        if (sMessageIn.IndexOf("Pelneria Beldebex", StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            sUserReply = EasterPelneria();
                        }
                        else
                        {
                            //Remove any colour/font text formatting characters found between a ( and a )
                            sMessageIn = System.Text.RegularExpressions.Regex.Replace(sMessageIn, @"(\(\S{1,2}\))", "");
                            // Lowercasing comes after the bracket removal and before the character
                            // filter. That filter keeps only a-z among letters, so uppercase
                            // letters would otherwise become spaces.
                            sMessageIn = sMessageIn.ToLower();
                            //Convert punctuation other than the ones we need to single "spaces"
                            sMessageIn = System.Text.RegularExpressions.Regex.Replace(sMessageIn, @"[^a-z0-9,?!.']", @" ");
                            //Convert "," and "?" and "!" to "."
                            sMessageIn = System.Text.RegularExpressions.Regex.Replace(sMessageIn, @"[,?!]", ".");
                            // Repeated Replace collapses each run of spaces to one. Worked
                            // example: "Hello, World!! (b)" loses "(b)", becomes "hello, world!!
                            // ", has ",", "?" and "!" turned into ".", giving "hello. world.. ",
                            // and trims to "hello. world..".
                            while (sMessageIn.Contains("  ")) { sMessageIn = sMessageIn.Replace("  ", " "); }
                            sMessageIn = sMessageIn.Trim();
                            // Text made only of removed characters, such as "(b)", leaves nothing
                            // and gets no reply.
                            if (string.IsNullOrEmpty(sMessageIn))
                            {
                                //Nothing left to send to Eliza
                            }
                            else
                            {
                                // Each conversation's own Charles answers, so replies depend on
                                // that conversation's object only.
                                sUserReply = aLady.respond(sMessageIn);
                                if (GlobalVar.ElizaIsTyping == true)
                                {
                                    if (im.CanInvoke(ModalityAction.SetIMComposing) == true)
                                    {
                                        try
                                        {
                                            // Typing simulation: the calling thread first sleeps
                                            // 20 ms per reply character, then loops in 300 ms
                                            // steps while the counter is below 100 plus 40 per
                                            // character. For a 10-character reply that is a 200 ms
                                            // sleep, then a limit of 500, so the counter runs 0
                                            // and 300: two 300 ms sleeps and four composing calls
                                            // before the reply is sent.
                                            Thread.Sleep(sUserReply.Length * 20);  //Wait a number of milliseconds relative to how long her response will be to simulate 'typing time'
                                            for (int a = 0; a < (100 + (sUserReply.Length * 40)); a += 300)
                                            {
                                                im.BeginSetComposing(true, ComposingCallback, null);
                                                Thread.Sleep(300);
                                                im.BeginSetComposing(true, ComposingCallback, null);
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                    }
                }

                if (!string.IsNullOrEmpty(sUserReply))
                {
                    // The reply is sent only if the modality currently allows sending instant
                    // messages.
                    if (im.CanInvoke(ModalityAction.SendInstantMessage) == true)
                    {
                        // The HTML path builds a styled div from the ElizaFont and ElizaFontColour
                        // settings; any exception while building or sending it falls back to a
                        // plain-text send.
                        if (isHTML)
                        {
                            try
                            {
                                // each attribute is separated by ';'
                                var attributes = Properties.Settings.Default.ElizaFont;
                                var csAttributes = "";
                                // Attributes are found by substring match anywhere in the font
                                // setting, e.g. a setting that contains "Bold" and "Italic" yields
                                // ";font-weight:bold;font-style:italic". Italic, Oblique and
                                // Normal exclude one another in that order, while Underline and
                                // Strikeout are each appended when present.
                                if (attributes.Contains("Bold"))
                                {
                                    csAttributes = ";font-weight:bold";
                                }
                                if (attributes.Contains("Italic"))
                                {
                                    csAttributes += ";font-style:italic";
                                }
                                else if (attributes.Contains("Oblique"))
                                {
                                    csAttributes += ";font-style:oblique";
                                }
                                else if (attributes.Contains("Normal"))
                                {
                                    csAttributes += ";font-style:normal";
                                }
                                if (attributes.Contains("Underline"))
                                {
                                    csAttributes += ";text-decoration:underline";
                                }
                                if (attributes.Contains("Strikeout"))
                                {
                                    csAttributes += ";text-decoration:line-through";
                                }

                                // The font setting is read as comma-separated parts: the name
                                // first, the size second. For "Serif, 10pt, style=Bold" the name
                                // is "Serif" and the size ends as "10pt". A setting without a
                                // comma makes IndexOf return -1, Substring throws, and the catch
                                // sends the reply as plain text.
                                var csFont = Properties.Settings.Default.ElizaFont;
                                var csFontName = csFont.Substring(0, csFont.IndexOf(","));

                                // remove the font name
                                if (csFont.Contains(","))
                                {
                                    csFont = csFont.Remove(0, csFont.IndexOf(",") + 1);
                                }
                                // keep only the size
                                if (csFont.Contains(","))
                                {
                                    csFont = csFont.Substring(0, csFont.IndexOf(","));
                                }
                                // remove all white space
                                csFont = System.Text.RegularExpressions.Regex.Replace(csFont, @"\s+", "");

                                // FromName looks the color up by its name, and ToHtml turns it
                                // into the text placed in the CSS color property.
                                var cColor = Color.FromName(Properties.Settings.Default.ElizaFontColour);
                                var hexColor = System.Drawing.ColorTranslator.ToHtml(cColor);

                                // Now create the message
                                sUserReply = System.Text.RegularExpressions.Regex.Replace(sUserReply, "\n", "</br>");
                                // The reply's newlines were just turned into break tags, so
                                // multi-line replies such as the help list keep their lines inside
                                // the div.
                                var formattedHtml = new Dictionary<InstantMessageContentType, string>();
                                // The style lists the size, the quoted family, the color, then the
                                // attribute string, which starts with ';' when not empty, e.g.
                                // font-size:10pt;font-family:'Serif';color: Red;font-weight:bold.
                                formattedHtml.Add(InstantMessageContentType.Html, "<div style=\"font-size:" + csFont + ";font-family:'" + csFontName + "';" + "color: " + hexColor + csAttributes + "\">" + sUserReply + "</div>");
                                im.BeginSendMessage(formattedHtml, null, null);
                            }
                            catch
                            {
                                try
                                {
                                    sUserReply = sUserReply.Replace("</br>", @"\n");
                                    im.BeginSendMessage(sUserReply, null, null);
                                }
                                catch
                                { }
                            }
                        }
                        else
                        {
                            try
                            {
                                sUserReply = sUserReply.Replace("</br>", @"\n");
                                im.BeginSendMessage(sUserReply, null, null);
                            }
                            catch
                            { }
                        }
                    }
                }
            }
        }

        private void ComposingCallback(IAsyncResult ar)
        {
            if (ar.IsCompleted)
            {
            }
        }

        /// <summary>
        /// Adds the given URI to the group named "Other Contacts" and returns "(Y)" or "(N)" as
        /// reply text. The add is begun asynchronously with no callback, so "(Y)" only means
        /// BeginAddContact did not throw.
        /// </summary>
        public string AddContact(string SIPURI)
        {
            Microsoft.Lync.Model.Group.Group otherGroup;
            string sThem = SIPURI;
            while (sThem.Contains("sip:"))
            { sThem = sThem.Replace("sip:", ""); }
            try
            {
                if (_contactManager.Groups.TryGetGroup("Other Contacts", out otherGroup))
                {
                    try
                    {
                        otherGroup.BeginAddContact(_contactManager.GetContactByUri(SIPURI), null, null);
                    }
                    catch
                    {
                        //It's an existing contact, so Lync throws an error
                        LogEvent("Failed to add contact", sThem);
                        return ("(N)");
                    }
                }
                LogEvent("Contact added", sThem);
                return ("(Y)");
            }
            catch
            {
                LogEvent("Failed to add contact", sThem);
                return ("(N)");
            }
        }

        /// <summary>
        /// Removes the contact from every group, and the lambda completes the asynchronous call.
        /// "(Y)" is returned as soon as the call has been started, before it finishes.
        /// </summary>
        public string DeleteContact(string SIPURI)
        {
            string sThem;
            sThem = SIPURI;
            while (sThem.Contains("sip:"))
            { sThem = sThem.Replace("sip:", ""); }
            try
            {
                _contactManager.BeginRemoveContactFromAllGroups(_contactManager.GetContactByUri(SIPURI), (result) => { _contactManager.EndRemoveContactFromAllGroups(result);}, null);
                LogEvent("Contact removed", sThem);
                return ("(Y)");
            }
            catch
            {
                LogEvent("Failed to remove contact", sThem);
                return ("(N)");
            }
        }

        /// <summary>
        /// Starts an asynchronous change of the Privacy Relationship.
        /// </summary>
        public string ChangePrivacyRelationship(string ContactUri, string newAccessLevel)
        {
            // The level name is matched after trimming and upper-casing, and an unknown name stays
            // NoDefinedAccess. The result is empty once the change has been started, "You're
            // blocked! (U)" for BLOCKED, and "(N)" when the contact is not found or the call
            // throws. The contact goes along as the async state for SetPrivacyCallback.
            AccessLevel a = AccessLevel.NoDefinedAccess;
            switch (newAccessLevel.ToUpper().Trim())
            {
                case "FRIENDS":
                    a = AccessLevel.Friends;
                    break;
                case "WORKGROUP":
                    a = AccessLevel.WorkGroup;
                    break;
                case "COLLEAGUE":
                    a = AccessLevel.Colleague;
                    break;
                case "EXTERNAL":
                    a = AccessLevel.ExternalContact;
                    break;
                case "BLOCKED":
                    a = AccessLevel.Blocked;
                    break;
            }
            Contact contact = _contactManager.GetContactByUri(ContactUri);
            if (contact != null)
            {
                try
                {
                    contact.BeginChangeSetting(ContactSetting.PrivacyRelationship, a, this.SetPrivacyCallback, contact);
                    // This test compares the argument as passed, without the trim and upper-casing
                    // used by the switch above.
                    if (newAccessLevel == "BLOCKED")
                    { return ("You're blocked! (U)"); }
                    return string.Empty;
                }
                catch
                {
                    return ("(N)");
                }
            }
            else
            {
                return ("(N)");
            }
        }

        private void SetPrivacyCallback(IAsyncResult ar)
        {
            // Completes the setting change on the Contact carried in AsyncState.
            if (ar.IsCompleted)
            {
                ((Microsoft.Lync.Model.Contact)ar.AsyncState).EndChangeSetting(ar);
            }
        }

        private string HelpMessage()
        {
            // Text of the /help reply. It is sent through the same path as other replies, so its
            // newlines become break tags when the incoming message was HTML.
            string str = "Commands you can use are: \n";
            str = str + "----------------------------------\n";
            str = str + "/avail - Change status to Available\n";
            str = str + "/away - Change status to Away\n";
            str = str + "/brb - Change status to Be Right Back\n";
            str = str + "/busy - Change status to Busy\n";
            str = str + "/dnd - Change status to DND\n";
            str = str + "/inact - Change status to Inactive\n";
            str = str + "/off - Change status to Appear Offline (subject to client policy)\n";
            str = str + "----------------------------------\n";
            str = str + "/add - Add me as a Contact \n";
            str = str + "/rem - Remove me as a Contact \n";
            str = str + "----------------------------------\n";
            str = str + "/fri - Set our privacy relationship as \"friends\"\n";
            str = str + "/wor - Set our privacy relationship as \"workgroup\"\n";
            str = str + "/col - Set our privacy relationship as \"colleague\"\n";
            str = str + "/ext - Set our privacy relationship as \"external\"\n";
            str = str + "/blo - Set our privacy relationship as \"blocked\"\n";
            str = str + "----------------------------------\n";
            str = str + "/pn \"Text\" - Sets the text as the Personal Note \n";
            str = str + "/pn (followed by no text or empty string) - Clears the Personal Note \n";
            str = str + "/su \"Text\" - Sets the text as the message Subject\n";
            str = str + "/su (followed by no text or empty string) - Clears the message Subject\n";
            str = str + "----------------------------------\n";
            str = str + "/type - Shows the \"is typing a message...\" message\n";
            str = str + "/time - Reports the local time\n";
            str = str + "/help - Display this list of available commands\n";
            str = str + "/ver - Display version details\n\r";
            return str;
        }

        private string EasterPelneria()
        {
            // Fixed reply used only when the message contains the phrase checked in the message
            // handler.
            string str;

            str = "Pelneria Beldebex (https://greiginsydney.com) is a long-term telecomm's tragic and UC-afficionado in Sydney, Australia.\n";
            str = str + "He took a sample app from the Lync SDK toolkit and added \"Eliza\" functionality.\n";
            str = str + "Most of the credit goes to Martin Vogel (http://eliza-origin.example/eliza/Eliza.html) for the Java version this is built from,";
            str = str + " as well as of course Joseph Weizenbaum who created Eliza (http://en.wikipedia.org/wiki/ELIZA) in the first place - in 1966!";
            return str;
        }

        private void Conversation_ParticipantRemoved(object sender, ParticipantCollectionChangedEventArgs e)
        {
            // Only remote participants are logged, but ConversationParticipantRemoved is raised
            // for every removal, the local user included, with the display name as sender.
            if (e.Participant.Contact.Uri != (sender as Conversation).SelfParticipant.Contact.Uri)
            {
                LogEvent("Conversation participant removed", e.Participant.Contact.Uri);
            }
            if (ConversationParticipantRemoved != null)
                ConversationParticipantRemoved(e.Participant.Contact.GetContactInformation(ContactInformationType.DisplayName).ToString(), new EventArgs());
        }

        private void Self_ContactInformationChanged(object sender, ContactInformationChangedEventArgs e)
        {
            // Nothing is done once _lyncClient has been cleared. Otherwise the work runs through
            // the current thread's dispatcher at Input priority, and only personal-note and
            // activity changes are logged, with an empty note shown as "-".
            if (_lyncClient != null)
            {
                Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Input, new System.Action(() =>
                {
                    Contact aContact = sender as Contact;
                    if (e.ChangedContactInformation.Contains(ContactInformationType.PersonalNote))
                    {
                        LogEvent("Personal note changed", aContact.GetContactInformation(ContactInformationType.PersonalNote).ToString() == string.Empty ?
                            "-" : aContact.GetContactInformation(ContactInformationType.PersonalNote).ToString());
                    }

                    if (e.ChangedContactInformation.Contains(ContactInformationType.Activity))
                    {
                        try
                        {
                            LogEvent("My presence changed", aContact.GetContactInformation(ContactInformationType.Activity).ToString());
                        }
                        catch (Microsoft.Lync.Model.NotSignedInException)
                        {
                            //Not signed in.
                        }
                        catch
                        { }
                    }
                }));
            }
        }

        private void StartConversationCallback(IAsyncResult ar)
        {
            // Completes the conversation start begun in Conversation_ParticipantAdded, using the
            // Automation object passed as state.
            if (ar.IsCompleted)
            {
                ((Microsoft.Lync.Model.Extensibility.Automation)ar.AsyncState)
                            .EndStartConversation(ar);
            }
        }

        private void RemoveFromActiveConversations(Conversation conversation)
        {
        }

        private void ChangeSubject(Conversation _Conversation, string SenderName, string NewSubject)
        {
            NewSubject.Trim();
            // The subject is set only when the conversation allows it. The log entry is written in
            // the completion callback and shows "-" for an empty subject.
            if (_Conversation.CanSetProperty(ConversationProperty.Subject) == true)
            {
                try
                {
                    _Conversation.BeginSetProperty(ConversationProperty.Subject, NewSubject, (result) =>
                    {
                        if (result.IsCompleted)
                        {
                            _Conversation.EndSetProperty(result);
                            LogEvent("Subject changed", NewSubject == string.Empty ? "-" : NewSubject);
                        }
                    }, null);
                }
                catch
                { }
            }
        }

        private void ChangePersonalNote(string Author, string NewNote)
        {
            List<KeyValuePair<PublishableContactInformationType, object>> lp;
            NewNote.Trim();
            // Empty text is replaced by a single space, so the bare "/pn" command publishes " " as
            // the PersonalNote.
            if (string.IsNullOrEmpty(NewNote)) { NewNote = " "; }
            try
            {
                lp = new List<KeyValuePair<PublishableContactInformationType, object>>();
                lp.Add(new KeyValuePair<PublishableContactInformationType, object>(PublishableContactInformationType.PersonalNote, NewNote));

                // The note is published asynchronously, and the lambda completes the call on the
                // cached _self.
                _self.BeginPublishContactInformation(lp, result => _self.EndPublishContactInformation(result), "Publishing personal note");
            }
            catch
            { }
        }

        private void UpdateMyStatus(string newStatus)
        {
            List<KeyValuePair<PublishableContactInformationType, object>> lp;
            try
            {
                lp = new List<KeyValuePair<PublishableContactInformationType, object>>();
                // The numeric text is converted to an int and published as Availability.
                // Non-numeric text makes Convert.ToInt32 throw; the catch swallows it, so nothing
                // is published.
                lp.Add(new KeyValuePair<PublishableContactInformationType, object>(PublishableContactInformationType.Availability, Convert.ToInt32(newStatus)));

                _self.BeginPublishContactInformation(lp, result => _self.EndPublishContactInformation(result), "Updating my status");
            }
            catch
            { }
        }

        private void LogEvent(string eventName, string eventState)
        {
            // Raises LogThis with this controller as sender; with no subscriber, the log line is
            // dropped.
            if (LogThis != null)
                LogThis(this, new LoggerEventArgs(eventName, eventState));
        }
    }
}
