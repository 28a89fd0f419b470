using System;
using System.Drawing;
using TalviMex.Manager;
using TalviMex.Math;
using static TalviMex.Drawing.GraphicsExtensions;

namespace TalviMex.Controls
{
	/// <summary>
	/// Renders 2D and 3D plots.
	/// </summary>
	public class Renderer : RegionEvaluable
	{
		#region Fields
		/// <summary>
		/// Centre of the projection and distance of the eye, in pixels.
		/// </summary>
		internal int cnx, cny, dist;
		/// <summary>
		/// Accumulated rotation in degrees.
		/// </summary>
		internal int rotate_x, rotate_y, rotate_z;
		/// <summary>
		/// Accumulated translation in pixels.
		/// </summary>
		internal int transpose_x, transpose_y, transpose_z;
		/// <summary>
		/// Accumulated scale factors.
		/// </summary>
		internal double scale_x, scale_y, scale_z;
		/// <summary>
		/// Pixels per unit; in 2D limits_x is vertical and limits_y horizontal.
		/// </summary>
		internal double limits_x, limits_y, limits_z;
		/// <summary>
		/// Ends of the 3D axes.
		/// </summary>
		internal Vertex3D axisX3D, axisY3D, axisZ3D;
		/// <summary>
		/// One unit along each 3D axis.
		/// </summary>
		internal Vertex3D ortX3D, ortY3D, ortZ3D;
		/// <summary>
		/// The 2D axes.
		/// </summary>
		internal Vertex2D axisX2D, axisY2D;
		/// <summary>
		/// The origins.
		/// </summary>
		internal Vertex2D StartPoint2D;
		internal Vertex3D StartPoint3D;
		/// <summary>
		/// The state as of the last Actualize call, which painting reads.
		/// </summary>
		private int _cnx, _cny, _dist, _rotate_x, _rotate_y, _rotate_z, _transpose_x, _transpose_y, _transpose_z;
		private double _scale_x, _scale_y, _scale_z, _limits_x, _limits_y, _limits_z;
		private Vertex3D _axisX3D, _axisY3D, _axisZ3D, _ortX3D, _ortY3D, _ortZ3D, _StartPoint3D;
		private Vertex2D _axisX2D, _axisY2D, _StartPoint2D;
		/// <summary>
		/// Plot type, rendering and mouse mode.
		/// </summary>
		internal PlotType PType;
		internal RenderType RType;
		internal MouseEventType METype;
		/// <summary>
		/// Whether the grid and the axes are drawn.
		/// </summary>
		internal bool DrawGrid, DrawAxes;
		/// <summary>
		/// The curves and surfaces shown.
		/// </summary>
		internal Vertex2D[][] v2d;
		internal Vertex3D[][,] v3d;
		/// <summary>
		/// Colours, pens, brushes and fonts.
		/// </summary>
		private Color color_axis, color_plot, color_canvas;
		private TalviMex.Drawing.ColorPen pen_axis, pen_temp;
		private TalviMex.Drawing.ColorPen[] graphs;
		private TalviMex.Drawing.ColorBrush brush_axis, brush_canvas, brush_temp;
		private TalviMex.Drawing.ColorBrush[] graphsB;
		private TalviMex.Drawing.FontInfo font, font_temp;
		/// <summary>
		/// Cell size of the grid, and the last cell length in pixels.
		/// </summary>
		private int gridSize;
		private long lim;
		/// <summary>
		/// Radians per degree.
		/// </summary>
		private double rad;
		/// <summary>
		/// Mouse state of a drag.
		/// </summary>
		private PointF LastPosition, mouseInitial;
		private bool IsClicked;
		/// <summary>
		/// The fitted limits of the 2D view.
		/// </summary>
		private double? leftLimit, topLimit, rightLimit, bottomLimit;
		#endregion

		#region Properties
		/// <summary>
		/// Set the value of GridSize
		/// </summary>
		public int GridSize
		{
			set { gridSize = value; }
		}
		/// <summary>
		/// Set the value of Color_Axis
		/// </summary>
		public Color Color_Axis
		{
			set { 
				color_axis = value; 
				brush_axis = new TalviMex.Drawing.ColorBrush(color_axis);
				pen_axis = new TalviMex.Drawing.ColorPen(color_axis);
			}
		}
		/// <summary>
		/// Set the value of Color_Plot
		/// </summary>
		public Color Color_Plot
		{
			set { color_plot = value; }
		}
		/// <summary>
		/// Set the value of Color_Canvas
		/// </summary>
		public Color Color_Canvas
		{
			set { 
				color_canvas = value; 
				brush_canvas = new TalviMex.Drawing.ColorBrush(color_canvas);
			}
		}
		#endregion


