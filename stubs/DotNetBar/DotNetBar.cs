// Stand-in for DevComponents.DotNetBar (a UI control library that cannot be had here): plain
// Windows Forms controls with only the members that frmlaydulieunhanvien uses.
using System.Drawing;
using System.Windows.Forms;

namespace DevComponents.DotNetBar
{
    /// <summary>
    /// Plain Windows Forms controls holding DotNetBar's style members, which are only stored.
    /// </summary>
    public enum eButtonColor { OrangeWithBackground }

    public enum eDotNetBarStyle { Office2010 }

    public enum eCornerType { Square }

    public class OfficeForm : Form
    {
    }

    public class ButtonX : Button
    {
        public eButtonColor ColorTable { get; set; }

        public eDotNetBarStyle Style { get; set; }
    }

    public class BorderStyleSettings
    {
        public string Class { get; set; }

        public eCornerType CornerType { get; set; }
    }
}

namespace DevComponents.DotNetBar.Controls
{
    public class ComboBoxEx : ComboBox
    {
        public eDotNetBarStyle Style { get; set; }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index >= 0)
            {
                TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), e.Font, e.Bounds, e.ForeColor, TextFormatFlags.VerticalCenter);
            }
            base.OnDrawItem(e);
        }
    }

    public class TextBoxX : TextBox
    {
        private readonly BorderStyleSettings border = new BorderStyleSettings();

        public BorderStyleSettings Border
        {
            get { return border; }
        }

        /// <summary>
        /// Never drawn, unlike DotNetBar, which shows it in an empty box.
        /// </summary>
        public string WatermarkText { get; set; }
    }

    public class DataGridViewX : DataGridView
    {
    }
}
