/*
 * Loads an embedded script at construction into word substitution tables, synonym groups and
 * ranked keywords, each keyword holding decomposition patterns with their reply templates. respond
 * splits the input into sentences, applies the pre table, gathers the keywords present and tries
 * them highest rank first. Decompose matches each pattern through Match and MatchWord, takes that
 * pattern's next template in turn, follows goto lines and fills (n) slots with captured words run
 * through the post table. Replies from $ patterns are queued instead of returned, and the queue is
 * emptied only when no sentence yields a reply. Template turns and the queue persist between
 * calls, so the same input can get different replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Elyza2013
{
    // Weizenbaum's ELIZA (1966), driven by the script eliza.script that is embedded in the program.
    // Each instance keeps its own state: the next template of each pattern and the replies it keeps for later.
    public class CH_Eliza : Charles
    {
        /// <summary>
        /// Key name left out of the keyword search in respond and used only when no sentence
        /// answers and the queue is empty. The script must define it, or _keys[Fallback] throws
        /// KeyNotFoundException.
        /// </summary>
        private const string Fallback = "_none";

        /// <summary>
        /// Maps one word to its replacement, which may be several words or empty: "pre: a b c" maps
        /// a to "b c". _pre is applied to the input before matching; _post only to the captured
        /// words put into replies.
        /// </summary>
        private readonly Dictionary<string, string> _pre = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _post = new Dictionary<string, string>();
        private readonly Dictionary<string, List<string>> _synonyms = new Dictionary<string, List<string>>();
        /// <summary>
        /// A later key line with the same word replaces the earlier key and all its decompositions.
        /// </summary>
        private readonly Dictionary<string, Key> _keys = new Dictionary<string, Key>();
        /// <summary>
        /// First in, first out: respond hands back one queued reply per call, and only when no
        /// keyword answered.
        /// </summary>
        private readonly Queue<string> _memory = new Queue<string>();

        private class Key
        {
            public int Rank;
            public List<Decomposition> Decompositions = new List<Decomposition>();
        }

        private class Decomposition
        {
            public string[] Pattern;
            public bool Memory;
            public List<string> Reassemblies = new List<string>();
            /// <summary>
            /// Index of the template to use next, moved on by Decompose after each match and
            /// wrapped to 0 past the last.
            /// </summary>
            public int Next;
        }

        /// <summary>
        /// Script lines are "tag: value"; a line with no colon or starting with # is skipped, and
        /// unknown tags are ignored. A decomp line belongs to the last key read, and a reasmb line
        /// to the last decomp read, so order in the script matters. A decomp before any key, or a
        /// pre or post line with an empty value, throws.
        /// </summary>
        public CH_Eliza()
        {
            Key key = null;
            Decomposition decomposition = null;
            using (Stream stream = typeof(CH_Eliza).Assembly.GetManifestResourceStream("Elyza2013.eliza.script"))
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int colon = line.IndexOf(':');
                    if (line.TrimStart().StartsWith("#") || colon < 0)
                    {
                        continue;
                    }
                    string value = line.Substring(colon + 1).Trim();
                    string[] words = Words(value);
                    switch (line.Substring(0, colon).Trim())
                    {
                        case "pre":
                            // The first word is the word to replace and the rest is its
                            // replacement, possibly empty.
                            _pre[words[0]] = string.Join(" ", words, 1, words.Length - 1);
                            break;
                        case "post":
                            _post[words[0]] = string.Join(" ", words, 1, words.Length - 1);
                            break;
                        case "synon":
                            _synonyms[words[0]] = words.ToList();
                            break;
                        case "key":
                            // The rank is the second word of the key line, 0 if absent: "key: x 5"
                            // gives rank 5. int.Parse throws on a non-number.
                            key = new Key { Rank = words.Length > 1 ? int.Parse(words[1]) : 0 };
                            _keys[words[0]] = key;
                            break;
                        case "decomp":
                            decomposition = new Decomposition { Memory = words[0] == "$" };
                            // A leading $ marks a memory pattern and is dropped from the words to
                            // match.
                            decomposition.Pattern = decomposition.Memory ? words.Skip(1).ToArray() : words;
                            key.Decompositions.Add(decomposition);
                            break;
                        case "reasmb":
                            // Stored whole rather than split into words, so a goto line and the
                            // (n) slots survive for Decompose.
                            decomposition.Reassemblies.Add(value);
                            break;
                    }
                }
            }
        }

        // LyncController hands in the IM lower-case and single-spaced, its commas, question and exclamation marks made full stops.
        public string respond(string input)
        {
            // Sentences are tried in order, and the first one whose keywords yield a reply ends
            // the search. Later sentences are never read.
            foreach (string sentence in input.Split('.'))
            {
                string[] words = Words(Substitute(sentence, _pre));
                List<string> present = new List<string>();
                foreach (string word in words)
                {
                    // Adds every keyword that matches this word directly or through its @group, in
                    // order of first appearance, without duplicates.
                    present.AddRange(_keys.Keys.Where(k => k != Fallback && !present.Contains(k) && MatchWord(k, word)).ToList());
                }
                // OrderByDescending is stable, so keywords of equal rank keep sentence order. A
                // keyword whose patterns all fail, or only queue replies, passes to the next.
                foreach (string name in present.OrderByDescending(k => _keys[k].Rank))
                {
                    string reply = Decompose(_keys[name], words);
                    if (reply != null)
                    {
                        return reply;
                    }
                }
            }
            // Reached only when no sentence answered.
            if (_memory.Count > 0)
            {
                return _memory.Dequeue();
            }
            // The fallback is matched against no words, so only a pattern that can match nothing,
            // such as a lone *, answers here. Otherwise respond returns null.
            return Decompose(_keys[Fallback], new string[0]);
        }

        /// <summary>
        /// Tries decompositions in script order and returns the first non-memory reply. A memory
        /// pattern queues its filled reply and goes on to the next pattern, so one input can queue
        /// a reply and also answer. Returns null when nothing answers.
        /// </summary>
        private string Decompose(Key key, string[] words)
        {
            foreach (Decomposition decomposition in key.Decompositions)
            {
                List<string> parts = new List<string>();
                if (!Match(decomposition.Pattern, 0, words, 0, parts))
                {
                    continue;
                }
                // Next moves only when the pattern matched. With three templates it runs 0, 1, 2,
                // 0. A decomposition without templates throws here.
                string template = decomposition.Reassemblies[decomposition.Next];
                decomposition.Next = (decomposition.Next + 1) % decomposition.Reassemblies.Count;
                if (template.StartsWith("goto "))
                {
                    // The target key's patterns are tried on the same pre-substituted words, and
                    // their result, null included, is returned as is. The rest of this key's
                    // patterns are not tried. An unknown key name throws.
                    return Decompose(_keys[template.Substring(5).Trim()], words);
                }
                // (n) takes the nth * capture, counting from 1, after post substitution. Pattern
                // "* i am *" on "x i am tired" captures ["x", "tired"], so (2) becomes "tired". An
                // n beyond the number of stars throws.
                string reply = Regex.Replace(template, @"\((\d+)\)", m => Substitute(parts[int.Parse(m.Groups[1].Value) - 1], _post));
                if (!decomposition.Memory)
                {
                    return reply;
                }
                _memory.Enqueue(reply);
            }
            return null;
        }

        // Matches the pattern from p on against the words from w on; each * adds the words it takes to parts.
        private bool Match(string[] pattern, int p, string[] words, int w, List<string> parts)
        {
            // A match must use up every word, so a pattern never matches only the start of the
            // input.
            if (p == pattern.Length)
            {
                return w == words.Length;
            }
            if (pattern[p] == "*")
            {
                // Each * tries the shortest span first, from zero words upward, and removes its
                // capture on a failed try. Pattern "* my *" on "i love my dog" tries "", then "i",
                // then "i love" before "my" matches. The last * must take "dog".
                for (int end = w; end <= words.Length; end++)
                {
                    parts.Add(string.Join(" ", words, w, end - w));
                    if (Match(pattern, p + 1, words, end, parts))
                    {
                        return true;
                    }
                    parts.RemoveAt(parts.Count - 1);
                }
                return false;
            }
            return w < words.Length && MatchWord(pattern[p], words[w]) && Match(pattern, p + 1, words, w + 1, parts);
        }

        // A word matches itself, and @name matches any word of the synonym group name.
        private bool MatchWord(string patternWord, string word)
        {
            List<string> group;
            // An @name with no such group falls through and is compared as the literal word
            // "@name".
            if (patternWord.StartsWith("@") && _synonyms.TryGetValue(patternWord.Substring(1), out group))
            {
                return group.Contains(word);
            }
            return patternWord == word;
        }

        private static string Substitute(string text, Dictionary<string, string> substitutions)
        {
            // Each word is replaced at most once, and replacements are not substituted again. A
            // table key containing a space can never match, because the text is split on spaces.
            return string.Join(" ", Words(text).Select(w => substitutions.ContainsKey(w) ? substitutions[w] : w));
        }

        private static string[] Words(string text)
        {
            // Splits on spaces only and drops empty entries, so tabs and other whitespace stay
            // inside words.
            return text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