		#region Constructors
		/// <summary>
		/// Constructor
		/// </summary>
		public Renderer(SessionProfile sessionProfile) : base(sessionProfile)
		{
			scale_x = 1;
			scale_y = 1;
			scale_z = 1;

			cnx = 100;
			cny = 100;
			dist = 500;
			rotate_x = 0;
			rotate_y = 0;
			rotate_z = 0;
			transpose_x = 0;
			transpose_y = 0;
			transpose_z = 0;
			PType = PlotType.Plot2D;
			RType = RenderType.Lines;
			METype = MouseEventType.Rotate;

			axisX3D = new Vertex3D(100, 0, 0);
			axisY3D = new Vertex3D(0, 100, 0);
			axisZ3D = new Vertex3D(0, 0, 100);

			limits_x = 10;
			limits_y = 10;
			limits_z = 10;

			ortX3D = new Vertex3D(limits_x, 0, 0);
			ortY3D = new Vertex3D(0, limits_y, 0);
			ortZ3D = new Vertex3D(0, 0, limits_z);

			this.Size = new Size(230, 150);
			DrawGrid = true;
			DrawAxes = true;

			Init();
		}
		/// <summary>
		/// Copy Constructor
		/// </summary>
		public Renderer(Renderer value) : base(value)
		{
			scale_x = value.scale_x;
			scale_y = value.scale_y;
			scale_z = value.scale_z;

			cnx = value.cnx;
			cny = value.cny;
			dist = value.dist;
			rotate_x = value.rotate_x;
			rotate_y = value.rotate_y;
			rotate_z = value.rotate_z;
			transpose_x = value.transpose_x;
			transpose_y = value.transpose_y;
			transpose_z = value.transpose_z;
			PType = value.PType;
			RType = value.RType;
			METype = value.METype;

			axisX3D = new Vertex3D(value.axisX3D.X, value.axisX3D.Y, value.axisX3D.Z);
			axisY3D = new Vertex3D(value.axisY3D.X, value.axisY3D.Y, value.axisY3D.Z);
			axisZ3D = new Vertex3D(value.axisZ3D.X, value.axisZ3D.Y, value.axisZ3D.Z);

			limits_x = value.limits_x;
			limits_y = value.limits_y;
			limits_z = value.limits_z;

			ortX3D = new Vertex3D(value.ortX3D.X, value.ortX3D.Y, value.ortX3D.Z);
			ortY3D = new Vertex3D(value.ortY3D.X, value.ortY3D.Y, value.ortY3D.Z);
			ortZ3D = new Vertex3D(value.ortZ3D.X, value.ortZ3D.Y, value.ortZ3D.Z);

			DrawGrid = value.DrawGrid;
			DrawAxes = value.DrawAxes;

			Init();
			StartPoint3D.Transpose(value.StartPoint3D.X, value.StartPoint3D.Y, value.StartPoint3D.Z);
		}

		/// <summary>
		/// Initializes the class.
		/// </summary>
		private void Init()
		{
			graphs = new TalviMex.Drawing.ColorPen[]{	new TalviMex.Drawing.ColorPen(Color.Blue),
											new TalviMex.Drawing.ColorPen(Color.Red),
											new TalviMex.Drawing.ColorPen(Color.Green),
											new TalviMex.Drawing.ColorPen(Color.Violet),
											new TalviMex.Drawing.ColorPen(Color.SandyBrown),
											new TalviMex.Drawing.ColorPen(Color.Brown)};
			graphsB = new TalviMex.Drawing.ColorBrush[]{	new TalviMex.Drawing.ColorBrush(Color.Blue),
											new TalviMex.Drawing.ColorBrush(Color.Red),
											new TalviMex.Drawing.ColorBrush(Color.Green),
											new TalviMex.Drawing.ColorBrush(Color.Violet),
											new TalviMex.Drawing.ColorBrush(Color.SandyBrown),
											new TalviMex.Drawing.ColorBrush(Color.Brown)};
			Color_Axis = Color.Black;
			Color_Plot = Color.Black;
			Color_Canvas = Color.White;

			brush_canvas = new TalviMex.Drawing.ColorBrush(color_canvas);

			font = new TalviMex.Drawing.FontInfo(this.Font.Name, 10);
			
			rad = System.Math.PI / 180;
			StartPoint2D = new Vertex2D(0, 0);
			StartPoint3D = new Vertex3D(0,0,0);
			
			LastPosition = new Point();
			mouseInitial = new Point();

			gridSize = 30;

			pen_temp = new TalviMex.Drawing.ColorPen(Color.LightGray);
			brush_temp = new TalviMex.Drawing.ColorBrush(Color.Gray);
			font_temp = new TalviMex.Drawing.FontInfo(Font.Name, 8);

			// First actualization
			Actualize();
		}

		/// <summary>
		/// Actualize the members of the class.
		/// </summary>
		public void Actualize()
		{
			_cnx = cnx;
			_cny = cny;
			_dist = dist;
			_rotate_x = rotate_x;
			_rotate_y = rotate_y;
			_rotate_z = rotate_z;
			_transpose_x = transpose_x;
			_transpose_y = transpose_y;
			_transpose_z = transpose_z;
			_scale_x = scale_x;
			_scale_y = scale_y;
			_scale_z = scale_z;
			_axisX3D = axisX3D;
			_axisY3D = axisY3D;
			_axisZ3D = axisZ3D;
			_ortX3D = ortX3D;
			_ortY3D = ortY3D;
			_ortZ3D = ortZ3D;
			_StartPoint3D = StartPoint3D;
			_axisX2D = axisX2D;
			_axisY2D = axisY2D;
			_StartPoint2D = StartPoint2D;
			_limits_x = limits_x;
			_limits_y = limits_y;
			_limits_z = limits_z;
		}

		#endregion


		#region Determinate numbers on axes
		/// <summary>
		/// Counts the units that one cell of the grid spans on the axis.
		/// </summary>
		private double CountCellStep(double limits)
		{
			// Cells per unit, rounded to a whole number: with gridSize 30 and limits 10 this gives
			// 3. When limits exceed gridSize the result rounds to 0, and the loop below halves it
			// instead.
			double st = Convert.ToInt64(gridSize / limits);
			// zoomed out too far for one unit per cell
			if (st < 1)
			{
				double ss = 1.0;
				// Halves the step until one cell is at least about one pixel wide. For example,
				// limits 100 gives ss = 0.5, since 30/100/0.5 rounds to 1.
				for (; Convert.ToInt64(gridSize / limits / ss) < 1L; ss /= 2.0);
				st = ss;
			}
				
			// temporary value for an optimal cell size, set to 1 for unscaled line
			lim = (long)(limits * st);            
			// if there is more space for cells
			if ((gridSize / lim) > 1) {
				// Integer division, so the step grows only by whole multiples. If lim is 0 the
				// division by zero throws here, which can happen when limits * st is below 1.
				st *= ((gridSize) / lim);
			}

			// round up to powers of 2
			if (st > 1) {
				// Rounds the step up to the next power of two, so 3 becomes 4 and 5 becomes 8.
				// This keeps the labels at round multiples as the zoom changes.
				double s = 1.0;
				for (; s < st; s *= 2);
				st = s;
			}
			return st;
		}

