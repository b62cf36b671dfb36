/*
 * A RichTextBox subclass with no members of its own.
 */
using System.Windows.Forms;

namespace Daldevel.Private.Controls
{
    public class CustomRichTextBox : RichTextBox
    {
    }
}
