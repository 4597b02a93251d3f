/*
 * Links a child tree node to its parent tree node; the constructor takes the child first, then the
 * parent.
 */
namespace LanroRen
{
	using System.Drawing;
	using System.Drawing.Drawing2D; 
	using System.Windows.Forms;  




    public class hkConnectionData {
		public AssetViewerTreeNode m_parentNode, m_childNode;

		public hkConnectionData(AssetViewerTreeNode childNode, AssetViewerTreeNode parentNode) {
			m_parentNode = parentNode;
			m_childNode = childNode;
		}
	}
}