		/// <summary>
		/// Determines whether to paint the grid measurement of the cell at the place ind.
		/// </summary>
		private bool IsPaintNumberOfScale(long ind) {
			// Only even cells get a label on the horizontal axis, which keeps neighbouring numbers
			// from overlapping.
			return ind % 2 == 0;
		}

		#endregion

		#region Perspective

		/// <summary>
		/// Set limits to perspective
		/// </summary>
		public bool HasLimits{
			get{
				// All four limits must be set. Setting only some of them still moves the view, but
				// this reports false.
				return (leftLimit != null) &&
					(topLimit != null) &&
					(rightLimit != null) &&
					(bottomLimit != null);
			}
			set{
				if (!value)
				{  
					leftLimit = rightLimit = topLimit = bottomLimit = null;
				}else if (HasLimits){
					// Setting true again replays the stored limits so the view fits them under the
					// current scale. Setting true with no stored limits changes nothing.
					LeftLimit = leftLimit.Value;
					RightLimit = rightLimit.Value;
					TopLimit = topLimit.Value;
					BottomLimit = bottomLimit.Value;
				} 
			}
		}

		internal double LeftLimit 
		{
			set {
				leftLimit = value;
				// transpose start point to meet left limit
				Transpose(-StartPoint2D.rx - (int)(limits_y * value), 0, 0);
				// draw image again
				Refresh();
			}
		}

		internal double TopLimit{
			set {
				topLimit = value;
				// transpose start point to meet top limit
				Transpose(0, StartPoint2D.ry - (int)(limits_x * value), 0);
				// draw image again
				Refresh();			
			}
		}
		
		internal double RightLimit{
			set {
				rightLimit = value;
				if (leftLimit != null){ 
					// scaling
					double xInit = Size.Width / (rightLimit.Value - leftLimit.Value);
					// Scale takes (vertical, horizontal, z) here, since limits_x holds the
					// vertical scale. Dividing by the current limits_y turns the target into a
					// relative factor.
					this.Scale(1, xInit / limits_y, 1);
				}
				// transpose start point to meet right limit
				Transpose(this.Size.Width - StartPoint2D.rx - (int)(limits_y * value), 0, 0);
				// draw image again
				Refresh();			
				// update informations about current scale
				Actualize();
			}
		}
		
		internal double BottomLimit{
			set {
				bottomLimit = value;
				if (topLimit != null){ 
					// scaling
					double yInit = Size.Height / (topLimit.Value - bottomLimit.Value);
					this.Scale(yInit/limits_x, 1, 1);
				}
				// transpose start point to meet bottom limit
				Transpose(0, -(this.Size.Height - StartPoint2D.ry) - (int)(limits_x * value), 0);
				// draw image again
				Refresh();			
				// update informations about current scale
				Actualize();
			}
		}

		#endregion
		#region Painting

		/// <summary>
		/// Paints the grid on the horizontal axis.
		/// </summary>
		private void PaintHorizontalScale(PaintEventOptions e)
		{
			// The painting code reads only the underscored copies, so it shows the state as of the
			// last Actualize call.
			double xInit = CountCellStep(_limits_y);
			// number of the last painted cell on the axis
			long lastX = (long)((this.Size.Width - _StartPoint2D.rx) / (xInit * _limits_y));
			// number of the first painted cell on the axis (may be negative)
			long prevX = (long)((-_StartPoint2D.rx) / (xInit * _limits_y));
			// heigh of the measurement drawn on the axis for botom aligning
			long StringHeigh = (long)e.Graphics.MeasureString("8", font_temp).Height;
			// cycle of drawing
			for (long i = prevX; i <= lastX; i++)
			{
				// Cell i sits i * step * pixelsPerUnit from the origin. For example, step 0.5 with
				// 20 px/unit puts cell 3 at origin + 30.
				int x = (int)(i * xInit * _limits_y) + _StartPoint2D.rx;
				// draw grid
				CustomLineDrawing(e, pen_temp, x, 0, x, this.Size.Height);
				// measurement and text on the scale.
				if (IsPaintNumberOfScale(i))
				{
					double h = i * xInit;
					e.Graphics.DrawString(h.ToString(), font_temp, brush_temp, e.ClipRectangle.X + x, e.ClipRectangle.Y + this.Size.Height - (int)StringHeigh);
				}
			}
		}
		/// <summary>
		/// Paints the grid on the vertical axis.
		/// </summary>
		private void PaintVerticalScale(PaintEventOptions e)
		{
			double yInit = CountCellStep(_limits_x);
			// number of the last painted cell on the axis
			long lastY = (long)((this.Size.Height - _StartPoint2D.ry) / (yInit * _limits_x));
			// number of the first painted cell on the axis (may be negative)
			long prevY = (long)((-_StartPoint2D.ry) / (yInit * _limits_x));
			// cycle of drawing
			for (long i = prevY; i <= lastY; i++)
			{
				int y = (int)(i * yInit * _limits_x) + _StartPoint2D.ry;
				// draw grid
				CustomLineDrawing(e, pen_temp, 0, y, this.Size.Width, y);
				// The sign is flipped because screen y grows downward, so cells below the origin
				// show negative values.
				double h = -i * yInit;
				e.Graphics.DrawString(h.ToString(), font_temp, brush_temp, e.ClipRectangle.X + 0, e.ClipRectangle.Y + y);
			}
		}

