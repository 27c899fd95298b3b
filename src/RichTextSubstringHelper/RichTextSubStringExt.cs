/*
 * Extension methods that cut or measure rich text by driving a RichTextSubStringMaker over the
 * string.
 */
namespace RichTextSubstringHelper {
    public static class StringExt {
        public static string RichTextSubString(this string text, int length) {
            var contentMaker = new RichTextSubStringMaker(text);
            // Consume runs exactly length times, whatever it returns; zero or negative length
            // consumes nothing.
            for (var i = 0; i < length; i++)
            {
                contentMaker.Consume();
            }
            
            return contentMaker.GetRichText();
        }

        public static int RichTextLength(this string text) {
            var contentMaker = new RichTextSubStringMaker(text);
            var length = 0;
            while (contentMaker.IsConsumable()) {
                // Only consumes returning true are counted.
                if (contentMaker.Consume()) {
                    ++length;
                }
            }
            
            return length;
        }
    }
    
    internal class RichTextTag {
        public string tagName;
        /// <summary>
        /// For example, a tagName of b gives &lt;/b&gt;.
        /// </summary>
        public string endTag => "</" + tagName + ">";
    }
}
