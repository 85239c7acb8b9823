/*
 * Bundles the foreground and background colours and the bold and italic flags that style one kind
 * of token, all set once by the constructor.
 */
using System.Drawing;

namespace PowerGui.AddOn.Interfaces
{
    /// <summary>
    /// The colours and font style of one kind of token.
    /// </summary>
    public class SyntaxColors
    {
        public SyntaxColors(Color foregroundColor, Color backgroundColor, bool bold, bool italic)
        {
            ForegroundColor = foregroundColor;
            BackgroundColor = backgroundColor;
            Bold = bold;
            Italic = italic;
        }

        /// <summary>
        /// Setters are private, so callers wanting another style must build a new instance.
        /// </summary>
        public Color ForegroundColor { get; private set; }
        public Color BackgroundColor { get; private set; }
        public bool Bold { get; private set; }
        public bool Italic { get; private set; }
    }
}