		/// <summary>
		/// Paints the grid ( 2D graph )
		/// </summary>
		private void GridPainting2D(PaintEventOptions e)
		{
			// horisontal scale
			PaintHorizontalScale(e);
			// vertical scale
			PaintVerticalScale(e);
		}
		/// <summary>
		/// Paints the grid ( 3D graph )
		/// </summary>
		private void GridPainting3D(PaintEventOptions e)
		{
			// Unlike CountCellStep, this step is never below 1 unless it rounds to 0. The branch below
			// covers that case.
			double st = Convert.ToInt32(gridSize / _limits_x);
			// actual line length in view
			lim = (int)(_limits_x * st);
			// if dotted or 0
			if (lim == 0) lim = this.Size.Height;

			// scale factors of view area coordinates
			double zx = _ortX3D.Z / _dist + 1;
			double zy = _ortY3D.Z / _dist + 1;
			double zz = _ortZ3D.Z / _dist + 1;

			// coordinates of axes
			double tx_x = _cnx - _StartPoint3D.rx + _ortX3D.X / zx;
			// The screen offset of one unit along each axis, measured from the projected origin.
			// The tick positions are multiples of it added back to the origin.
			double ty_x = _cnx - _StartPoint3D.rx + _ortY3D.X / zy;
			double tz_x = _cnx - _StartPoint3D.rx + _ortZ3D.X / zz;
			double tx_y = _cny - _StartPoint3D.ry - _ortX3D.Y / zx;
			double ty_y = _cny - _StartPoint3D.ry - _ortY3D.Y / zy;
			double tz_y = _cny - _StartPoint3D.ry - _ortZ3D.Y / zz;

			// length accordion for drawing
			int len = (int)(System.Math.Sqrt((_axisX3D.X - _StartPoint3D.X) * (_axisX3D.X - _StartPoint3D.X) +
				(_axisX3D.Y - _StartPoint3D.Y) * (_axisX3D.Y - _StartPoint3D.Y) +
				(_axisX3D.Z - _StartPoint3D.Z) * (_axisX3D.Z - _StartPoint3D.Z)));

			// Ticks are placed every lim pixels along the projected X axis length, and the same
			// count is used for all three axes.
			for (long i = lim; i <= len; i += lim)
			{
				double s = i * st / lim;

				e.Graphics.FillEllipse(brush_axis, e.ClipRectangle.X + Convert.ToInt32(tx_x * s + _StartPoint3D.rx), e.ClipRectangle.Y + Convert.ToInt32(tx_y * s + _StartPoint3D.ry), 2, 2);
				e.Graphics.DrawString(s.ToString(), font_temp, brush_temp, e.ClipRectangle.X + Convert.ToInt32(tx_x * s + _StartPoint3D.rx), e.ClipRectangle.Y + Convert.ToInt32(tx_y * s + _StartPoint3D.ry));

				e.Graphics.FillEllipse(brush_axis, e.ClipRectangle.X + Convert.ToInt32(ty_x * s + _StartPoint3D.rx), e.ClipRectangle.Y + Convert.ToInt32(ty_y * s + _StartPoint3D.ry), 2, 2);
				e.Graphics.DrawString(s.ToString(), font_temp, brush_temp, e.ClipRectangle.X + Convert.ToInt32(ty_x * s + _StartPoint3D.rx), e.ClipRectangle.Y + Convert.ToInt32(ty_y * s + _StartPoint3D.ry));

				e.Graphics.FillEllipse(brush_axis, e.ClipRectangle.X + Convert.ToInt32(tz_x * s + _StartPoint3D.rx), e.ClipRectangle.Y + Convert.ToInt32(tz_y * s + _StartPoint3D.ry), 2, 2);
				e.Graphics.DrawString(s.ToString(), font_temp, brush_temp, e.ClipRectangle.X + Convert.ToInt32(tz_x * s + _StartPoint3D.rx), e.ClipRectangle.Y + Convert.ToInt32(tz_y * s + _StartPoint3D.ry));
			}
		}
		
		/// <summary>
		/// Gets the pen for n-graph.
		/// </summary>
		private TalviMex.Drawing.ColorPen GetPen(int n)
		{
			// The palette repeats every six series. Negative n would give a negative index.
			return graphs[n % 6];
		}
		/// <summary>
		/// Gets the brush for n-graph.
		/// </summary>
		private TalviMex.Drawing.ColorBrush GetBrush(int n)
		{
			return graphsB[n % 6];
		}

		/// <summary>
		/// Draws the line with x,y -coordinate of beginnig and ending.
		/// </summary>
		private void CustomLineDrawing(PaintEventOptions e, TalviMex.Drawing.ColorPen pen, int x1, int y1, int x2, int y2)
		{
			e.Graphics.DrawLine(pen, e.ClipRectangle.X + x1, e.ClipRectangle.Y + y1, e.ClipRectangle.X + x2, e.ClipRectangle.Y + y2);
		}

		#region OnPaint

