namespace LanroRen
{
	using System.Drawing;
	using System.Drawing.Drawing2D; 
	using System.Windows.Forms;  

   

	/// <summary>
	/// Per-node layout data. Points are relative to the node and sizes are in logical units.
	/// </summary>
	internal class NodeInfo {
		public PointF NodeSize = new PointF();
		public float NodeLength = 30;
		public float ChildrenHeight = 30;
		// The node's position where an expand or collapse animation starts, where it is drawn now, and where the animation ends.
		public PointF source, step, target;
		public bool flip;
        public bool sourceHidden;
        public bool hidden;
        public bool targetHidden;
        public float BBoxYOffs;
        public float BBoxWidth;
        public float BBoxHeight;
	}
}
