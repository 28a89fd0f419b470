/*
 * Tests of a plot region's mouse dragging and its SVG painting, driven through the Host helper.
 * Drag sends a press, move and release to a region. The tests then check the rotation, pan and
 * zoom fields on the region's canv renderer, or match strings in the SVG output. Mode strings sent
 * through OnCommandSend change what later drags do, and each assertion builds on the state left by
 * the drags before it.
 */
using System.Text.RegularExpressions;
using TalviMex.Controls;
using Xunit;

namespace PlotRegion.Tests
{
	public class RendererTests
	{
		/// <summary>
		/// The pointer moves from (10,30) to (40,10), so each drag is +30 in x and -20 in y.
		/// </summary>
		static void Drag(RegionBase region, MouseButtons button)
		{
			region.OnMouseDown(new MouseEventOptions { X = 10, Y = 30, Button = button });
			region.OnMouseMove(new MouseEventOptions { X = 40, Y = 10, Button = button });
			region.OnMouseUp(new MouseEventOptions { X = 40, Y = 10, Button = button });
		}

		[Fact]
		public void DragRotatesA3DPlotPansInScrollModeAndZoomsInScaleModeOrWithTheRightButton()
		{
			TalviMex.Controls.PlotRegion plot = Host.Plot("x y *", PlotType.Plot3D);
			Drag(plot, MouseButtons.Left);
			Assert.Equal(new[] { -80, -20 }, new[] { plot.canv.rotate_x, plot.canv.rotate_y });

			// After this command, a left drag pans: the -20 in y shows up as a transpose of +20.
			plot.OnCommandSend("PLOT2|1");
			Drag(plot, MouseButtons.Left);
			Assert.Equal(new[] { 30, 20 }, new[] { plot.canv.transpose_x, plot.canv.transpose_y });
			// A cloned renderer drags on its own: the original's axis stays put, while the copy's
			// axis keeps the same offset from its start point.
			Renderer copy = (Renderer)plot.canv.Clone();
			double axis = plot.canv.axisX3D.X;
			Drag(copy, MouseButtons.Left);
			Assert.Equal(axis, plot.canv.axisX3D.X);
			Assert.Equal(plot.canv.axisX3D.X - plot.canv.StartPoint3D.X, copy.axisX3D.X - copy.StartPoint3D.X, 6);
			// A right drag zooms by 1.1 and leaves the pan at 30.
			Drag(plot, MouseButtons.Right);
			Assert.Equal(1.1, plot.canv.scale_x, 6);
			Assert.Equal(30, plot.canv.transpose_x);

			// In this mode a left drag zooms again, 1.1 × 1.1 = 1.21, and the rotation stays as it
			// was.
			plot.OnCommandSend("PLOT2|2");
			Drag(plot, MouseButtons.Left);
			Assert.Equal(1.21, plot.canv.scale_x, 6);
			Assert.Equal(new[] { -80, -20 }, new[] { plot.canv.rotate_x, plot.canv.rotate_y });
		}

		[Fact]
		public void DragPansA2DPlot()
		{
			TalviMex.Controls.PlotRegion plot = Host.Plot("x sin");
			int before = plot.canv.v2d[0][0].rx;
			bool requested = false;
			plot.EvaluationRequested += (sender, e) => requested = true;

			Drag(plot, MouseButtons.Left);
			Assert.Equal(new[] { 30, 20 }, new[] { plot.canv.transpose_x, plot.canv.transpose_y });
			Assert.Equal(before + 30, plot.canv.v2d[0][0].rx);
			// 100 plus the 30-pixel pan; 100 is where the y axis is drawn in the painting test.
			Assert.Equal(130, plot.canv.StartPoint2D.rx);
			Assert.True(requested);

			// Evaluating again rebuilds the 201 points across the full 0 to 200 width.
			plot.OnEvaluation(new TalviMex.Manager.Store());
			Assert.Equal(new[] { 0, 200 }, new[] { plot.canv.v2d[0][0].rx, plot.canv.v2d[0][200].rx });
		}

		[Fact]
		public void Paints2DGridScalesAxesAndCurve()
		{
			string svg = Host.Svg(Host.Plot("x sin"));

			Assert.Matches("<line x1=\"100\" y1=\"0\" x2=\"100\" y2=\"100\" stroke=\"#d3d3d3\"/>\\s*<text x=\"100\" [^>]*fill=\"#808080\">0</text>", svg);
			Assert.Contains("fill=\"#808080\">-4</text>", svg);
			Assert.Contains("<line x1=\"0\" y1=\"50\" x2=\"200\" y2=\"50\" stroke=\"#000000\"/>", svg);
			Assert.Contains("<line x1=\"100\" y1=\"0\" x2=\"100\" y2=\"100\" stroke=\"#000000\"/>", svg);
			Assert.Contains("fill=\"#000000\">x</text>", svg);
			Assert.Contains("fill=\"#000000\">y</text>", svg);
			// One blue stroke for each of the 200 segments between the 201 curve points.
			Assert.Equal(200, Regex.Matches(svg, "stroke=\"#0000ff\"").Count);

			TalviMex.Controls.PlotRegion fitted = Host.Plot("x sin");
			fitted.canv.Color_Canvas = System.Drawing.Color.Yellow;
			// With limits of ±1 over 100 pixels, y=25 is the 0.5 grid line.
			fitted.canv.TopLimit = 1;
			fitted.canv.BottomLimit = -1;
			svg = Host.Svg(fitted);
			Assert.Contains("<rect x=\"0\" y=\"0\" width=\"200\" height=\"100\" fill=\"#ffff00\"/>", svg);
			Assert.Contains("<line x1=\"0\" y1=\"25\" x2=\"200\" y2=\"25\" stroke=\"#d3d3d3\"/>", svg);
			Assert.Contains("fill=\"#808080\">0.5</text>", svg);
		}

		[Fact]
		public void Paints3DAxesTicksAndSurface()
		{
			TalviMex.Controls.PlotRegion plot = Host.Plot("x y *", PlotType.Plot3D);
			string svg = Host.Svg(plot);

			foreach (string label in new[] { "x", "y", "z", "0" })
			{
				Assert.Contains("fill=\"#000000\">" + label + "</text>", svg);
			}
			Assert.Equal(3 * 3, Regex.Matches(svg, "rx=\"1\" ry=\"1\" fill=\"#000000\"").Count);
			Assert.Contains("fill=\"#808080\">6</text>", svg);
			// A 15 by 15 grid has 14 segments in each of 15 rows, in both directions.
			Assert.Equal(2 * 15 * 14, Regex.Matches(svg, "stroke=\"#0000ff\"").Count);

			plot.OnCommandSend("PLOT1|0");
			Assert.Equal(15 * 15, Regex.Matches(Host.Svg(plot), "fill=\"#0000ff\"").Count);
		}
	}
}