		/// <summary>
		/// Draws the Renderer.
		/// </summary>
		public override void OnPaint(PaintEventOptions e)
		{
			// base paint
			base.OnPaint(e);

			// the array for drawing 2D
			Vertex2D[][] vertices2D = v2d;
			// the array for drawing 3D
			Vertex3D[][,] vertices3D = v3d;

			// drawing background
			e.Graphics.FillRectangle(brush_canvas, e.ClipRectangle.X, e.ClipRectangle.Y, this.Size.Width, this.Size.Height);
			
			// if it is 3D graph
			if (PType == PlotType.Plot3D)
			{
				if (DrawAxes)
				{
					// axis X
					CustomLineDrawing(e, pen_axis, _StartPoint3D.rx, _StartPoint3D.ry, _axisX3D.rx, _axisX3D.ry);
					e.Graphics.DrawString("x", font, brush_axis, e.ClipRectangle.X + _axisX3D.rx, e.ClipRectangle.Y + _axisX3D.ry);

					// axis Y
					CustomLineDrawing(e, pen_axis, _StartPoint3D.rx, _StartPoint3D.ry, _axisY3D.rx, _axisY3D.ry);
					e.Graphics.DrawString("y", font, brush_axis, e.ClipRectangle.X + _axisY3D.rx, e.ClipRectangle.Y + _axisY3D.ry);

					// axis Z
					CustomLineDrawing(e, pen_axis, _StartPoint3D.rx, _StartPoint3D.ry, _axisZ3D.rx, _axisZ3D.ry);
					e.Graphics.DrawString("z", font, brush_axis, e.ClipRectangle.X + _axisZ3D.rx, e.ClipRectangle.Y + _axisZ3D.ry);

					e.Graphics.DrawString("0", font, brush_axis, e.ClipRectangle.X + _StartPoint3D.rx, e.ClipRectangle.Y + _StartPoint3D.ry);
				}
				if (DrawGrid)
				{
					// grid
					GridPainting3D(e);
				}
				
				if (vertices3D != null)
				{
					if (RType == RenderType.Lines)
					{
						//NOTE: it should iterate from 0 to length - 1, but starting
						//      from the end it seems to produce a better 3D effect
						//      (if 2 spirals are plotted, the top one is displayed)
						for (int i1 = vertices3D.Length - 1; i1 >= 0; i1--)
						{
							if (vertices3D[i1] != null)
							{
								for (int j1 = vertices3D[i1].GetLength(0) - 1; j1 >= 0; j1--)
								{
									for (int k1 = vertices3D[i1].GetLength(1) - 1; k1 >= 0; k1--)
									{
										// plot values are only 3D after this test:
										if (vertices3D[i1][j1,k1] != null && vertices3D[i1][j1,k1].Z > -dist)
										{
											// Each point connects only to its next neighbour in
											// each grid direction, so every edge is drawn once.
											if (j1 + 1 < vertices3D[i1].GetLength(0) &&
											    vertices3D[i1][j1+1, k1] != null &&
											    vertices3D[i1][j1+1, k1].Z > -dist)
											{
												CustomLineDrawing(e, GetPen(i1), vertices3D[i1][j1,k1].rx,  vertices3D[i1][j1,k1].ry,  vertices3D[i1][j1+1,k1].rx,  vertices3D[i1][j1+1,k1].ry);
											}
											if (k1 + 1 < vertices3D[i1].GetLength(1) &&
											    vertices3D[i1][j1,k1+1] != null &&
											    vertices3D[i1][j1,k1+1].Z > -dist)
											{
												CustomLineDrawing(e, GetPen(i1), vertices3D[i1][j1,k1].rx,  vertices3D[i1][j1,k1].ry,  vertices3D[i1][j1,k1+1].rx,  vertices3D[i1][j1,k1+1].ry);
											}
										}
									}
								}
							}
						}
					}
					else if (RType == RenderType.Points)
					{
						for (int i1 = vertices3D.Length - 1; i1 >= 0; i1--)
						{
							if (vertices3D[i1] != null)
							{
								for (int j1 = vertices3D[i1].GetLength(0) - 1; j1 >= 0; j1--)
								{
									for (int k1 = vertices3D[i1].GetLength(1) - 1; k1 >= 0; k1--)
									{
										if (vertices3D[i1][j1, k1] != null && vertices3D[i1][j1, k1].Z > -dist)
										{
											e.Graphics.FillEllipse(GetBrush(i1), e.ClipRectangle.X + vertices3D[i1][j1, k1].rx - 1, e.ClipRectangle.Y + vertices3D[i1][j1, k1].ry - 1, 2, 2);
										}
									}
								}
							}
						}
					}
				}
			}
			else if (PType == PlotType.Plot2D)
			{
				// 2D drawing requires:
				// - a grid (optional)
				if (DrawGrid)
				{
					// grid
					GridPainting2D(e);
				}
				// - axis (optional)
				if (DrawAxes)
				{
					// axis OX
					CustomLineDrawing(e, pen_axis, 0, _StartPoint2D.ry, this.Size.Width, _StartPoint2D.ry);
					e.Graphics.DrawString("x", font, brush_axis, e.ClipRectangle.X + this.Size.Width - 12, e.ClipRectangle.Y + _StartPoint2D.ry);
					// axis OY
					CustomLineDrawing(e, pen_axis, _StartPoint2D.rx, 0, _StartPoint2D.rx, this.Size.Height);
					e.Graphics.DrawString("y", font, brush_axis, e.ClipRectangle.X + _StartPoint2D.rx, e.ClipRectangle.Y+ 0);
				}
				
				// - some curves
				if (vertices2D != null)
				{
					if (RType == RenderType.Lines)
					{
						//NOTE: it should iterate from 0 to length - 1, but starting
						//      from the end it seems to produce a better 3D effect
						//      (if 2 spirals are plotted, the top one is displayed)
						for (int i = vertices2D.Length - 1; i >= 0; i--)
						{
							if (vertices2D[i] != null)
							{
								// The loop stops one before the end because each segment needs a
								// j+1 point. A null point breaks the curve into separate pieces.
								for (int j = vertices2D[i].Length - 1 - 1; j >= 0; j--)
								{
									if (vertices2D[i][j] != null)
									{
										// texts
										if (vertices2D[i][j] is Vertex2DText)
										{
											DrawVertex2DText(e, (Vertex2DText)vertices2D[i][j]);
										}else if (vertices2D[i][j + 1] != null)
										{
											CustomLineDrawing(e, GetPen(i), vertices2D[i][j].rx,  vertices2D[i][j].ry,  vertices2D[i][j+1].rx,  vertices2D[i][j+1].ry);
										}
									}
								}
								// The loop never visits the last element, so a trailing text has
								// to be drawn here.
								if (vertices2D[i][vertices2D[i].Length - 1] != null &&
								    vertices2D[i][vertices2D[i].Length - 1] is Vertex2DText)
								{
									// last text?
									DrawVertex2DText(e, (Vertex2DText)vertices2D[i][vertices2D[i].Length - 1]);
								}
							}
						}
					}
					else if (RType == RenderType.Points)
					{
						for (int i = vertices2D.Length - 1; i >= 0; i--)
						{
							if (vertices2D[i] != null)
							{
								for (int j = vertices2D[i].Length - 1; j >= 0; j--)
								{
									if (vertices2D[i][j] != null)
									{
										e.Graphics.FillEllipse(GetBrush(i), e.ClipRectangle.X + vertices2D[i][j].rx - 1, e.ClipRectangle.Y + vertices2D[i][j].ry - 1, 2, 2);
										if (vertices2D[i][j] is Vertex2DText)
										{
											DrawVertex2DText(e, (Vertex2DText) vertices2D[i][j]);
										}
									}
								}
							}
						}
					}
				}
			}
		}
		
