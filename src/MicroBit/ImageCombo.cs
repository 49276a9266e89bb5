/*
 * Combo box whose items are owner-drawn, each at a fixed height.
 */
using System.Windows.Forms;

namespace MicroBit
{
    class ImageCombo : ComboBox
    {
        public ImageCombo()
        {
            this.DrawMode = DrawMode.OwnerDrawFixed;
        }
    }
}
