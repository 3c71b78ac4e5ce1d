using System; using System.Drawing; using System.Windows.Forms;
namespace MyCapture {
    // SKELETON — replaced by the SelectForm helper
    internal class SelectForm : Form {
        public enum Mode { Area, Scroll, Eyedrop }
        public enum Tool { Area, Color, Text }
        public static bool JoinLines;
        public Rectangle Result;
        public Tool Picked;
        public Color PickedColor;
        public SelectForm(Bitmap shot, Rectangle vs, Mode mode) { }
    }
}
