/*
 * Walks rich text one visible character at a time, taking the tags in front of each character
 * whole, so a cut never splits a tag and the tags still open can be closed at the cut.
 */
using System.Collections.Generic;
using System.Text;

namespace RichTextSubstringHelper {
    public class RichTextSubStringMaker {
        private readonly string originalText;
        private readonly Stack<RichTextTag> openTags = new Stack<RichTextTag>();
        private int consumedLength;

        public RichTextSubStringMaker(string original) {
            originalText = original;
        }

        public bool IsConsumable() {
            return consumedLength < originalText.Length;
        }

        /// <summary>
        /// Takes the tags at the cursor, then one visible character; true when a character was
        /// taken. A '&lt;' with no '&gt;' after it counts as a visible character.
        /// </summary>
        public bool Consume() {
            while (IsConsumable() && originalText[consumedLength] == '<') {
                var tagEnd = originalText.IndexOf('>', consumedLength);
                if (tagEnd < 0) {
                    break;
                }

                var tag = originalText.Substring(consumedLength + 1, tagEnd - consumedLength - 1);
                if (tag.StartsWith("/")) {
                    if (openTags.Count > 0) {
                        openTags.Pop();
                    }
                } else {
                    // <color=#f00> and <font name> are both named by what comes before '=' or ' '.
                    openTags.Push(new RichTextTag { tagName = tag.Split('=', ' ')[0] });
                }
                consumedLength = tagEnd + 1;
            }

            if (!IsConsumable()) {
                return false;
            }

            ++consumedLength;
            return true;
        }

        /// <summary>
        /// The consumed text, then the end tags of the still-open tags, innermost first.
        /// </summary>
        public string GetRichText() {
            var builder = new StringBuilder(originalText.Substring(0, consumedLength));
            foreach (var tag in openTags) {
                builder.Append(tag.endTag);
            }
            return builder.ToString();
        }
    }
}
