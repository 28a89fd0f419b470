// Stand-in for the host program's drawing types (TalviMex.Drawing). The host program is not
// available; this Graphics records each call as an SVG element instead of drawing on a screen.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Security;

namespace TalviMex.Drawing
{
	/// <summary>
	/// The operating systems the host runs on.
	/// </summary>
	public enum PlatformType
	{
		Windows,
		MonoMacOSX2,
		Unix
	}

	/// <summary>
	/// A pen of one colour.
	/// </summary>
	public class ColorPen
	{
		/// <summary>
		/// Makes a pen of the given colour.
		/// </summary>
		public ColorPen(Color color)
		{
			Color = color;
		}
		/// <summary>
		/// The pen's colour.
		/// </summary>
		public Color Color { get; }
	}

	/// <summary>
	/// A brush of one colour.
	/// </summary>
	public class ColorBrush
	{
		/// <summary>
		/// Makes a brush of the given colour.
		/// </summary>
		public ColorBrush(Color color)
		{
			Color = color;
		}
		/// <summary>
		/// The brush's colour.
		/// </summary>
		public Color Color { get; }
	}

	/// <summary>
	/// A font by name, size and style.
	/// </summary>
	public class FontInfo
	{
		/// <summary>
		/// Makes a font of the normal style.
		/// </summary>
		public FontInfo(string name, float size) : this(name, size, "normal")
		{
		}
		/// <summary>
		/// Makes a font of the given style.
		/// </summary>
		public FontInfo(string name, float size, string style)
		{
			Name = name;
			Size = size;
			Style = style;
		}
		/// <summary>
		/// The font family.
		/// </summary>
		public string Name { get; }
		/// <summary>
		/// The size in points.
		/// </summary>
		public float Size { get; }
		/// <summary>
		/// The style, as CSS names it.
		/// </summary>
		public string Style { get; }
	}

	/// <summary>
	/// A drawing surface that records what is drawn as SVG.
	/// </summary>
	public class Graphics
	{
		private readonly List<string> elements = new List<string>();

		/// <summary>
		/// The colour of the given name.
		/// </summary>
		public static Color GetColorByName(string name)
		{
			return Color.FromName(name);
		}
		/// <summary>
		/// Adds one SVG element.
		/// </summary>
		internal void Add(string element)
		{
			elements.Add(element);
		}
		/// <summary>
		/// The whole SVG document of the given size.
		/// </summary>
		public string ToSvg(int width, int height)
		{
			return "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"" + width + "\" height=\"" + height + "\">\n"
				+ string.Join("\n", elements) + "\n</svg>\n";
		}
	}

	/// <summary>
	/// The drawing calls on a <see cref="Graphics"/>.
	/// </summary>
	public static class GraphicsExtensions
	{
		private static string Css(Color color)
		{
			return "#" + color.R.ToString("x2") + color.G.ToString("x2") + color.B.ToString("x2");
		}
		private static string F(float value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}
		/// <summary>
		/// Draws a line.
		/// </summary>
		public static void DrawLine(this Graphics g, ColorPen pen, int x1, int y1, int x2, int y2)
		{
			g.Add($"<line x1=\"{x1}\" y1=\"{y1}\" x2=\"{x2}\" y2=\"{y2}\" stroke=\"{Css(pen.Color)}\"/>");
		}
		/// <summary>
		/// Draws the outline of the ellipse in the given rectangle.
		/// </summary>
		public static void DrawEllipse(this Graphics g, ColorPen pen, int x, int y, int width, int height)
		{
			g.Add($"<ellipse cx=\"{F(x + width / 2f)}\" cy=\"{F(y + height / 2f)}\" rx=\"{F(width / 2f)}\" ry=\"{F(height / 2f)}\" fill=\"none\" stroke=\"{Css(pen.Color)}\"/>");
		}
		/// <summary>
		/// Fills the ellipse in the given rectangle.
		/// </summary>
		public static void FillEllipse(this Graphics g, ColorBrush brush, int x, int y, int width, int height)
		{
			g.Add($"<ellipse cx=\"{F(x + width / 2f)}\" cy=\"{F(y + height / 2f)}\" rx=\"{F(width / 2f)}\" ry=\"{F(height / 2f)}\" fill=\"{Css(brush.Color)}\"/>");
		}
		/// <summary>
		/// Fills a rectangle.
		/// </summary>
		public static void FillRectangle(this Graphics g, ColorBrush brush, int x, int y, int width, int height)
		{
			g.Add($"<rect x=\"{x}\" y=\"{y}\" width=\"{width}\" height=\"{height}\" fill=\"{Css(brush.Color)}\"/>");
		}
		/// <summary>
		/// Writes a text whose top left corner is at the given point.
		/// </summary>
		public static void DrawString(this Graphics g, string text, FontInfo font, ColorBrush brush, int x, int y)
		{
			g.Add($"<text x=\"{x}\" y=\"{F(y + font.Size)}\" font-family=\"{SecurityElement.Escape(font.Name)}\" font-size=\"{F(font.Size)}\" font-style=\"{font.Style}\" fill=\"{Css(brush.Color)}\">{SecurityElement.Escape(text)}</text>");
		}
		/// <summary>
		/// The size of a text: an estimate from the font size.
		/// </summary>
		public static SizeF MeasureString(this Graphics g, string text, FontInfo font)
		{
			return new SizeF(text.Length * font.Size * 0.6f, font.Size * 1.2f);
		}
	}
}
