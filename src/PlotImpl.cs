using TalviMex.Controls;
using TalviMex.Drawing;
using TalviMex.Manager;
using System;
using System.Drawing;
using System.Timers;
namespace TalviMex.Controls
{
	public class PlotImpl : IPluginCustomRegion, IPlugin, IDisposable
	{
		private DragAndDropFileType[] dragAndDropFileTypes;
		private string[] supportedClipboardFormats;
		string IPluginCustomRegion.TagName
		{
			get
			{
				return "plot";
			}
		}
		Type IPluginCustomRegion.RegionType
		{
			get
			{
				return typeof(PlotRegion);
			}
		}
		MenuButton[] IPluginCustomRegion.GetMenuItems(SessionProfile sessionProfile)
		{
			MenuButton menuButton = new MenuButton(sessionProfile.CurrentLanguage.StringsGUI[151]);
			MenuButton menuButton2 = new MenuButton(sessionProfile.CurrentLanguage.StringsGUI[152], new ButtonAction(this.Insert2D));
			MenuButton menuButton3 = new MenuButton(sessionProfile.CurrentLanguage.StringsGUI[153], new ButtonAction(this.Insert3D));
			menuButton2.Behavior = MenuButtonBehavior.Leaf;
			menuButton2.Icon = SessionsManager.Current.Specifics.BitmapFromResources(GlobalProfile.GetAssembly<PlotImpl>(), "PlotRegion.Resources.oscilloscope.png");
			menuButton2.ShortcutKeyDisplayString = "@";
			menuButton3.Behavior = MenuButtonBehavior.Leaf;
			// Fixed menu ordering index for the plot group.
			menuButton.Index = 1073741913;
			menuButton.AppendChild(menuButton2);
			menuButton.AppendChild(menuButton3);
			MenuButton[] result = new MenuButton[]
			{
				menuButton
			};
			return result;
		}
		string[] IPluginCustomRegion.SupportedClipboardFormats
		{
			get
			{
				return this.supportedClipboardFormats;
			}
		}
		RegionBase IPluginCustomRegion.CreateNew(SessionProfile sessionProfile)
		{
			return new PlotRegion(sessionProfile);
		}
		private void Insert2D(MenuButtonArgs args)
		{
			PlotRegion plotRegion = new PlotRegion(args.SessionProfile);
			int num = 350;
			// Platforms other than Windows get a smaller default width of 220 instead of 350.
			if (GlobalProfile.Platform != PlatformType.Windows)
			{
				num = 220;
			}
			// Height is two thirds of width: 350 gives 233, 220 gives 146 after truncation.
			plotRegion.Size = new Size(num, (int)((float)num / 1.5f));
			// Command argument 0 selects the 2D plot; Insert3D sends 1 instead.
			plotRegion.OnCommandSend("PLOT3|" + 0);
			args.CurrentRegion = plotRegion;
		}
		private void Insert3D(MenuButtonArgs args)
		{
			PlotRegion plotRegion = new PlotRegion(args.SessionProfile);
			int num = 350;
			if (GlobalProfile.Platform != PlatformType.Windows)
			{
				num = 220;
			}
			plotRegion.Size = new Size(num, (int)((float)num / 1.5f));
			plotRegion.OnCommandSend("PLOT3|" + 1);
			args.CurrentRegion = plotRegion;
		}
		void IPlugin.Initialize()
		{
			// Empty arrays, not null, so the clipboard format property returns an empty list.
			this.supportedClipboardFormats = new string[0];
			this.dragAndDropFileTypes = new DragAndDropFileType[0];
			// The handler is attached to a static timer, so each Initialize call adds one more
			// handler.
			PlotRegion.animaTimer.Elapsed += delegate(object sender, ElapsedEventArgs e)
			{
				// Cycles the step counter over one second of ticks: with a 100 ms interval, steps
				// run 0 to 9 and the tick after 9 resets it to 0. An interval above 1000 ms keeps
				// it at 0.
				if ((double)PlotRegion.animaStep < 1000.0 / PlotRegion.animaTimer.Interval - 1.0)
				{
					PlotRegion.animaStep++;
					return;
				}
				PlotRegion.animaStep = 0;
			};
		}
		void IDisposable.Dispose()
		{
		}
	}
}
