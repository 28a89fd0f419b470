// Stand-in for the host program's evaluator (TalviMex.Math.Numeric). The host program is not
// available; this small evaluator does numbers, texts, + - * / ^, sin cos tan exp ln sqrt abs,
// ± and ∓, matrices, systems and variables through the store.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalviMex.Manager;

namespace TalviMex.Math.Numeric
{
	/// <summary>
	/// A value the evaluator gives.
	/// </summary>
	public abstract class BaseEntry
	{
		/// <summary>
		/// The value as a number.
		/// </summary>
		public abstract double ToDouble();
		/// <summary>
		/// The value as terms in reverse Polish order.
		/// </summary>
		public abstract Term[] ToTerms();
	}

	/// <summary>
	/// A number, or a text.
	/// </summary>
	public class TDouble : BaseEntry
	{
		private readonly double value;

		/// <summary>
		/// A number.
		/// </summary>
		public TDouble(double value)
		{
			this.value = value;
		}
		/// <summary>
		/// A text, with its quotes.
		/// </summary>
		public TDouble(string text)
		{
			value = double.NaN;
			Text = text;
			isText = true;
		}
		/// <summary>
		/// Whether this is a text.
		/// </summary>
		public readonly bool isText;
		/// <summary>
		/// The text with its quotes.
		/// </summary>
		public string Text { get; }
		/// <summary>
		/// The number; a text is not one.
		/// </summary>
		public override double ToDouble()
		{
			return value;
		}
		/// <summary>
		/// One operand.
		/// </summary>
		public override Term[] ToTerms()
		{
			return new[] { new Term(isText ? Text : MathMethods.LongNumber(value), TermType.Operand, 0) };
		}
	}

	/// <summary>
	/// A matrix of values.
	/// </summary>
	public class TMatrix : BaseEntry
	{
		private readonly TNumber[,] cells;

		/// <summary>
		/// Holds the given cells.
		/// </summary>
		public TMatrix(TNumber[,] cells)
		{
			this.cells = cells;
		}
		/// <summary>
		/// The cell in the row and column.
		/// </summary>
		public TNumber this[int row, int column] => cells[row, column];
		/// <summary>
		/// The number of rows (0) or columns (1).
		/// </summary>
		public int GetLength(int dimension)
		{
			return cells.GetLength(dimension);
		}
		/// <summary>
		/// A matrix is not a number.
		/// </summary>
		public override double ToDouble()
		{
			throw new InvalidCastException("A matrix is not a number");
		}
		/// <summary>
		/// The cells row by row, the counts, and the matrix operator.
		/// </summary>
		public override Term[] ToTerms()
		{
			List<Term> terms = new List<Term>();
			foreach (TNumber cell in cells)
			{
				terms.AddRange(cell.obj.ToTerms());
			}
			terms.Add(new Term(MathMethods.LongNumber(GetLength(0)), TermType.Operand, 0));
			terms.Add(new Term(MathMethods.LongNumber(GetLength(1)), TermType.Operand, 0));
			terms.Add(new Term(Functions.Mat, TermType.Operator, cells.Length + 2));
			return terms.ToArray();
		}
	}

	/// <summary>
	/// A system: several values at once.
	/// </summary>
	public class TSystem : BaseEntry
	{
		/// <summary>
		/// The rows.
		/// </summary>
		public TNumber[] matrix;

		/// <summary>
		/// Holds the given rows.
		/// </summary>
		public TSystem(TNumber[] rows)
		{
			matrix = rows;
		}
		/// <summary>
		/// A system is not a number.
		/// </summary>
		public override double ToDouble()
		{
			throw new InvalidCastException("A system is not a number");
		}
		/// <summary>
		/// The rows, the counts, and the system operator.
		/// </summary>
		public override Term[] ToTerms()
		{
			List<Term> terms = matrix.SelectMany(row => row.obj.ToTerms()).ToList();
			terms.Add(new Term(MathMethods.LongNumber(matrix.Length), TermType.Operand, 0));
			terms.Add(new Term("1", TermType.Operand, 0));
			terms.Add(new Term(Functions.Sys, TermType.Operator, matrix.Length + 2));
			return terms.ToArray();
		}
	}

