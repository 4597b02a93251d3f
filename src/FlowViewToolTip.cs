/*
 * Holds the tooltip state the view paints: whether it is active, its text and x/y position, and
 * the font and brushes for background and text.
 */
namespace LanroRen
{
	using System.Drawing;
	using System.Drawing.Drawing2D; 
	using System.Windows.Forms;  



    using Color = System.Drawing.Color; 

	internal class FlowViewToolTip {
		public bool m_active;
		public string m_text = "";
		public int m_x, m_y;
		public Font m_toolTipTextFont = new Font("Arial", 10);
		public SolidBrush m_bgBrush = new SolidBrush(Color.FromArgb(255, 255, 225));
		public SolidBrush m_textBrush = new SolidBrush(Color.Black);
	}
}
