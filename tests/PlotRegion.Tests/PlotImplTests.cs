/*
 * Checks the plug-in's registration through the Host's single loaded instance. It covers the tag
 * name, the region type that CreateNew gives, and the one Plot menu group. Each of that group's 2D
 * and 3D buttons must create a 220×146 region of the matching plot type.
 */
using System.Drawing;
using System.Linq;
using TalviMex.Controls;
using Xunit;

namespace PlotRegion.Tests
{
	public class PlotImplTests
	{
		[Fact]
		public void RegistersTheRegionAndItsMenu()
		{
			Assert.Equal("plot", Host.Plugin.TagName);
			Assert.IsType<TalviMex.Controls.PlotRegion>(Host.Plugin.CreateNew(Host.Session));

			MenuButton group = Assert.Single(Host.Plugin.GetMenuItems(Host.Session));
			Assert.Equal("Plot", group.Text);
			Assert.Equal(new[] { "2D", "3D" }, group.Children.Select(item => item.Text));
			Assert.Equal("@", group.Children[0].ShortcutKeyDisplayString);
			// The icon must begin with the first four bytes of the PNG signature.
			Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, group.Children[0].Icon.Take(4));

			foreach ((MenuButton item, PlotType type) in group.Children.Zip(new[] { PlotType.Plot2D, PlotType.Plot3D }))
			{
				MenuButtonArgs args = new MenuButtonArgs(Host.Session);
				item.Action(args);
				TalviMex.Controls.PlotRegion region = Assert.IsType<TalviMex.Controls.PlotRegion>(args.CurrentRegion);
				Assert.Equal(new Size(220, 146), region.Size);
				Assert.Equal(type, region.PType);
			}
		}
	}
}
