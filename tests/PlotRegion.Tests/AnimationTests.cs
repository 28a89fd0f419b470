using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using TalviMex.Controls;
using TalviMex.Manager;
using Xunit;

namespace PlotRegion.Tests
{
	[CollectionDefinition("timer", DisableParallelization = true)]
	public class TimerCollection
	{
	}

	[Collection("timer")]
	public class AnimationTests
	{
		// A plot of sin(x)+t, animated over n = (0, 1, 2, 3) once evaluated.
		static TalviMex.Controls.PlotRegion Animated(int repeat)
		{
			TalviMex.Controls.PlotRegion plot = (TalviMex.Controls.PlotRegion)Host.Plugin.CreateNew(Host.Session);
			plot.Size = new System.Drawing.Size(200, 100);
			plot.FromXml(new StorageReader(new XElement("plot", new XAttribute("type", "2d"), new XAttribute("animate", "n"), new XAttribute("repeat", repeat))), null);
			plot.math.Terms = Host.Terms("x sin t +");
			return plot;
		}

		static void Evaluate(TalviMex.Controls.PlotRegion plot)
		{
			plot.OnEvaluation(Host.Store("n", "0 1 2 3 4 1 mat:6"));
		}

		// The t of the frame shown: the value at x = 0.
		static int Frame(TalviMex.Controls.PlotRegion plot)
		{
			return (int)Math.Round((50 - plot.canv.v2d[0][100].ry) / plot.canv.limits_x);
		}

		static async Task<int[]> FramesShown(int repeat)
		{
			TalviMex.Controls.PlotRegion plot = Animated(repeat);
			ConcurrentQueue<int> frames = new ConcurrentQueue<int>();
			plot.Invalidated += (sender, e) => frames.Enqueue(Frame(plot));
			Evaluate(plot);
			await Task.Delay(1500);
			plot.Dispose();
			return frames.ToArray();
		}

		[Fact]
		public async Task ShowsOneFramePerElementInTurnAndStopsAfterTheRepeats()
		{
			Assert.Equal(new[] { 0, 1, 2, 3, 0, 1, 2, 3 }, await FramesShown(2));
		}

		[Fact]
		public async Task RepeatsForEverWithMinusOne()
		{
			int[] frames = await FramesShown(-1);

			Assert.True(frames.Length > 8, string.Join(",", frames));
			Assert.Equal(Enumerable.Range(0, frames.Length).Select(i => i % 4), frames);
		}

		[Fact]
		public void StepsWrapAroundAtBothEnds()
		{
			TalviMex.Controls.PlotRegion plot = Animated(0);
			plot.Evaluable = false;
			Evaluate(plot);

			plot.ShowNextStep(false);
			Assert.Equal(3, Frame(plot));
			plot.ShowNextStep(true);
			Assert.Equal(0, Frame(plot));
		}
	}
}
