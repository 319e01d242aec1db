// Stand-in for ComponentFactory.Krypton.Toolkit, which no registry serves: plain Windows Forms
// controls with only the members that Form1.Designer.cs uses, passed on to the control itself.
using System.Drawing;
using System.Windows.Forms;

namespace ComponentFactory.Krypton.Toolkit
{
    public class KryptonListBox : ListBox { }

    public class KryptonRichTextBox : RichTextBox { }

    public class KryptonButton : Button
    {
        public KryptonButton()
        {
            Values = new ButtonValues(this);
            StateCommon = new PaletteTriple(this);
        }

        public ButtonValues Values { get; }
        public PaletteTriple StateCommon { get; }
    }

    public class ButtonValues
    {
        private readonly Control owner;
        public ButtonValues(Control owner) { this.owner = owner; }
        public string Text { get { return owner.Text; } set { owner.Text = value; } }
    }

    public class PaletteTriple
    {
        public PaletteTriple(Control owner) { Content = new PaletteContent(owner); }
        public PaletteContent Content { get; }
    }

    public class PaletteContent
    {
        public PaletteContent(Control owner) { ShortText = new PaletteContentText(owner); }
        public PaletteContentText ShortText { get; }
    }

    public class PaletteContentText
    {
        private readonly Control owner;
        public PaletteContentText(Control owner) { this.owner = owner; }
        public Font Font { get { return owner.Font; } set { owner.Font = value; } }
    }
}
