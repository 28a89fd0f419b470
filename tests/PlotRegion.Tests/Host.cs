using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using TalviMex.Controls;
using TalviMex.Manager;
using TalviMex.Math;

namespace PlotRegion.Tests
{
	/// <summary>
	/// Joins the plug-in as the host does: one loaded plug-in, regions from CreateNew.
	/// </summary>
	static class Host
	{
		public static readonly SessionProfile Session = new SessionProfile();
		public static readonly IPluginCustomRegion Plugin = Load();

		static IPluginCustomRegion Load()
		{
			PlotImpl impl = new PlotImpl();
			((IPlugin)impl).Initialize();
			return impl;
		}

		/// <summary>
		/// Terms from a reverse Polish text: numbers, "texts", _ (empty placeholder), neg,
		/// + - * / ^ :, functions, ± ∓, mat:N and sys:N (N items); any other word is a variable.
		/// </summary>
		public static Term[] Terms(string rpn)
		{
			return rpn.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(word =>
			{
				string[] parts = word.Split(':');
				if (word == "_") return Term.Empty;
				if (word == "neg") return new Term("-", TermType.Operator, 1);
				if ("+-*/^:".Contains(word)) return new Term(word, TermType.Operator, 2);
				if (word == "±" || word == "∓") return new Term(word, TermType.Functional, 2);
				if (new[] { "sin", "cos", "tan", "exp", "ln", "sqrt", "abs" }.Contains(word)) return new Term(word, TermType.Functional, 1);
				if (parts.Length == 2) return new Term(parts[0], TermType.Operator, int.Parse(parts[1]));
				if (word.StartsWith("\"") || double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return new Term(word, TermType.Operand, 0);
				return new Term(word, TermType.Variable, 0);
			}).ToArray();
		}

		/// <summary>
		/// A store with the given definitions, each "name" then its right-hand side in reverse
		/// Polish order.
		/// </summary>
		public static Store Store(params string[] definitions)
		{
			Store store = new Store();
			for (int i = 0; i < definitions.Length; i += 2)
			{
				store.AddDefinition(definitions[i], Entry.Create(Terms(definitions[i + 1])));
			}
			return store;
		}

		/// <summary>
		/// A new plot region of the given type and size, holding the function, evaluated.
		/// </summary>
		public static TalviMex.Controls.PlotRegion Plot(string rpn, PlotType type = PlotType.Plot2D, Store store = null, int width = 200, int height = 100)
		{
			TalviMex.Controls.PlotRegion plot = (TalviMex.Controls.PlotRegion)Plugin.CreateNew(Session);
			plot.Size = new Size(width, height);
			plot.OnCommandSend("PLOT3|" + (int)type);
			plot.math.Terms = Terms(rpn);
			plot.OnEvaluation(store ?? new Store());
			return plot;
		}

		/// <summary>
		/// The region painted as SVG.
		/// </summary>
		public static string Svg(RegionBase region)
		{
			TalviMex.Drawing.Graphics graphics = new TalviMex.Drawing.Graphics();
			region.OnPaint(new PaintEventOptions { Graphics = graphics, ClipRectangle = new Rectangle(Point.Empty, region.Size) });
			return graphics.ToSvg(region.Size.Width, region.Size.Height);
		}
	}
}