		private void DrawVertex2DText(PaintEventOptions e, Vertex2DText v)
		{
			TalviMex.Drawing.FontInfo aFontToUse;
			// float.MinValue marks "no size given", and the region font is used in that case.
			if (v.FontHeight != float.MinValue)
			{
				// user defined the size of text
				aFontToUse = new TalviMex.Drawing.FontInfo(font.Name, v.FontHeight, font.Style);
			}
			else
			{
				aFontToUse = font;
			}
			TalviMex.Drawing.ColorBrush aBrushToUse;
			if (v.TextColor != Color.Empty)
			{
				aBrushToUse = new TalviMex.Drawing.ColorBrush(v.TextColor);
			}
			else
			{
				aBrushToUse = brush_axis;
			}
			TalviMex.Drawing.ColorPen aPenToUse;
			if (v.TextColor != Color.Empty)
			{
				aPenToUse = new TalviMex.Drawing.ColorPen(v.TextColor);
			}
			else
			{
				aPenToUse = pen_axis;
			}
			
			// Marker sizes scale with the font. At size 10 the factor is 1, so an "o" is 6 px
			// across.
			float scale = (aFontToUse.Size / 10.0f);
			
			string text = TermsConverter.DecodeText(v.Text);

			// A text of exactly one of these symbols is drawn as a marker shape. Any other text is
			// written as a string.
			switch(text){
				case "o": {
					e.Graphics.DrawEllipse(aPenToUse, e.ClipRectangle.X + v.rx - (int)(3*scale), e.ClipRectangle.Y + v.ry - (int)(3*scale), (int)( 6*scale), (int)(6*scale));
					break;
				}
				case "x": {
					e.Graphics.DrawLine(aPenToUse, e.ClipRectangle.X + v.rx - (int)(3*scale), e.ClipRectangle.Y + v.ry - (int)(3*scale), e.ClipRectangle.X + v.rx +  (int)(3*scale), e.ClipRectangle.Y + v.ry + (int)(3*scale));
					e.Graphics.DrawLine(aPenToUse, e.ClipRectangle.X + v.rx - (int)(3*scale), e.ClipRectangle.Y + v.ry + (int)(3*scale), e.ClipRectangle.X + v.rx +  (int)(3*scale), e.ClipRectangle.Y + v.ry - (int)(3*scale));
					break;
				}
				case "*": {
					e.Graphics.DrawLine(aPenToUse, e.ClipRectangle.X + v.rx + (int)(0*scale), e.ClipRectangle.Y + v.ry - (int)(3*scale), e.ClipRectangle.X + v.rx        +(int)(2*scale), e.ClipRectangle.Y + v.ry + (int)(3*scale));
					e.Graphics.DrawLine(aPenToUse, e.ClipRectangle.X + v.rx + (int)(2*scale), e.ClipRectangle.Y + v.ry + (int)(3*scale), e.ClipRectangle.X + v.rx -  (int)(3*scale), e.ClipRectangle.Y + v.ry - (int)(1*scale));
					e.Graphics.DrawLine(aPenToUse, e.ClipRectangle.X + v.rx - (int)(3*scale), e.ClipRectangle.Y + v.ry - (int)(1*scale), e.ClipRectangle.X + v.rx        +(int)(3*scale), e.ClipRectangle.Y + v.ry - (int)(1*scale));
					e.Graphics.DrawLine(aPenToUse, e.ClipRectangle.X + v.rx + (int)(3*scale), e.ClipRectangle.Y + v.ry - (int)(1*scale), e.ClipRectangle.X + v.rx -  (int)(2*scale), e.ClipRectangle.Y + v.ry + (int)(3*scale));
					e.Graphics.DrawLine(aPenToUse, e.ClipRectangle.X + v.rx - (int)(2*scale), e.ClipRectangle.Y + v.ry + (int)(3*scale), e.ClipRectangle.X + v.rx +  (int)(0*scale), e.ClipRectangle.Y + v.ry - (int)(3*scale));
					break;
				}
				case ".": {
					e.Graphics.FillEllipse(aBrushToUse, e.ClipRectangle.X + v.rx - (int)(2*scale), e.ClipRectangle.Y + v.ry - (int)(2*scale), (int)( 4*scale), (int)(4*scale));
					break;
				}
				case "+": {
					e.Graphics.DrawLine(aPenToUse, e.ClipRectangle.X + v.rx - (int)(4*scale), e.ClipRectangle.Y + v.ry, e.ClipRectangle.X + v.rx +  (int)(4*scale), e.ClipRectangle.Y + v.ry);
					e.Graphics.DrawLine(aPenToUse, e.ClipRectangle.X + v.rx, e.ClipRectangle.Y + v.ry - (int)(4*scale), e.ClipRectangle.X + v.rx,  e.ClipRectangle.Y + v.ry + (int)(4*scale));
				break;
				}
				default: {
					e.Graphics.DrawString( text , aFontToUse, aBrushToUse, e.ClipRectangle.X + v.rx, e.ClipRectangle.Y + v.ry);
					break;
				}
			}
		}
		#endregion
		#endregion

