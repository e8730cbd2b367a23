using System.Linq;
using Elyza2013.Properties;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Xunit;

namespace Elyza2013.Tests
{
    // Incoming conversations, federation, ELIZA's answers and the end of a conversation.
    public class ConversationTests
    {
        [Fact]
        public void AnIncomingConversationIsAcceptedListedAndGetsItsOwnEliza()
        {
            using (Harness h = new Harness(eliza: true))
            {
                Conversation first = h.Open();
                Conversation second = h.Open("sip:bob@contoso.com", "Bob");
                Assert.Equal(ConversationState.Active, first.State);
                Assert.Equal(new[] { "Alice", "Bob" }, h.Added);
                Assert.Contains("Conversation participant added: Alice", h.Log);

                first.Receive("hello");
                second.Receive("hello");
                // Equal replies show that each conversation has its own CH_Eliza. One shared
                // instance would have moved hello's pattern on to its next template, as ElizaTests
                // shows.
                Assert.Equal(Harness.LastReply(first), Harness.LastReply(second));
            }
        }

        [Fact]
        public void BlockFederationEndsAConversationFromAnotherDomainOnly()
        {
            using (Harness h = new Harness(blockFederation: true))
            {
                // Only the sender from a domain other than the signed-in user's is terminated and
                // logged. It never reaches the Added list.
                Conversation theirs = h.Open("sip:bob@fabrikam.com", "Bob");
                Conversation ours = h.Open();
                Assert.Equal(ConversationState.Terminated, theirs.State);
                Assert.Contains("Domains don't match - REJECT: bob@fabrikam.com", h.Log);
                Assert.Equal(ConversationState.Active, ours.State);
                Assert.Equal(new[] { "Alice" }, h.Added);
            }
        }

        [Fact]
        public void ElizaAnswersAPlainImAndPelneriaBeldebexGetsTheCredits()
        {
            using (Harness h = new Harness(eliza: true))
            {
                Conversation conversation = h.Open();
                conversation.Receive("I am tired of my job!");
                // The expected text is the IM as LyncController normalises it: lower case, with
                // "!" turned into a full stop.
                Assert.Equal(new CH_Eliza().respond("i am tired of my job."), Harness.LastReply(conversation));

                // The credits question is answered with a fixed text instead of ELIZA, and only
                // its start is checked.
                conversation.Receive("Who is Pelneria Beldebex?");
                Assert.StartsWith("Pelneria Beldebex (https://greiginsydney.com)", Harness.LastReply(conversation));
            }
        }

        [Fact]
        public void WithElizaOffNothingIsSent()
        {
            using (Harness h = new Harness())
            {
                Conversation conversation = h.Open();
                conversation.Receive("hello");
                // With every Harness flag off, an ordinary IM gets no reply at all.
                Assert.Empty(conversation.SentMessages);
            }
        }

        [Fact]
        public void ElizaShowsSheIsTypingBeforeSheAnswersWhenThatBoxIsTicked()
        {
            using (Harness h = new Harness(eliza: true, elizaIsTyping: true))
            {
                Conversation conversation = h.Open();
                conversation.Receive("sorry");
                Assert.True(conversation.ComposingCount > 0);
                Assert.Single(conversation.SentMessages);
            }
        }

        [Fact]
        public void AnHtmlImGetsAnHtmlReplyInTheChosenFontAndColour()
        {
            using (Harness h = new Harness(eliza: true))
            {
                // Set before Open so the reply uses them. Harness resets only its four flags, not
                // these two settings.
                Settings.Default.ElizaFont = "Arial, 12pt, style=Bold, Italic";
                Settings.Default.ElizaFontColour = "Red";
                Conversation conversation = h.Open();
                conversation.Receive("sorry", "<span>sorry</span>");
                // The font string becomes inline CSS in the order size, family, colour, weight,
                // style, wrapped around the plain reply.
                Assert.Equal("<div style=\"font-size:12pt;font-family:'Arial';color: Red;font-weight:bold;font-style:italic\">" + new CH_Eliza().respond("sorry") + "</div>",
                    conversation.SentMessages.Single()[InstantMessageContentType.Html]);
            }
        }

        [Fact]
        public void WhenAConversationEndsPresenceAndPrivacyAreRestoredAndTheListClearsWhenNoneIsLeft()
        {
            using (Harness h = new Harness(remoteControl: true))
            {
                Conversation first = h.Open();
                Conversation second = h.Open("sip:bob@contoso.com", "Bob");
                // Changes presence and blocks the sender, so there is something for the end of the
                // conversation to restore.
                first.Receive("/dnd");
                first.Receive("/blo");
                Contact alice = h.Client.ContactManager.GetContactByUri("sip:alice@contoso.com");
                Assert.Equal(AccessLevel.Blocked, alice.Settings[ContactSetting.PrivacyRelationship]);

                // Ending one conversation restores presence and the sender's privacy and removes
                // that participant. The list is not cleared while another conversation is open.
                first.Leave();
                Assert.Equal("Available", h.Mine(ContactInformationType.Activity));
                Assert.Equal(AccessLevel.Friends, alice.Settings[ContactSetting.PrivacyRelationship]);
                Assert.Contains("Alice", h.Removed);
                Assert.Equal(0, h.Cleared);

                second.Leave();
                // The list is cleared once, when the last conversation ends.
                Assert.Equal(1, h.Cleared);
            }
        }
    }
}
