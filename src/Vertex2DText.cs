/*
 * A 2D vertex that carries a text label, plus a font height and a colour, which start as
 * float.MinValue and Color.Empty.
 */
using System;
using System.Drawing;

namespace TalviMex.Controls
{
	class Vertex2DText : Vertex2D
	{
		public string Text;

		public float FontHeight;

		public Color TextColor;

		public Vertex2DText(double x, double y, string text) : base(x, y)
		{
			this.FontHeight = float.MinValue;
			this.TextColor = Color.Empty;
			// Strips one pair of enclosing quotes, so "\"ab\"" becomes "ab", while a lone "\"" is
			// kept.
			if (text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\""))
			{
				text = text.Substring(1, text.Length - 2);
			}
			this.Text = text;
		}
	}
}