		#region OnEvents

		/// <summary>
		/// EventHendler for MouseDown.
		/// </summary>
		public override void OnMouseDown(MouseEventOptions e)
		{
			IsClicked = true;
			LastPosition = new System.Drawing.PointF(e.X, e.Y);
			mouseInitial = new System.Drawing.PointF(e.X, e.Y);
			base.OnMouseDown(e);
		}
		
		/// <summary>
		/// EventHendler for MouseMove
		/// </summary>
		public override void OnMouseMove(MouseEventOptions e)
		{
			if (IsClicked)
			{
				if (PType == PlotType.Plot3D)
				{
					if (METype == MouseEventType.Rotate)
					{
						// A vertical drag turns about x and a horizontal drag turns about y, one
						// degree per pixel.
						Rotate(LastPosition.Y - e.Y, LastPosition.X - e.X, 0);
					}
					else if (METype == MouseEventType.Scale || e.Button == MouseButtons.Right)
					{
						if (LastPosition.Y - e.Y > 0)
						{
							Scale(1.1, 1.1, 1.1);
						}
						else
							Scale(0.9, 0.9, 0.9);
					}
					else if (METype == MouseEventType.Scroll)
					{
						Transpose(-(LastPosition.X - e.X), LastPosition.Y - e.Y, 0);
					}
				}
				else if (PType == PlotType.Plot2D)
				{
					// Any 2D drag drops the fitted limits, since the view no longer matches them.
					HasLimits = false;
					
					if (METype == MouseEventType.Scroll || METype == MouseEventType.Rotate)
					{
						Transpose(-(LastPosition.X - e.X), LastPosition.Y - e.Y, 0);
					}
					else if (METype == MouseEventType.Scale)
					{
						if (LastPosition.Y - e.Y > 0)
							Scale(1.1, 1.1, 0);
						else
							Scale(0.9, 0.9, 0);
						Actualize();
					}
					// Marks the plot data out of date so it is rebuilt.
					InDate = false;
				}
				LastPosition = new System.Drawing.PointF(e.X, e.Y);
				Refresh();
				this.Invalidate();
			}
			base.OnMouseMove(e);
		}
		
		/// <summary>
		/// EventHendler for MouseUp
		/// </summary>
		public override void OnMouseUp(MouseEventOptions e)
		{
			IsClicked = false;
			base.OnMouseUp(e);
		}
		
		/// <summary>
		/// EventHendler for Resize
		/// </summary>
		protected override void Resize()
		{
			InDate = false;
			base.Resize();
		}
		#endregion

		#region Methods
		/// <summary>
		/// Method: Rotate (float)
		/// </summary>
		public void Rotate(float _a,float _b,float _c)
		{
			// The fractions are truncated toward zero, so drags under one pixel do nothing.
			Rotate((int)_a, (int)_b, (int)_c);
		}
		/// <summary>
		/// Method: Rotate (int)
		/// </summary>
		public void Rotate(int _a, int _b, int _c)
		{
			// These are accumulated totals. The vertices themselves are rotated only by the new
			// increment.
			rotate_x += _a;
			rotate_y += _b;
			rotate_z += _c;

			double cosa = System.Math.Cos(_a * rad);
			double cosb = System.Math.Cos(_b * rad);
			double cosc = System.Math.Cos(_c * rad);

			double sina = System.Math.Sin(_a * rad);
			double sinb = System.Math.Sin(_b * rad);
			double sinc = System.Math.Sin(_c * rad);



			if (v3d != null)
			{
				for (int i = v3d.Length - 1; i >= 0; i--)
				{
					if (v3d[i] != null)
					{
						for (int j = v3d[i].GetLength(0) - 1; j >= 0; j--)
						{
							for (int k = v3d[i].GetLength(1) - 1; k >= 0; k--)
							{
								if (v3d[i][j, k] != null)
								{
									v3d[i][j, k].Rotate(sina, cosa, sinb, cosb, sinc, cosc, StartPoint3D);
								}
							}
						}
					}
				}
			}
			// The axes are rotated about StartPoint3D, the same centre as the data, so they stay
			// aligned with it.
			axisX3D.Rotate(sina, cosa, sinb, cosb, sinc, cosc, StartPoint3D);
			axisY3D.Rotate(sina, cosa, sinb, cosb, sinc, cosc, StartPoint3D);
			axisZ3D.Rotate(sina, cosa, sinb, cosb, sinc, cosc, StartPoint3D);

			ortX3D.Rotate(sina, cosa, sinb, cosb, sinc, cosc, StartPoint3D);
			ortY3D.Rotate(sina, cosa, sinb, cosb, sinc, cosc, StartPoint3D);
			ortZ3D.Rotate(sina, cosa, sinb, cosb, sinc, cosc, StartPoint3D);
		}

