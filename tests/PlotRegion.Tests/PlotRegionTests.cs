/*
 * Checks a plot region's sampling, error text, commands, saving, copying and resizing, mostly
 * through Host.Plot. Host.Plot sets the type with a PLOT3 command, sets the terms and evaluates
 * against a store. 2D results are read from canv.v2d by turning screen positions back into values
 * around the canvas centre. 3D results in canv.v3d are compared with points turned by the default
 * view. Rendering is compared through the SVG that Host.Svg paints.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;
using TalviMex.Controls;
using TalviMex.Manager;
using Xunit;

namespace PlotRegion.Tests
{
	public class PlotRegionTests
	{
		// The value a 2D vertex shows, from its screen position.
		static double ValueAt(TalviMex.Controls.PlotRegion plot, int curve, int column)
		{
			// The vertical midline is y = 0, and limits_x pixels make one unit. On a 100-high
			// canvas, a vertex at ry = 30 reads (50 − 30)/limits_x.
			return (plot.canv.Size.Height / 2.0 - plot.canv.v2d[curve][column].ry) / plot.canv.limits_x;
		}

		static double XAt(TalviMex.Controls.PlotRegion plot, int column)
		{
			// Column 100 of a 200-wide canvas is x = 0, and limits_y pixels make one unit of x.
			return (column - plot.canv.Size.Width / 2.0) / plot.canv.limits_y;
		}

		// A 3D point as the default view (PLOT3|1) turns it.
		static Vertex3D Turned(double x, double y, double z)
		{
			Vertex3D v = new Vertex3D(x, y, z);
			double rad = Math.PI / 180;
			// Each angle is passed as its sine and cosine after converting degrees to radians. The
			// rotation is about the origin.
			v.Rotate(Math.Sin(-100 * rad), Math.Cos(-100 * rad), Math.Sin(10 * rad), Math.Cos(10 * rad), Math.Sin(-2 * rad), Math.Cos(-2 * rad), new Vertex3D(0, 0, 0));
			return v;
		}

		static void AssertAt(Vertex3D expected, Vertex3D actual)
		{
			// Six decimal places leave room for rounding in the rotation.
			Assert.Equal(expected.X, actual.X, 6);
			Assert.Equal(expected.Y, actual.Y, 6);
			Assert.Equal(expected.Z, actual.Z, 6);
		}

		[Fact]
		public void PlotsAFunctionOfXWithOneSamplePerColumn()
		{
			TalviMex.Controls.PlotRegion plot = Host.Plot("a x * sin", store: Host.Store("a", "2"));

			Assert.Equal("", plot.ErrorText);
			Vertex2D[] curve = Assert.Single(plot.canv.v2d);
			// A 200-wide canvas gives 201 vertices, one for each column from 0 to 200 inclusive,
			// and each rx equals its column.
			Assert.Equal(201, curve.Length);
			for (int i = 0; i <= 200; i++)
			{
				Assert.Equal(i, curve[i].rx);
				// The 0.1 tolerance leaves room for the screen position's resolution.
				Assert.Equal(Math.Sin(2 * XAt(plot, i)), ValueAt(plot, 0, i), 0.1);
			}
		}

		[Fact]
		public void LeavesAGapWhereTheFunctionHasNoValueOrJumps()
		{
			// sqrt has no value for negative x, so columns 0 to 98 are null. Columns 99 to 101,
			// around the centre, are not checked.
			Vertex2D[] root = Host.Plot("x sqrt").canv.v2d[0];
			Assert.All(root.Take(99), Assert.Null);
			Assert.All(root.Skip(102), Assert.NotNull);

			TalviMex.Controls.PlotRegion tan = Host.Plot("x tan");
			// This is the first column past π/2, where tan jumps from large positive to negative
			// values. The null must sit there, with vertices on both sides.
			int pole = Enumerable.Range(0, 201).First(i => XAt(tan, i) > Math.PI / 2);
			Assert.NotNull(tan.canv.v2d[0][pole - 1]);
			Assert.Null(tan.canv.v2d[0][pole]);
			Assert.NotNull(tan.canv.v2d[0][pole + 1]);
		}

		[Fact]
		public void PlotsOneCurveForEachRowOfASystemAndForEachSignOfPlusMinus()
		{
			// sys:4 takes the two rows plus the counts 2 and 1. Curve 1 is the cosine.
			TalviMex.Controls.PlotRegion system = Host.Plot("x sin x cos 2 1 sys:4");
			Assert.Equal(2, system.canv.v2d.Length);
			Assert.Equal(Math.Cos(XAt(system, 30)), ValueAt(system, 1, 30), 0.1);

			// The ± operator gives the pair sin(x)+1 and sin(x)−1, so two curves are drawn, with
			// the + curve first.
			TalviMex.Controls.PlotRegion plusMinus = Host.Plot("x sin 1 ±");
			Assert.Equal(2, plusMinus.canv.v2d.Length);
			Assert.Equal(Math.Sin(XAt(plusMinus, 30)) + 1, ValueAt(plusMinus, 0, 30), 0.1);
			Assert.Equal(Math.Sin(XAt(plusMinus, 30)) - 1, ValueAt(plusMinus, 1, 30), 0.1);
		}

		[Fact]
		public void PlotsTheRowsOfAMatrixAsPointsAndLabels()
		{
			// The 2×2 matrix has rows (1, 2) and (3, −4), which become two points. The second
			// point is read back around the centre (100, 50).
			TalviMex.Controls.PlotRegion points = Host.Plot("1 2 3 -4 2 2 mat:6");
			Vertex2D[] curve = Assert.Single(points.canv.v2d);
			Assert.Equal(2, curve.Length);
			Assert.Equal(3, (curve[1].rx - 100) / points.canv.limits_y, 0.1);
			Assert.Equal(-4, (50 - curve[1].ry) / points.canv.limits_x, 0.1);

			// Each row of this 2×5 matrix is x, y, a text, a number and a colour. Row (1, 2, "o",
			// 20, "red") gives a red marker of height 20, painted as an unfilled ellipse of radius
			// 6. Row (3, 4, "hi", 0, 65280) gives text of height float.MinValue, painted in
			// #00ff00.
			TalviMex.Controls.PlotRegion labels = Host.Plot("1 2 \"o\" 20 \"red\" 3 4 \"hi\" 0 65280 2 5 mat:12");
			Vertex2DText marker = Assert.IsType<Vertex2DText>(labels.canv.v2d[0][0]);
			Vertex2DText text = Assert.IsType<Vertex2DText>(labels.canv.v2d[0][1]);
			Assert.Equal(20f, marker.FontHeight);
			Assert.Equal(Color.Red.ToArgb(), marker.TextColor.ToArgb());
			Assert.Equal(float.MinValue, text.FontHeight);
			Assert.Equal(Color.FromArgb(65280), text.TextColor);
			string svg = Host.Svg(labels);
			Assert.Contains("rx=\"6\" ry=\"6\" fill=\"none\" stroke=\"#ff0000\"", svg);
			Assert.Contains("fill=\"#00ff00\">hi</text>", svg);
		}

		[Fact]
		public void ReportsAMatrixRowWithNaNAsAnIllegalArgument()
		{
			// 0/0 is NaN, so the second row is (NaN, 3). The whole plot fails and no curve is
			// kept.
			TalviMex.Controls.PlotRegion plot = Host.Plot("1 2 0 0 / 3 2 2 mat:6");

			Assert.Equal("Illegal argument", plot.ErrorText);
			Assert.Null(plot.canv.v2d);
		}

		[Fact]
		public void PlotsASurfaceOfXAndYAndASystemOfTwo()
		{
			TalviMex.Controls.PlotRegion plot = Host.Plot("x y * 4 /", PlotType.Plot3D);

			Assert.Equal("", plot.ErrorText);
			Vertex3D[,] surface = Assert.Single(plot.canv.v3d);
			// The surface is a 15×15 grid. Index i samples −7 + i and is placed at ten times that.
			// So [0, 10] samples x = −7 and y = 3, giving z = −21/4, and the vertex is (−70, 30,
			// −52.5) before turning.
			Assert.Equal(new[] { 15, 15 }, new[] { surface.GetLength(0), surface.GetLength(1) });
			AssertAt(Turned(-70, 30, -21 * 10 / 4.0), surface[0, 10]);

			// A system of two functions gives two surfaces.
			Assert.Equal(2, Host.Plot("x y + x y - 2 1 sys:4", PlotType.Plot3D).canv.v3d.Length);
		}

		[Fact]
		public void PlotsTheRowsOfAThreeColumnMatrixAsPointsIn3D()
		{
			// Each row of a 2×3 matrix is one 3D point, held in a 2×1 array. Row (4, 5, 6) is
			// placed at ten times its coordinates.
			TalviMex.Controls.PlotRegion plot = Host.Plot("1 2 3 4 5 6 2 3 mat:8", PlotType.Plot3D);

			Vertex3D[,] points = Assert.Single(plot.canv.v3d);
			Assert.Equal(new[] { 2, 1 }, new[] { points.GetLength(0), points.GetLength(1) });
			AssertAt(Turned(40, 50, 60), points[1, 0]);

			// A matrix with four columns gives no 3D points.
			plot.math.Terms = Host.Terms("1 2 3 4 1 4 mat:6");
			plot.OnEvaluation(new Store());
			Assert.Null(plot.canv.v3d);
		}

		[Fact]
		public void ShowsTheErrorsOfTheInput()
		{
			// The error names the undefined variable. In 2D, y is undefined. In 3D, x and y are
			// defined, so b is reported.
			Assert.Equal("'a' is not defined", Host.Plot("a x *").ErrorText);
			Assert.Equal("'y' is not defined", Host.Plot("x y *").ErrorText);
			Assert.Equal("'b' is not defined", Host.Plot("x y * b +", PlotType.Plot3D).ErrorText);
			Assert.Equal("Empty placeholder", Host.Plot("_ x +").ErrorText);

			// Empty input gives neither an error nor a curve.
			TalviMex.Controls.PlotRegion empty = Host.Plot("");
			Assert.Equal("", empty.ErrorText);
			Assert.Null(empty.canv.v2d);
		}

		[Fact]
		public void SwitchesTheRenderingTheMouseModeAndThePlotTypeByCommand()
		{
			TalviMex.Controls.PlotRegion plot = Host.Plot("x sin");

			// PLOT1|0 draws points instead of lines: no blue strokes remain, only filled blue dots
			// of radius 1.
			plot.OnCommandSend("PLOT1|0");
			Assert.DoesNotContain("stroke=\"#0000ff\"", Host.Svg(plot));
			Assert.Contains("rx=\"1\" ry=\"1\" fill=\"#0000ff\"", Host.Svg(plot));
			plot.OnCommandSend("PLOT2|1");
			// PLOT2|1 sets the mouse mode to Scroll.
			Assert.Equal(MouseEventType.Scroll, plot.canv.METype);

			// PLOT3|1 sets the 3D type and a view turned by −100 about x. The next evaluation then
			// gives one surface.
			plot.OnCommandSend("PLOT3|1");
			Assert.Equal(PlotType.Plot3D, plot.PType);
			Assert.Equal(-100, plot.canv.rotate_x);
			plot.OnEvaluation(new TalviMex.Manager.Store());
			Assert.Single(plot.canv.v3d);
		}

		[Fact]
		public void ResetsTheViewAndAsksForEvaluation()
		{
			TalviMex.Controls.PlotRegion plot = Host.Plot("x sin");
			bool requested = false;
			plot.EvaluationRequested += (sender, e) => requested = true;
			// The drag of 30 right and 20 down moves the view. PLOT5 must ask for evaluation,
			// after which transpose_x is 0 again and StartPoint2D is back at the centre column
			// 100.
			plot.OnMouseDown(new MouseEventOptions { X = 10, Y = 10 });
			plot.OnMouseMove(new MouseEventOptions { X = 40, Y = 30 });

			plot.OnCommandSend("PLOT5");
			Assert.True(requested);
			plot.OnEvaluation(new TalviMex.Manager.Store());
			Assert.Equal(0, plot.canv.transpose_x);
			Assert.Equal(100, plot.canv.StartPoint2D.rx);
		}

		[Fact]
		public void SavesAndLoadsTheFunctionTheSettingsAndTheView()
		{
			TalviMex.Controls.PlotRegion plot = (TalviMex.Controls.PlotRegion)Host.Plugin.CreateNew(Host.Session);
			// The saved view must hold rotate_x −20 and rotate_y −30 after a 3D drag from (10, 10)
			// to (40, 30).
			plot.FromXml(new StorageReader(XElement.Parse("<plot type='3d' render='points' grid='false' axes='false' animate='n' frameRate='10' repeat='-1'><input><e type='variable'>x</e></input></plot>")), null);
			plot.OnEvaluation(new Store());
			plot.OnMouseDown(new MouseEventOptions { X = 10, Y = 10 });
			plot.OnMouseMove(new MouseEventOptions { X = 40, Y = 30 });
			XElement saved = new XElement("plot");
			plot.ToXml(new StorageWriter(saved), null);

			TalviMex.Controls.PlotRegion loaded = (TalviMex.Controls.PlotRegion)Host.Plugin.CreateNew(Host.Session);
			loaded.FromXml(new StorageReader(saved), null);
			XElement again = new XElement("plot");
			loaded.ToXml(new StorageWriter(again), null);

			// Saving what was loaded must give the same XML, so the round trip loses nothing.
			Assert.True(XNode.DeepEquals(saved, again), again.ToString());
			Assert.Equal("x", loaded.ToString());
			Assert.Equal(new[] { "3d", "points", "false", "false", "-20", "-30", "n", "10", "-1" },
				new[] { "type", "render", "grid", "axes", "rotate_x", "rotate_y", "animate", "frameRate", "repeat" }.Select(name => (string)again.Attribute(name)));
		}

		[Fact]
		public void LoadsNoViewFromAFileWithoutScale()
		{
			TalviMex.Controls.PlotRegion plot = (TalviMex.Controls.PlotRegion)Host.Plugin.CreateNew(Host.Session);
			// Without scale_x, the view attributes are not loaded: scale stays 1 and rotation and
			// shift stay 0. With scale_x, all of them load.
			plot.FromXml(new StorageReader(XElement.Parse("<plot type='3d' rotate_x='30' transpose_x='5'/>")), null);
			Assert.Equal(new[] { 1.0, 0, 0 }, new[] { plot.canv.scale_x, plot.canv.rotate_x, plot.canv.transpose_x });

			plot.FromXml(new StorageReader(XElement.Parse("<plot type='3d' scale_x='2' rotate_x='30' transpose_x='5'/>")), null);
			Assert.Equal(new[] { 2.0, 30, 5 }, new[] { plot.canv.scale_x, plot.canv.rotate_x, plot.canv.transpose_x });
		}

		[Fact]
		public void CopiesTheFunctionAndTheView()
		{
			TalviMex.Controls.PlotRegion plot = Host.Plot("x sin");
			plot.OnCommandSend("PLOT1|0");
			plot.OnMouseDown(new MouseEventOptions { X = 10, Y = 10 });
			plot.OnMouseMove(new MouseEventOptions { X = 40, Y = 30 });

			// Copied before the evaluation that the drag asks for; a paste then evaluates both.
			TalviMex.Controls.PlotRegion copy = Assert.IsType<TalviMex.Controls.PlotRegion>(plot.Clone());
			plot.OnEvaluation(new TalviMex.Manager.Store());
			copy.OnEvaluation(new TalviMex.Manager.Store());

			Assert.Equal("sin(x)", copy.ToString());
			// The copy keeps the shift of 30 made by the drag and paints the same as the plot.
			Assert.Equal(30, copy.canv.transpose_x);
			Assert.Equal(Host.Svg(plot), Host.Svg(copy));
		}

		[Fact]
		public void ShowsTheFunctionAsText()
		{
			// The text is infix with no spaces, and the function's argument is in parentheses.
			Assert.Equal("sin(a*x)-1", Host.Plot("a x * sin 1 -").ToString());
		}

		[Fact]
		public void RecentresTheViewOnResize()
		{
			TalviMex.Controls.PlotRegion plot = Host.Plot("x y *", PlotType.Plot3D);

			// Resizing gives the canvas the new size and moves the 3D start point to the new
			// centre, (150, 120).
			plot.Size = new Size(300, 240);
			Assert.Equal(new Size(300, 240), plot.canv.Size);
			Assert.Equal(new[] { 150, 120 }, new[] { plot.canv.StartPoint3D.rx, plot.canv.StartPoint3D.ry });
		}
	}
}
