// Stand-in for the host program's expression types (TalviMex.Math). The host program is not
// available; this holds only what the plot plug-in and the example host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TalviMex.Math
{
	/// <summary>
	/// The kinds of terms.
	/// </summary>
	public enum TermType
	{
		Operand,
		Variable,
		Operator,
		Functional
	}

	/// <summary>
	/// One term of an expression in reverse Polish order.
	/// </summary>
	public class Term
	{
		/// <summary>
		/// The empty placeholder.
		/// </summary>
		public static readonly Term Empty = new Term("", TermType.Operand, 0);

		/// <summary>
		/// Makes a term.
		/// </summary>
		public Term(string text, TermType type, int argsCount)
		{
			Text = text;
			Type = type;
			ArgsCount = argsCount;
		}
		/// <summary>
		/// The term as written: a number, a quoted text, a name or an operator.
		/// </summary>
		public string Text { get; }
		/// <summary>
		/// The kind of term.
		/// </summary>
		public TermType Type { get; }
		/// <summary>
		/// How many items the term takes.
		/// </summary>
		public int ArgsCount { get; }
	}

	/// <summary>
	/// The names of the structural operators.
	/// </summary>
	public static class Functions
	{
		/// <summary>
		/// A matrix: the elements row by row, then the row and column counts.
		/// </summary>
		public const string Mat = "mat";
		/// <summary>
		/// A system: the rows, then the row count and 1.
		/// </summary>
		public const string Sys = "sys";
		/// <summary>
		/// A line of expressions.
		/// </summary>
		public const string Line = "line";
	}

	/// <summary>
	/// An expression as a tree.
	/// </summary>
	public class Entry
	{
		/// <summary>
		/// One term: a number is an operand, anything else a variable.
		/// </summary>
		public Entry(string text)
		{
			double value;
			Term = new Term(text, double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? TermType.Operand : TermType.Variable, 0);
			Items = new Entry[0];
		}
		/// <summary>
		/// A copy of another entry.
		/// </summary>
		public Entry(Entry value) : this(value.Term, value.Items)
		{
		}
		private Entry(Term term, Entry[] items)
		{
			Term = term;
			Items = items;
		}
		/// <summary>
		/// The term at the root.
		/// </summary>
		public Term Term { get; }
		/// <summary>
		/// The root term's text.
		/// </summary>
		public string Text => Term.Text;
		/// <summary>
		/// The root term's kind.
		/// </summary>
		public TermType Type => Term.Type;
		/// <summary>
		/// The root's items, in order.
		/// </summary>
		public Entry[] Items { get; }
		/// <summary>
		/// The tree of terms in reverse Polish order.
		/// </summary>
		public static Entry Create(Term[] terms)
		{
			Stack<Entry> stack = new Stack<Entry>();
			foreach (Term term in terms)
			{
				if (stack.Count < term.ArgsCount)
				{
					throw new FormatException("Too few items for " + term.Text);
				}
				Entry[] items = new Entry[term.ArgsCount];
				for (int i = items.Length - 1; i >= 0; i--)
				{
					items[i] = stack.Pop();
				}
				stack.Push(new Entry(term, items));
			}
			if (stack.Count != 1)
			{
				throw new FormatException("Not one expression");
			}
			return stack.Pop();
		}
		/// <summary>
		/// The tree of terms in reverse Polish order, for the terms as typed.
		/// </summary>
		public static Entry CreateMeta(Term[] terms)
		{
			return Create(terms);
		}
	}

	/// <summary>
	/// Turns terms into text.
	/// </summary>
	public static class TermsConverter
	{
		private static int Precedence(Entry e)
		{
			if (e.Type != TermType.Operator || e.Items.Length != 2)
			{
				return 9;
			}
			switch (e.Text)
			{
				case "+": case "-": return 1;
				case "*": case "/": return 2;
				default: return 3;
			}
		}
		private static string Infix(Entry e)
		{
			Entry[] items = e.Items;
			if (e.Type == TermType.Operand || e.Type == TermType.Variable)
			{
				return e.Text;
			}
			if (e.Text == Functions.Mat || e.Text == Functions.Sys)
			{
				int columns = e.Text == Functions.Sys ? 1 : int.Parse(items[items.Length - 1].Text, CultureInfo.InvariantCulture);
				IEnumerable<string> cells = items.Take(items.Length - 2).Select(Infix);
				IEnumerable<string> rows = cells.Select((c, i) => (c, i)).GroupBy(p => p.i / columns, p => p.c).Select(r => string.Join(", ", r));
				return (e.Text == Functions.Mat ? "[" : "{") + string.Join("; ", rows) + (e.Text == Functions.Mat ? "]" : "}");
			}
			if (e.Type == TermType.Operator && items.Length == 1)
			{
				return e.Text + Wrap(items[0], Precedence(e) + 1);
			}
			if (e.Type == TermType.Operator && items.Length == 2)
			{
				int p = Precedence(e);
				return Wrap(items[0], p) + e.Text + Wrap(items[1], p + 1);
			}
			if (items.Length == 2 && (e.Text == "±" || e.Text == "∓"))
			{
				return Wrap(items[0], 2) + e.Text + Wrap(items[1], 2);
			}
			return e.Text + "(" + string.Join(", ", items.Select(Infix)) + ")";
		}
		private static string Wrap(Entry e, int precedence)
		{
			string text = Infix(e);
			return Precedence(e) < precedence ? "(" + text + ")" : text;
		}
		/// <summary>
		/// The expression as infix text.
		/// </summary>
		public static string ToString(Term[] terms)
		{
			return Infix(Entry.Create(terms));
		}
		/// <summary>
		/// A text without its surrounding quotes.
		/// </summary>
		public static string DecodeText(string text)
		{
			if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
			{
				return text.Substring(1, text.Length - 2);
			}
			return text;
		}
	}

	/// <summary>
	/// Number helpers.
	/// </summary>
	public static class MathMethods
	{
		/// <summary>
		/// The number as text that reads back exactly.
		/// </summary>
		public static string LongNumber(double value)
		{
			return value.ToString("R", CultureInfo.InvariantCulture);
		}
	}
}
