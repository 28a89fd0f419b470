// The example host: does the host program's part for the plot plug-in, and no more. It loads the
// plug-in, opens a worksheet, evaluates it, applies the user's actions, paints every plot region
// to SVG and saves the worksheet. See README.md.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using TalviMex.Controls;
using TalviMex.Manager;
using TalviMex.Math;

namespace TalviMex.Example
{
	/// <summary>
	/// Runs one worksheet: dotnet run --project example -- WORKSHEET OUTDIR [ACTION...]
	/// </summary>
	static class Program
	{
		static readonly SessionProfile session = new SessionProfile();
		static readonly FileParsingContext context = new FileParsingContext();
		static IPluginCustomRegion plugin;
		// A region of the sheet: a plot region, or the element of a math region.
		static readonly List<(RegionBase plot, XElement math)> sheet = new List<(RegionBase, XElement)>();
		static bool evaluationRequested;

		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: dotnet run --project example -- WORKSHEET OUTDIR [ACTION...]");
				return 2;
			}
			PlotImpl impl = new PlotImpl();
			((IPlugin)impl).Initialize();
			plugin = impl;
			try
			{
				foreach (XElement region in XDocument.Load(args[0]).Root.Elements("region"))
				{
					Open(region);
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("cannot open " + args[0] + ": " + e.Message);
				return 1;
			}
			Directory.CreateDirectory(args[1]);
			Evaluate();
			Paint(args[1], 0);
			for (int k = 1; k < args.Length - 1; k++)
			{
				if (!Apply(args[k + 1]))
				{
					Console.Error.WriteLine("unknown action: " + args[k + 1]);
					return 1;
				}
				while (evaluationRequested)
				{
					Evaluate();
				}
				Paint(args[1], k);
			}
			Save(Path.Combine(args[1], "worksheet.xml"));
			return 0;
		}

		// Reads one region of the worksheet: a math region, or a plug-in region made by the plug-in.
		static void Open(XElement region)
		{
			XElement element = region.Element(plugin.TagName);
			if (element == null)
			{
				sheet.Add((null, region.Element("math") ?? throw new IOException("a region is neither math nor " + plugin.TagName)));
				return;
			}
			RegionBase plot = plugin.CreateNew(session);
			plot.Size = new Size((int)region.Attribute("width"), (int)region.Attribute("height"));
			plot.FromXml(new StorageReader(element), context);
			Add(plot);
		}

		static void Add(RegionBase plot)
		{
			((RegionEvaluable)plot).EvaluationRequested += (sender, e) => evaluationRequested = true;
			sheet.Add((plot, null));
		}

		// Evaluates the sheet top to bottom with a new store: a definition a:=2 adds itself.
		static void Evaluate()
		{
			evaluationRequested = false;
			Store store = new Store();
			foreach ((RegionBase plot, XElement math) in sheet)
			{
				if (plot != null)
				{
					plot.OnEvaluation(store);
					continue;
				}
				Term[] terms = new StorageReader(math).ReadTerms("input");
				Entry entry = terms.Length > 0 ? Entry.Create(terms) : null;
				if (entry != null && entry.Type == TermType.Operator && entry.Text == ":")
				{
					store.AddDefinition(entry.Items[0].Text, entry.Items[1]);
				}
			}
		}

		// Applies one action to every plot region; false when the action is unknown.
		static bool Apply(string action)
		{
			string[] parts = action.Split(':', 2);
			List<RegionBase> plots = sheet.Where(r => r.plot != null).Select(r => r.plot).ToList();
			switch (parts[0])
			{
				case "drag":
				case "rdrag":
					int[] p = parts[1].Split(',').Select(int.Parse).ToArray();
					MouseButtons button = parts[0] == "drag" ? MouseButtons.Left : MouseButtons.Right;
					foreach (RegionBase plot in plots)
					{
						plot.OnMouseDown(new MouseEventOptions { X = p[0], Y = p[1], Button = button });
						plot.OnMouseMove(new MouseEventOptions { X = p[2], Y = p[3], Button = button });
						plot.OnMouseUp(new MouseEventOptions { X = p[2], Y = p[3], Button = button });
					}
					return true;
				case "copy":
					plots.ForEach(plot => Add(plot.Clone()));
					evaluationRequested = true;
					return true;
				case "size":
					int[] size = parts[1].Split(',').Select(int.Parse).ToArray();
					plots.ForEach(plot => plot.Size = new Size(size[0], size[1]));
					return true;
				case "wait":
					Thread.Sleep(int.Parse(parts[1]));
					return true;
				case "insert":
					MenuButton item = plugin.GetMenuItems(session).SelectMany(group => group.Children).FirstOrDefault(b => b.Text == parts[1]);
					if (item == null)
					{
						return false;
					}
					MenuButtonArgs menuArgs = new MenuButtonArgs(session);
					item.Action(menuArgs);
					Add(menuArgs.CurrentRegion);
					evaluationRequested = true;
					return true;
			}
			if (!action.StartsWith("PLOT"))
			{
				return false;
			}
			plots.ForEach(plot => plot.OnCommandSend(action));
			return true;
		}

		// Paints every plot region to OUTDIR/plot<N>-<K>.svg and prints its text and error.
		static void Paint(string outDir, int k)
		{
			int n = 0;
			foreach ((RegionBase plot, XElement math) in sheet.Where(r => r.plot != null))
			{
				n++;
				TalviMex.Drawing.Graphics graphics = new TalviMex.Drawing.Graphics();
				plot.OnPaint(new PaintEventOptions { Graphics = graphics, ClipRectangle = new Rectangle(Point.Empty, plot.Size) });
				string file = Path.Combine(outDir, "plot" + n + "-" + k + ".svg");
				File.WriteAllText(file, graphics.ToSvg(plot.Size.Width, plot.Size.Height));
				Console.WriteLine(file + ": " + plot + " | error: " + ((RegionEvaluable)plot).ErrorText);
			}
		}

		// Writes the worksheet back in the form it was read.
		static void Save(string file)
		{
			XElement worksheet = new XElement("worksheet");
			foreach ((RegionBase plot, XElement math) in sheet)
			{
				if (plot == null)
				{
					worksheet.Add(new XElement("region", math));
					continue;
				}
				XElement element = new XElement(plugin.TagName);
				plot.ToXml(new StorageWriter(element), context);
				worksheet.Add(new XElement("region", new XAttribute("width", plot.Size.Width), new XAttribute("height", plot.Size.Height), element));
			}
			worksheet.Save(file);
		}
	}
}
