/*
 * A ListView that enables optimized double buffering and does all painting in WM_PAINT, which
 * reduces flicker when it redraws.
 */
using System.Windows.Forms;

namespace ixvobex
{
    public class ListViewEX : ListView
    {
        public ListViewEX()
        {
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        }
    }
}