		/// <summary>
		/// Method: Scale
		/// </summary>
		public void Scale(double _a, double _b, double _c)
		{
			// scaling factors
			scale_x *=_a;
			scale_y *=_b;
			scale_z *=_c;
			// new limits
			limits_x *= _a;
			limits_y *= _b;
			limits_z *= _c;

			if (PType == PlotType.Plot3D)
			{
				if (v3d != null)
				{
					for (int i = v3d.Length - 1; i >= 0; i--)
					{
						if (v3d[i] != null)
						{
							for (int j = v3d[i].GetLength(0) - 1; j >= 0; j--)
							{
								for (int k = v3d[i].GetLength(1) - 1; k >= 0; k--)
								{
									if (v3d[i][j, k] != null)
									{
										v3d[i][j, k].Scale(_a, _b, _c, StartPoint3D);
									}
								}
							}
						}
					}
				}
				// The axis end points are not scaled, only the unit markers, so the drawn axes
				// keep their length.
				ortX3D.Scale(_a, _b, _c, StartPoint3D);
				ortY3D.Scale(_a, _b, _c, StartPoint3D);
				ortZ3D.Scale(_a, _b, _c, StartPoint3D);
			}
			else if (PType == PlotType.Plot2D)
			{
				if (v2d != null)
				{
					for (int i = v2d.Length - 1; i >= 0; i--)
					{
						if (v2d[i] != null)
						{
							for (int j = v2d[i].Length - 1; j >= 0; j--)
							{
								if (v2d[i][j] != null)
								{
									// The arguments are swapped, because limits_y (_b) is the
									// horizontal scale in 2D.
									v2d[i][j].Scale(_b, _a, StartPoint2D);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Method: Transpose (float)
		/// </summary>
		public void Transpose(float _a, float _b, float _c)
		{
			// The fractions are truncated toward zero.
			Transpose((int)_a, (int)_b, (int)_c);
		}

		/// <summary>
		/// Method: Transpose
		/// </summary>
		public void Transpose(int _a, int _b, int _c)
		{
			transpose_x += _a;
			transpose_y += _b;
			transpose_z += _c;

			if (PType == PlotType.Plot3D)
			{
				if (v3d != null)
				{
					for (int i = v3d.Length - 1; i >= 0; i--)
					{
						if (v3d[i] != null)
						{
							for (int j = v3d[i].GetLength(0) - 1; j >= 0; j--)
							{
								for (int k = v3d[i].GetLength(1) - 1; k >= 0; k--)
								{
									if (v3d[i][j, k] != null)
									{
										v3d[i][j, k].Transpose(_a, _b, _c);
									}
								}
							}
						}
					}
				}
				axisX3D.Transpose(_a, _b, _c);
				axisY3D.Transpose(_a, _b, _c);
				axisZ3D.Transpose(_a, _b, _c);

				ortX3D.Transpose(_a, _b, _c);
				ortY3D.Transpose(_a, _b, _c);
				ortZ3D.Transpose(_a, _b, _c);

				// The origin is moved as well, because rotation and scaling pivot around it.
				StartPoint3D.Transpose(_a, _b, _c);
			}
			else if (PType == PlotType.Plot2D)
			{
				if (v2d != null)
				{
					for (int i = v2d.Length - 1; i >= 0; i--)
					{
						if (v2d[i] != null)
						{
							for (int j = v2d[i].Length - 1; j >= 0; j--)
							{
								if (v2d[i][j] != null)
								{
									v2d[i][j].Transpose(_a, _b);
								}
							}
						}
					}
				}

				axisX2D.Transpose(_a, _b);
				axisY2D.Transpose(_a, _b);
				StartPoint2D.Transpose(_a, _b);
			}
		}

		/// <summary>
		/// Method: Refresh
		/// </summary>
		public void Refresh()
		{
			if (PType == PlotType.Plot3D)
			{
				if (v3d != null)
				{
					for (int i = v3d.Length - 1; i >= 0; i--)
					{
						if (v3d[i] != null)
						{
							for (int j = v3d[i].GetLength(0) - 1; j >= 0; j--)
							{
								for (int k = v3d[i].GetLength(1) - 1; k >= 0; k--)
								{
									if (v3d[i][j, k] != null)
									{
										// Recomputes the screen coordinates rx/ry from the model
										// coordinates. This must run after any transform, or the
										// view shows stale positions.
										v3d[i][j, k].Perspective(cnx, cny, dist);
									}
								}
							}
						}
					}
				}
				axisX3D.Perspective(cnx, cny, dist);
				axisY3D.Perspective(cnx, cny, dist);
				axisZ3D.Perspective(cnx, cny, dist);

				ortX3D.Perspective(cnx, cny, dist);
				ortY3D.Perspective(cnx, cny, dist);
				ortZ3D.Perspective(cnx, cny, dist);

				StartPoint3D.Perspective(cnx, cny, dist);
			}
			else if (PType == PlotType.Plot2D)
			{
				if (v2d != null)
				{
					for (int i = v2d.Length - 1; i >= 0; i--)
					{
						if (v2d[i] != null)
						{
							for (int j = v2d[i].Length - 1; j >= 0; j--)
							{
								if (v2d[i][j] != null)
								{
									v2d[i][j].Perspective(cnx, cny);
								}
							}
						}
					}
				}
				axisX2D.Perspective(cnx, cny);
				axisY2D.Perspective(cnx, cny);
				StartPoint2D.Perspective(cnx, cny);
			}
		}
		#endregion

		#region Clone
		/// <summary>
		/// Clones the object
		/// </summary>
		public override RegionBase Clone()
		{
			// The copy constructor copies the 3D axes, unit vertices and origin into vertices of
			// its own, and it resets the colours and fonts to their defaults.
			return new Renderer(this);
		}

		public override void OnEvaluation(Store store)
		{
		}
		#endregion
	}
}
