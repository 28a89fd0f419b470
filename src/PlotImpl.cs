/*
 * Registers the "plot" custom region type and builds its menu, in which the 2D and 3D items each
 * create a PlotRegion, size it, and send it a "PLOT3|<type>" command. Initialize sets up empty
 * clipboard and drag-and-drop format lists. It also hooks the animation timer shared by all
 * PlotRegion instances so that one step counter keeps cycling. SupportedClipboardFormats returns
 * null until Initialize has run.
 */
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
			MenuButton plotMenu = new MenuButton(sessionProfile.CurrentLanguage.StringsGUI[151]);
			MenuButton plot2DButton = new MenuButton(sessionProfile.CurrentLanguage.StringsGUI[152], new ButtonAction(this.Insert2D));
			MenuButton plot3DButton = new MenuButton(sessionProfile.CurrentLanguage.StringsGUI[153], new ButtonAction(this.Insert3D));
			plot2DButton.Behavior = MenuButtonBehavior.Leaf;
			plot2DButton.Icon = SessionsManager.Current.Specifics.BitmapFromResources(GlobalProfile.GetAssembly<PlotImpl>(), "PlotRegion.Resources.oscilloscope.png");
			plot2DButton.ShortcutKeyDisplayString = "@";
			plot3DButton.Behavior = MenuButtonBehavior.Leaf;
			plotMenu.Index = 1073741913;
			plotMenu.AppendChild(plot2DButton);
			plotMenu.AppendChild(plot3DButton);
			return new MenuButton[]
			{
				plotMenu
			};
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
			int width = 350;
			if (GlobalProfile.Platform != PlatformType.Windows)
			{
				width = 220;
			}
			// Height is two thirds of the width, truncated: 350 gives 233 on Windows and 220 gives
			// 146 elsewhere.
			plotRegion.Size = new Size(width, (int)(width / 1.5f));
			// PlotType.Plot2D is 0, so the command sent is "PLOT3|0".
			plotRegion.OnCommandSend("PLOT3|" + (int)PlotType.Plot2D);
			args.CurrentRegion = plotRegion;
		}
		private void Insert3D(MenuButtonArgs args)
		{
			PlotRegion plotRegion = new PlotRegion(args.SessionProfile);
			int width = 350;
			if (GlobalProfile.Platform != PlatformType.Windows)
			{
				width = 220;
			}
			plotRegion.Size = new Size(width, (int)(width / 1.5f));
			// PlotType.Plot3D is 1, so this sends "PLOT3|1".
			plotRegion.OnCommandSend("PLOT3|" + (int)PlotType.Plot3D);
			args.CurrentRegion = plotRegion;
		}
		void IPlugin.Initialize()
		{
			// Empty arrays rather than null, so callers can enumerate the formats safely once
			// Initialize has run.
			this.supportedClipboardFormats = new string[0];
			this.dragAndDropFileTypes = new DragAndDropFileType[0];
			// The handler is added on every Initialize call and changes static state that every
			// PlotRegion shares.
			PlotRegion.animaTimer.Elapsed += delegate(object sender, ElapsedEventArgs e)
			{
				// The step wraps once per second of timer ticks: with an Interval of 50 ms the
				// limit is 19, so animaStep runs 0 to 19 and then resets to 0.
				if (PlotRegion.animaStep < 1000.0 / PlotRegion.animaTimer.Interval - 1.0)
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
