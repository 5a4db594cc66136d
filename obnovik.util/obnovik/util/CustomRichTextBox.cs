/*
 * Extends RichTextBox so that its scroll position can be read as a line index.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace obnovik.util
{
    public class CustomRichTextBox : RichTextBox
    {
        // vertical scroll position: the first visible line
        public int VerticalPosition
        {
            get
            {
                // Point (1, 1) lies just inside the top-left corner, so the character there is on
                // the topmost visible line.
                return GetLineFromCharIndex(GetCharIndexFromPosition(new Point(1, 1)));
            }
        }
    }
}
