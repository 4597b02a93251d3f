/*
 * Axis-aligned rectangle in float coordinates with copy, equality, center, interpolation and
 * growth helpers; the Set and Grow methods change this instance in place, while interp returns a
 * new box.
 */
namespace LanroRen
{
	using System.Drawing;
	using System.Drawing.Drawing2D; 
	using System.Windows.Forms;  

    using Havok;

   

    public class BBox
    {

        /// <summary>
        /// GrowUnion treats X1,Y1 as the lower bounds and X2,Y2 as the upper bounds, so the grow
        /// methods expect X1 &lt;= X2 and Y1 &lt;= Y2.
        /// </summary>
        public float X1, Y1, X2, Y2;

        public BBox()
        {
            X1 = 0; X2 = 0; Y1 = 0; Y2 = 0;
        }

        public BBox(BBox b)
        {
            X1 = b.X1; X2 = b.X2; Y1 = b.Y1; Y2 = b.Y2;
        }

        public BBox(float x1, float y1, float x2, float y2)
        {
            X1 = x1; Y1 = y1; X2 = x2; Y2 = y2;
        }

        public BBox(PointF p0, PointF p1)
        {
            X1 = p0.X; Y1 = p0.Y; X2 = p1.X; Y2 = p1.Y;
        }

        public void Set(float x1, float y1, float x2, float y2)
        {
            X1 = x1; Y1 = y1; X2 = x2; Y2 = y2;
        }
        public void Set(BBox b)
        {
            X1 = b.X1; X2 = b.X2; Y1 = b.Y1; Y2 = b.Y2;
        }
        /// <summary>
        /// Exact float comparison, so boxes that differ only by rounding compare unequal.
        /// </summary>
        public bool Eq(BBox b)
        {
            return (X1 == b.X1 && X2 == b.X2 && Y1 == b.Y1 && Y2 == b.Y2);
        }

        public PointF Center()
        {
            return new PointF((X1 + X2) / 2, (Y1 + Y2) / 2);
        }

        static float lerp(float a, float b, float wt)
        {
            return (a * (1 - wt) + b * wt); // linear interpolation 
        }

        /// <summary>
        /// An f of 0 gives a copy of a, 1 a copy of b and 0.5 the midway box; values outside 0..1
        /// extrapolate past either box.
        /// </summary>
        public static BBox interp(BBox a, BBox b, float f)
        {
            return new BBox(lerp(a.X1, b.X1, f), lerp(a.Y1, b.Y1, f), lerp(a.X2, b.X2, f), lerp(a.Y2, b.Y2, f));
        }
        /// <summary>
        /// True only when all four coordinates are zero, so a zero-size box anywhere else is not
        /// empty.
        /// </summary>
        public bool IsEmpty()
        {
            return ((X2 == 0 && Y2 == 0) && (X1 == 0 && Y1 == 0));
        }

        /// <summary>
        /// Pads every side by coef times the larger of width and height: w 10, h 4, coef 0.5 gives
        /// g 5, so the box becomes 20 by 14.
        /// </summary>
        public void GrowByLargestSide(float coef)
        {   
            float w = X2 - X1, h = Y2 - Y1;
            float g = (w > h ? w * coef : h * coef ); 
            this.X1 -= g;
            this.Y1 -= g;
            this.X2 += g;
            this.Y2 += g;
        }

        /// <summary>
        /// Splits mult times each dimension across both sides, so the size becomes (1 + mult) times
        /// the old one: w 10, mult 0.5 adds 2.5 per side, giving width 15.
        /// </summary>
        public void GrowMult(float mult)
        {
            float w = X2 - X1, h = Y2 - Y1;  
            float wg = ( w * mult) / 2;
            float hg = (h * mult) / 2;
            this.X1 -= wg;
            this.Y1 -= hg;
            this.X2 += wg;
            this.Y2 += hg;
        }

        public void GrowUnion(BBox secondBox)
        {
            if (secondBox.X1 < this.X1) this.X1 = secondBox.X1; 
            if (secondBox.Y1 < this.Y1) this.Y1 = secondBox.Y1;
            if (secondBox.X2 > this.X2) this.X2 = secondBox.X2;
            if (secondBox.Y2 > this.Y2) this.Y2 = secondBox.Y2;
        }

        public override string ToString()
        {
            return this.X1 + " " + this.Y1 + " " + this.X2 + " " + this.Y2;
        }

    }
}
