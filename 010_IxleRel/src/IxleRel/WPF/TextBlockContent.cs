/*
 * Plain data holder pairing a content kind with optional text and link, both null unless set.
 */
namespace IxleRel.WPF
{
    public class TextBlockContent
    {
        public TextBlockContentType ContentType { get; set; }
        public string Text { get; set; } = null;
        public string Link { get; set; } = null;
    }
}
