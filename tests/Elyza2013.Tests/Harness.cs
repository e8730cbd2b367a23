using System;
using System.Collections.Generic;
using System.Linq;
using Elyza2013.Properties;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elyza2013.Tests
{
    // A LyncController joined as MainWindow joins it, with the settings and GlobalVar set as its check boxes set them,
    // beside a stand-in Lync client signed in as sip:me@contoso.com.
    public class Harness : IDisposable
    {
        public const string Me = "sip:me@contoso.com";

        /// <summary>
        /// Field initialisers run before the constructor body, so the client is started before the
        /// controller is created. Init runs last, after the flags and handlers are set.
        /// </summary>
        public readonly LyncClient Client = LyncClient.Start(Me);
        public readonly LyncController Controller = new LyncController();
        public readonly List<string> Log = new List<string>();
        public readonly List<string> Added = new List<string>();
        public readonly List<string> Removed = new List<string>();
        public int Cleared;

        /// <summary>
        /// Every flag defaults to false, so a bare Harness has ELIZA, remote control, federation
        /// blocking and typing all off.
        /// </summary>
        public Harness(bool eliza = false, bool remoteControl = false, bool blockFederation = false, bool elizaIsTyping = false)
        {
            GlobalVar.EnableELIZA = Settings.Default.EnableELIZA = eliza;
            GlobalVar.EnableRemoteControl = Settings.Default.EnableRemoteControl = remoteControl;
            GlobalVar.BlockFederation = Settings.Default.BlockFederation = blockFederation;
            GlobalVar.ElizaIsTyping = Settings.Default.ElizaIsTyping = elizaIsTyping;

            Controller.ClientStateChanged += (s, e) => { };
            Controller.ControllerStateChanged += (s, e) => { };
            // The sender's ToString is recorded, and the tests expect it to be the participant's
            // display name.
            Controller.ConversationParticipantAdded += (s, e) => Added.Add(s.ToString());
            Controller.ConversationParticipantRemoved += (s, e) => Removed.Add(s.ToString());
            Controller.ConversationParticipantClear += (s, e) => Cleared++;
            // Log lines read "eventName: eventState", the form tests look for, such as "My client
            // status changed: Signed Out".
            Controller.LogThis += (s, e) => Log.Add(e.eventName + ": " + e.eventState);
            Controller.Init();
        }

        public Conversation Open(string uri = "sip:alice@contoso.com", string name = "Alice")
        {
            // The default sender is in the same domain as Me, so federation blocking does not
            // reject it.
            return Client.ConversationManager.OpenIncomingConversation(uri, name);
        }

        // What the controller sent last to the conversation, as plain text.
        public static string LastReply(Conversation conversation)
        {
            // Last throws InvalidOperationException when nothing has been sent, so call it only
            // after a reply is expected.
            return conversation.SentMessages.Last()[InstantMessageContentType.PlainText];
        }

        public object Mine(ContactInformationType type)
        {
            return Client.Self.Contact.GetContactInformation(type);
        }

        public void Dispose()
        {
            // The controller is torn down before the client it follows is stopped.
            Controller.DeInit();
            LyncClient.Stop();
        }
    }
}
