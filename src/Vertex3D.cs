/*
 * A 3D point that can be rotated and scaled about a pivot, translated, and projected to integer
 * screen coordinates rx and ry.
 */
using TalviMex.Manager;
namespace TalviMex.Controls
{
	class Vertex3D
	{
		public double X;
		public double Y;
		public double Z;
		/// <summary>
		/// rx and ry hold meaningful values only after Perspective has been called.
		/// </summary>
		public int rx;
		public int ry;
		public Vertex3D(double x, double y, double z)
		{
			this.X = x;
			this.Y = y;
			this.Z = z;
		}
		/// <summary>
		/// Rotates about X, then Y, then Z, and each step uses the previous step's output. The
		/// temporaries keep the old coordinate for the paired formula.
		/// </summary>
		public void Rotate(double sinX, double cosX, double sinY, double cosY, double sinZ, double cosZ, Vertex3D a)
		{
			double y = a.Y + (this.Y - a.Y) * cosX - (this.Z - a.Z) * sinX;
			this.Z = a.Z + (this.Y - a.Y) * sinX + (this.Z - a.Z) * cosX;
			this.Y = y;
			double x = a.X + (this.X - a.X) * cosY + (this.Z - a.Z) * sinY;
			this.Z = a.Z - (this.X - a.X) * sinY + (this.Z - a.Z) * cosY;
			this.X = x;
			x = a.X + (this.X - a.X) * cosZ - (this.Y - a.Y) * sinZ;
			this.Y = a.Y + (this.X - a.X) * sinZ + (this.Y - a.Y) * cosZ;
			this.X = x;
		}
		public void Scale(double sx, double sy, double sz, Vertex3D a)
		{
			this.X = a.X + (this.X - a.X) * sx;
			this.Y = a.Y + (this.Y - a.Y) * sy;
			this.Z = a.Z + (this.Z - a.Z) * sz;
		}
		public void Transpose(double incX, double incY, double incZ)
		{
			this.X += incX;
			this.Y += incY;
			this.Z += incZ;
		}
		public void Perspective(int cnx, int cny, int dist)
		{
			// With dist 100 and Z 100, depth is 2, so X 50 maps to cnx+25. Y is subtracted because
			// screen y grows downward.
			double depth = this.Z / dist + 1.0;
			this.rx = (int)(cnx + this.X / depth);
			this.ry = (int)(cny - this.Y / depth);
		}
	}
	public enum MouseEventType
	{
		Rotate,
		Scroll,
		Scale
	}
	public enum RenderType
	{
		Points,
		Lines
	}
	public enum PlotType
	{
		Plot2D,
		Plot3D
	}
}
