/*
 * Each test uses a fresh CH_Eliza, so template turns and the queue start empty. Inputs are already
 * lower case and single spaced, as LyncController hands them in. Together the tests pin down
 * ranks, template turns, synonyms, goto, the queue and sentence order for the embedded script.
 */
using Xunit;

namespace Elyza2013.Tests
{
    // ELIZA's rules, through CH_Eliza as LyncController uses it.
    public class ElizaTests
    {
        [Fact]
        public void AKeywordReplyTurnsThePersonAround()
        {
            Charles eliza = new CH_Eliza();
            Assert.Equal("Is it because you are tired of your job that you came to me?", eliza.respond("i am tired of my job"));
        }

        [Fact]
        public void TheHigherRankedKeywordWins()
        {
            Charles eliza = new CH_Eliza();
            // Both words are keywords. The reply comes from the remembering pattern because
            // respond tries higher ranks first.
            Assert.Equal("Do you often think of your dog?", eliza.respond("sorry i remember my dog"));
        }

        [Fact]
        public void TemplatesComeInTurnAndStartOver()
        {
            Charles eliza = new CH_Eliza();
            string first = eliza.respond("hello");
            string second = eliza.respond("hello");
            Assert.NotEqual(first, second);
            // The third reply repeats the first, so the turn has wrapped back to the first
            // template's text.
            Assert.Equal(first, eliza.respond("hello"));
        }

        [Fact]
        public void ASynonymGroupMatches()
        {
            Charles eliza = new CH_Eliza();
            Assert.Equal("Tell me more about your family.", eliza.respond("my mother is strict"));
        }

        [Fact]
        public void GotoTriesTheOtherKeywordsPatterns()
        {
            Charles eliza = new CH_Eliza();
            // The goto sends the match to sorry's patterns. A fresh instance answering "sorry"
            // gives the same template, since both start their turns at the first template.
            Assert.Equal(new CH_Eliza().respond("sorry"), eliza.respond("apologise"));
        }

        [Fact]
        public void AKeptReplyComesBackWhenNothingMatchesThenTheFallback()
        {
            Charles eliza = new CH_Eliza();
            // This input matches both a memory pattern, which queues "Earlier you said…", and a
            // normal one. The first unmatched input then gets the queued reply, and the second
            // gets the fallback.
            Assert.Equal("Your car is red?", eliza.respond("my car is red"));
            Assert.Equal("Earlier you said your car is red.", eliza.respond("xyzzy"));
            Assert.Equal("Please go on.", eliza.respond("xyzzy"));
        }

        [Fact]
        public void TheFirstSentenceWithAKeywordAnswersAfterPreSubstitution()
        {
            Charles eliza = new CH_Eliza();
            // The first sentence has no keyword. The second answers once pre-substitution has
            // rewritten its contraction into the words the pattern needs. The third sentence is
            // never read.
            Assert.Equal("Is it because you are tired that you came to me?", eliza.respond("xyzzy. im tired. sorry"));
        }
    }
}
