/*
 * Tests the plot region's animation: each test builds a 2D or 3D plot whose animate attribute
 * names a store variable holding a vector, evaluates it, and reads the frame shown from the
 * canvas. Two tests let the shared timer run and record the frame at every Invalidated event.
 * Another stops the timer and calls the private tick handler itself with a chosen animaStep. These
 * tests read and write the static animaTimer and animaStep, so they run in one collection.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using TalviMex.Controls;
using TalviMex.Manager;
using Xunit;

namespace PlotRegion.Tests
{
	/// <summary>
	/// Parallel runs are turned off for this collection because FramesAfterTicks stops the static
	/// timer and sets the static step, which another animated plot running at the same moment would
	/// also see.
	/// </summary>
	[CollectionDefinition("timer", DisableParallelization = true)]
	public class TimerCollection
	{
	}

	[Collection("timer")]
	public class AnimationTests
	{
		// A plot of sin(x)+t, animated over n = (0, 1, 2, 3) once evaluated.
		static TalviMex.Controls.PlotRegion Animated(int repeat, int frameRate = 20)
		{
			TalviMex.Controls.PlotRegion plot = (TalviMex.Controls.PlotRegion)Host.Plugin.CreateNew(Host.Session);
			plot.Size = new System.Drawing.Size(200, 100);
			// The animate attribute names n, the variable whose elements are shown in turn. The
			// repeat attribute sets how many passes are made, with -1 meaning no end.
			plot.FromXml(new StorageReader(new XElement("plot", new XAttribute("type", "2d"), new XAttribute("animate", "n"), new XAttribute("repeat", repeat), new XAttribute("frameRate", frameRate))), null);
			// The variable t takes the current element of n in each frame, so every frame shifts
			// the sine curve up by that element.
			plot.math.Terms = Host.Terms("x sin t +");
			return plot;
		}

		static void Evaluate(TalviMex.Controls.PlotRegion plot)
		{
			// The text is a 4×1 matrix: the elements 0 to 3, then the row count 4 and the column
			// count 1, six items in all.
			plot.OnEvaluation(Host.Store("n", "0 1 2 3 4 1 mat:6"));
		}

		// The t of the frame shown: the value at x = 0.
		static int Frame(TalviMex.Controls.PlotRegion plot)
		{
			// Column 100 is x = 0 on the 200-wide canvas, so sin(x)+t equals t there. The vertex's
			// height above the midline 50, divided by limits_x, reads t back: a vertex at ry = 50
			// − 2·limits_x gives 2.
			return (int)Math.Round((50 - plot.canv.v2d[0][100].ry) / plot.canv.limits_x);
		}

		static async Task<int[]> FramesShown(int repeat)
		{
			TalviMex.Controls.PlotRegion plot = Animated(repeat);
			ConcurrentQueue<int> frames = new ConcurrentQueue<int>();
			// Each repaint request records the frame then shown, in order.
			plot.Invalidated += (sender, e) => frames.Enqueue(Frame(plot));
			Evaluate(plot);
			// The wait has to outlast two passes of four frames. In the endless case, more than
			// eight frames must arrive within it.
			await Task.Delay(1500);
			plot.Dispose();
			return frames.ToArray();
		}

		[Fact]
		public async Task ShowsOneFramePerElementInTurnAndStopsAfterTheRepeats()
		{
			// Two passes show each element once per pass, and no frame follows the last one.
			Assert.Equal(new[] { 0, 1, 2, 3, 0, 1, 2, 3 }, await FramesShown(2));
		}

		[Fact]
		public async Task RepeatsForEverWithMinusOne()
		{
			int[] frames = await FramesShown(-1);

			Assert.True(frames.Length > 8, string.Join(",", frames));
			// The frames must cycle 0, 1, 2, 3 with none skipped, over more than two passes.
			Assert.Equal(Enumerable.Range(0, frames.Length).Select(i => i % 4), frames);
		}

		// The frame shown after each timer tick, as animaStep runs from 0 to 9.
		static int[] FramesAfterTicks(int frameRate)
		{
			TalviMex.Controls.PlotRegion plot = Animated(-1, frameRate);
			// With the shared timer off, only the ticks invoked below move the animation. It is
			// switched back on at the end for the other tests.
			TalviMex.Controls.PlotRegion.animaTimer.Enabled = false;
			Evaluate(plot);
			MethodInfo tick = typeof(TalviMex.Controls.PlotRegion).GetMethod("animaTimer_Tick", BindingFlags.NonPublic | BindingFlags.Instance);
			int[] frames = Enumerable.Range(0, 10).Select(step =>
			{
				// The step is set before each call, so every invoked tick sees the next count from
				// 0 to 9.
				TalviMex.Controls.PlotRegion.animaStep = step;
				tick.Invoke(plot, new object[] { null, null });
				return Frame(plot);
			}).ToArray();
			plot.Dispose();
			TalviMex.Controls.PlotRegion.animaTimer.Enabled = true;
			return frames;
		}

		[Fact]
		public void StepsEveryWholeNumberOfTicksNearestTheFrameRate()
		{
			// At rate 25, frame 1 first shows at step 4. At rate 30 it shows at step 3. So frames
			// advance every 4 ticks and every 3 ticks.
			Assert.Equal(new[] { 0, 0, 0, 0, 1, 1, 1, 1, 2, 2 }, FramesAfterTicks(25));
			Assert.Equal(new[] { 0, 0, 0, 1, 1, 1, 2, 2, 2, 3 }, FramesAfterTicks(30));
		}

		// A 3D plot of the function, turned by a view, evaluated with u = (1, 2).
		static TalviMex.Controls.PlotRegion Turned(string rpn, string animate)
		{
			TalviMex.Controls.PlotRegion plot = (TalviMex.Controls.PlotRegion)Host.Plugin.CreateNew(Host.Session);
			plot.Size = new System.Drawing.Size(200, 100);
			// The view turns by -100, 10 and -2 at scale 1. These are the same angles that
			// PlotRegionTests.Turned uses for the default 3D view.
			plot.FromXml(new StorageReader(XElement.Parse("<plot type='3d' animate='" + animate + "' scale_x='1' scale_y='1' scale_z='1' rotate_x='-100' rotate_y='10' rotate_z='-2'/>")), null);
			plot.math.Terms = Host.Terms(rpn);
			plot.Evaluable = false;
			// The vector u = (1, 2) is given as a 2×1 matrix.
			plot.OnEvaluation(Host.Store("u", "1 2 2 1 mat:4"));
			return plot;
		}

		[Fact]
		public void Shows3DFramesUnderTheViewOfTheStillPlot()
		{
			TalviMex.Controls.PlotRegion animated = Turned("x y + t * 10 /", "u");
			animated.ShowNextStep(true);
			animated.ShowNextStep(true);

			// The SVGs match only if the frame has both the same surface and the same view as a
			// still plot with t fixed at 2.
			Assert.Equal(Host.Svg(Turned("x y + 2 * 10 /", "")), Host.Svg(animated));
		}

		[Fact]
		public void PlotsWithoutAnimationWhenTheParameterIsNotAVector()
		{
			TalviMex.Controls.PlotRegion plot = Animated(0);
			// The value 5 is a number, not a vector, so no frame binds t and the error names t.
			plot.OnEvaluation(Host.Store("n", "5"));
			Assert.Equal("'t' is not defined", plot.ErrorText);

			// PLOT3|1 switches to the 3D type. The new function has no t, so a single surface
			// plots even though n is still not a vector.
			plot.OnCommandSend("PLOT3|1");
			plot.math.Terms = Host.Terms("x y *");
			plot.OnEvaluation(Host.Store("n", "5"));
			Assert.Single(plot.canv.v3d);
		}

		[Fact]
		public void StepsWrapAroundAtBothEnds()
		{
			TalviMex.Controls.PlotRegion plot = Animated(0);
			plot.Evaluable = false;
			Evaluate(plot);

			// Stepping back from the first element wraps to the last one, 3. Stepping forward from
			// there wraps to 0.
			plot.ShowNextStep(false);
			Assert.Equal(3, Frame(plot));
			plot.ShowNextStep(true);
			Assert.Equal(0, Frame(plot));
		}
	}
}