	/// <summary>
	/// A result of the evaluator.
	/// </summary>
	public class TNumber
	{
		/// <summary>
		/// Holds the value.
		/// </summary>
		public TNumber(BaseEntry value)
		{
			obj = value;
		}
		/// <summary>
		/// The value.
		/// </summary>
		public BaseEntry obj;
		/// <summary>
		/// The value as a matrix; anything else is an error.
		/// </summary>
		public static explicit operator TMatrix(TNumber value)
		{
			return (TMatrix)value.obj;
		}
		/// <summary>
		/// The value as an expression.
		/// </summary>
		public Entry ToEntry()
		{
			return Entry.Create(obj.ToTerms());
		}
	}

	/// <summary>
	/// Evaluates expressions.
	/// </summary>
	public static class Expression
	{
		/// <summary>
		/// The value of the expression with the store's definitions.
		/// </summary>
		public static TNumber Calculate(Entry entry, Store store)
		{
			return Evaluate(entry, store, false);
		}

		internal static TNumber Evaluate(Entry e, Store store, bool symbolic)
		{
			Entry[] items = e.Items;
			switch (e.Type)
			{
				case TermType.Operand:
					if (e.Text.Length == 0)
					{
						throw new EmptyPlaceholderException();
					}
					if (e.Text[0] == '"')
					{
						return new TNumber(new TDouble(e.Text));
					}
					return Number(double.Parse(e.Text, NumberStyles.Float, CultureInfo.InvariantCulture));
				case TermType.Variable:
					int index;
					if ((symbolic && store.IsTerminator(e.Text)) || !store.Contains(e, out index)
						|| store[index].Result == null
						|| (store[index].Result.Type == TermType.Variable && store[index].Result.Text == e.Text))
					{
						throw new NotDefinedException(e.Term);
					}
					return Evaluate(store[index].Result, store, symbolic);
			}
			TNumber[] args = items.Select(item => Evaluate(item, store, symbolic)).ToArray();
			if (e.Text == Functions.Mat)
			{
				int rows = (int)args[args.Length - 2].obj.ToDouble(), columns = (int)args[args.Length - 1].obj.ToDouble();
				TNumber[,] cells = new TNumber[rows, columns];
				for (int i = 0; i < rows * columns; i++)
				{
					cells[i / columns, i % columns] = args[i];
				}
				return new TNumber(new TMatrix(cells));
			}
			if (e.Text == Functions.Sys)
			{
				return new TNumber(new TSystem(args.Take(args.Length - 2).ToArray()));
			}
			double[] x = args.Select(a => a.obj.ToDouble()).ToArray();
			switch (e.Text + "/" + x.Length)
			{
				case "+/2": return Number(x[0] + x[1]);
				case "-/2": return Number(x[0] - x[1]);
				case "-/1": return Number(-x[0]);
				case "*/2": return Number(x[0] * x[1]);
				case "//2": return Number(x[0] / x[1]);
				case "^/2": return Number(System.Math.Pow(x[0], x[1]));
				case "sin/1": return Number(System.Math.Sin(x[0]));
				case "cos/1": return Number(System.Math.Cos(x[0]));
				case "tan/1": return Number(System.Math.Tan(x[0]));
				case "exp/1": return Number(System.Math.Exp(x[0]));
				case "ln/1": return Number(System.Math.Log(x[0]));
				case "sqrt/1": return Number(System.Math.Sqrt(x[0]));
				case "abs/1": return Number(System.Math.Abs(x[0]));
				case "±/2": return new TNumber(new TSystem(new[] { Number(x[0] + x[1]), Number(x[0] - x[1]) }));
				case "∓/2": return new TNumber(new TSystem(new[] { Number(x[0] - x[1]), Number(x[0] + x[1]) }));
			}
			throw new NotDefinedException(e.Term);
		}

		private static TNumber Number(double value)
		{
			return new TNumber(new TDouble(value));
		}
	}

	/// <summary>
	/// The evaluator's entry points.
	/// </summary>
	public static class Computation
	{
		/// <summary>
		/// The expression prepared for evaluation: here, unchanged.
		/// </summary>
		public static Entry Preprocessing(Entry entry, Store store)
		{
			return entry;
		}
		/// <summary>
		/// The numeric value of the expression.
		/// </summary>
		public static TNumber NumericCalculation(Entry entry, Store store)
		{
			return Expression.Evaluate(entry, store, false);
		}
		/// <summary>
		/// The value of the expression with the store's terminators held free.
		/// </summary>
		public static TNumber SymbolicCalculation(Entry entry, Store store)
		{
			return Expression.Evaluate(entry, store, true);
		}
	}
}
