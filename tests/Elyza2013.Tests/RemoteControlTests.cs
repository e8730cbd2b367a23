using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Group;
using Xunit;

namespace Elyza2013.Tests
{
    // Remote control by IM.
    public class RemoteControlTests
    {
        [Fact]
        public void CommandsAreObeyedOnlyWhenRemoteControlIsEnabled()
        {
            // With only ELIZA on, "/help" gets no reply at all, not even an ELIZA one. The first
            // Harness is disposed before the second starts its own client.
            using (Harness h = new Harness(eliza: true))
            {
                Conversation conversation = h.Open();
                conversation.Receive("/help");
                Assert.Empty(conversation.SentMessages);
            }
            using (Harness h = new Harness(remoteControl: true))
            {
                Conversation conversation = h.Open();
                conversation.Receive("/help");
                Assert.StartsWith("Commands you can use are:", Harness.LastReply(conversation));
                conversation.Receive("/time");
                Assert.StartsWith("The time here is ", Harness.LastReply(conversation));
            }
        }

        [Fact]
        public void PresenceAndPersonalNoteCommandsPublish()
        {
            using (Harness h = new Harness(remoteControl: true))
            {
                Conversation conversation = h.Open();
                conversation.Receive("/dnd");
                Assert.Equal("Do not disturb", h.Mine(ContactInformationType.Activity));

                // The quotes around the argument are not kept in the published note.
                conversation.Receive("/pn \"Gone fishing\"");
                Assert.Equal("Gone fishing", h.Mine(ContactInformationType.PersonalNote));
                conversation.Receive("/pn");
                // A /pn with no argument publishes a single space rather than an empty note.
                Assert.Equal(" ", h.Mine(ContactInformationType.PersonalNote));
            }
        }

        [Fact]
        public void ContactAndPrivacyCommandsChangeTheSendersContact()
        {
            using (Harness h = new Harness(remoteControl: true))
            {
                Conversation conversation = h.Open();
                // Commands act on the sender's own contact, looked up here by its URI.
                Contact alice = h.Client.ContactManager.GetContactByUri("sip:alice@contoso.com");
                Group others;
                h.Client.ContactManager.Groups.TryGetGroup("Other Contacts", out others);

                conversation.Receive("/add");
                Assert.Equal("(Y)", Harness.LastReply(conversation));
                Assert.Contains(alice, others);
                // The contact is already in the group, so the second /add is answered (N). The
                // stub group throws on a duplicate add.
                conversation.Receive("/add");
                Assert.Equal("(N)", Harness.LastReply(conversation));
                conversation.Receive("/rem");
                Assert.Equal("(Y)", Harness.LastReply(conversation));
                Assert.DoesNotContain(alice, others);

                // Blocking sets the sender's privacy relationship and replies in the same message.
                conversation.Receive("/blo");
                Assert.Equal("You're blocked! (U)", Harness.LastReply(conversation));
                Assert.Equal(AccessLevel.Blocked, alice.Settings[ContactSetting.PrivacyRelationship]);
            }
        }

        [Fact]
        public void SubjectAndTypingCommandsActOnTheConversation()
        {
            using (Harness h = new Harness(remoteControl: true))
            {
                Conversation conversation = h.Open();
                // The subject is set without its quotes.
                conversation.Receive("/su \"Plans\"");
                Assert.Equal("Plans", conversation.Properties[ConversationProperty.Subject]);
                // /type shows the typing indicator once and sends no message.
                conversation.Receive("/type");
                Assert.Equal(1, conversation.ComposingCount);
                Assert.Empty(conversation.SentMessages);
            }
        }
    }
}
