// Stand-in for the host program's session, store, storage and error types (TalviMex.Manager). The
// host program is not available; this holds only what the plot plug-in and the example host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TalviMex.Drawing;
using TalviMex.Math;

namespace TalviMex.Manager
{
	/// <summary>
	/// The host's language: its caption table.
	/// </summary>
	public class Language
	{
		/// <summary>
		/// The captions by number (English).
		/// </summary>
		public Dictionary<int, string> StringsGUI { get; } = new Dictionary<int, string>
		{
			{ 151, "Plot" }, { 152, "2D" }, { 153, "3D" }
		};
	}

	/// <summary>
	/// The open worksheet's session.
	/// </summary>
	public class SessionProfile
	{
		/// <summary>
		/// The language in use.
		/// </summary>
		public Language CurrentLanguage { get; } = new Language();
	}

	/// <summary>
	/// What differs between the systems the host runs on.
	/// </summary>
	public class Specifics
	{
		/// <summary>
		/// Reads a picture embedded in an assembly; a missing one is an error.
		/// </summary>
		public byte[] BitmapFromResources(Assembly assembly, string name)
		{
			using (Stream stream = assembly.GetManifestResourceStream(name))
			{
				if (stream == null)
				{
					throw new FileNotFoundException("No resource " + name + " in " + assembly.GetName().Name);
				}
				MemoryStream result = new MemoryStream();
				stream.CopyTo(result);
				return result.ToArray();
			}
		}
	}

	/// <summary>
	/// The host's sessions.
	/// </summary>
	public class SessionsManager
	{
		/// <summary>
		/// The running host's manager.
		/// </summary>
		public static SessionsManager Current { get; } = new SessionsManager();
		/// <summary>
		/// What differs between the systems.
		/// </summary>
		public Specifics Specifics { get; } = new Specifics();
	}

	/// <summary>
	/// Settings of the whole host.
	/// </summary>
	public static class GlobalProfile
	{
		/// <summary>
		/// The assembly that holds the given type.
		/// </summary>
		public static Assembly GetAssembly<T>()
		{
			return typeof(T).Assembly;
		}
		/// <summary>
		/// The running system.
		/// </summary>
		public static PlatformType Platform
		{
			get
			{
				if (OperatingSystem.IsWindows())
				{
					return PlatformType.Windows;
				}
				return OperatingSystem.IsMacOS() ? PlatformType.MonoMacOSX2 : PlatformType.Unix;
			}
		}
	}

	/// <summary>
	/// How much the evaluator optimizes.
	/// </summary>
	public enum OptimizationType
	{
		None,
		Auto
	}

	/// <summary>
	/// How numeric results show fractions.
	/// </summary>
	public enum FractionsType
	{
		Decimal,
		Fractions
	}

	/// <summary>
	/// One definition: a name and its unevaluated right-hand side.
	/// </summary>
	public class Definition
	{
		/// <summary>
		/// The defined name.
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// The right-hand side.
		/// </summary>
		public Entry Result { get; set; }
	}

	/// <summary>
	/// The definitions in force while a worksheet is evaluated.
	/// </summary>
	public class Store
	{
		private readonly List<Definition> definitions = new List<Definition>();
		private readonly List<Term> terminators = new List<Term>();

		/// <summary>
		/// The number of definitions.
		/// </summary>
		public int Count => definitions.Count;
		/// <summary>
		/// The definition at the index.
		/// </summary>
		public Definition this[int index] => definitions[index];
		/// <summary>
		/// How much the evaluator optimizes.
		/// </summary>
		public OptimizationType Optimization { get; set; }
		/// <summary>
		/// How numeric results show fractions.
		/// </summary>
		public FractionsType FractionsTypeNumeric { get; set; }
		/// <summary>
		/// Appends a definition; returns its index.
		/// </summary>
		public int AddDefinition(string name, Entry result)
		{
			return AppendDefinition(name, new Term[0], result);
		}
		/// <summary>
		/// Appends a definition with arguments; returns its index.
		/// </summary>
		public int AppendDefinition(string name, Term[] args, Entry result)
		{
			definitions.Add(new Definition { Name = name, Result = result });
			return definitions.Count - 1;
		}
		/// <summary>
		/// Replaces the right-hand side of the definition at the index.
		/// </summary>
		public void UpdateAt(int index, Entry result)
		{
			definitions[index].Result = result;
		}
		/// <summary>
		/// Removes the definition at the index.
		/// </summary>
		public void RemoveAt(int index)
		{
			definitions.RemoveAt(index);
		}
		/// <summary>
		/// Removes count definitions from the index on.
		/// </summary>
		public void RemoveRange(int index, int count)
		{
			definitions.RemoveRange(index, count);
		}
		/// <summary>
		/// Finds the last definition of the entry's name.
		/// </summary>
		public bool Contains(Entry entry, out int index)
		{
			index = definitions.FindLastIndex(d => d.Name == entry.Text);
			return index >= 0;
		}
		/// <summary>
		/// Holds the name free in symbolic evaluation.
		/// </summary>
		public void AddTerminator(Term term)
		{
			terminators.Add(term);
		}
		/// <summary>
		/// Whether the name is held free.
		/// </summary>
		public bool IsTerminator(string name)
		{
			return terminators.Any(t => t.Text == name);
		}
	}

	/// <summary>
	/// The state of the calculation thread.
	/// </summary>
	public enum WorkingThreadState
	{
		Run,
		Abort
	}

	/// <summary>
	/// Lets the host interrupt a long calculation.
	/// </summary>
	public static class WorkingThread
	{
		/// <summary>
		/// Set by the host to interrupt the calculation.
		/// </summary>
		public static WorkingThreadState State { get; set; }
		/// <summary>
		/// The state; with throwIfAborted, an interrupted calculation throws.
		/// </summary>
		public static WorkingThreadState Verify(bool throwIfAborted)
		{
			if (throwIfAborted && State == WorkingThreadState.Abort)
			{
				throw new InterruptCalculationException();
			}
			return State;
		}
	}

	/// <summary>
	/// An error of the calculation, about one term.
	/// </summary>
	public class MathException : Exception
	{
		/// <summary>
		/// Makes the error.
		/// </summary>
		public MathException(string message, Term element) : base(message)
		{
			Element = element;
		}
		/// <summary>
		/// The term the error is about.
		/// </summary>
		public Term Element { get; }
	}

	/// <summary>
	/// A name that has no definition.
	/// </summary>
	public class NotDefinedException : MathException
	{
		/// <summary>
		/// Makes the error for the name.
		/// </summary>
		public NotDefinedException(Term element) : base("'" + element.Text + "' is not defined", element)
		{
		}
	}

	/// <summary>
	/// A placeholder left empty.
	/// </summary>
	public class EmptyPlaceholderException : MathException
	{
		/// <summary>
		/// Makes the error.
		/// </summary>
		public EmptyPlaceholderException() : base("Empty placeholder", Term.Empty)
		{
		}
	}

	/// <summary>
	/// The kinds of general errors.
	/// </summary>
	public enum Errors
	{
		IllegalArgument,
		Broken
	}

	/// <summary>
	/// A general error.
	/// </summary>
	public class GeneralException : MathException
	{
		/// <summary>
		/// Makes the error of the given kind.
		/// </summary>
		public GeneralException(Errors error) : base(error == Errors.Broken ? "Calculation interrupted" : "Illegal argument", Term.Empty)
		{
		}
	}

	/// <summary>
	/// An interrupted calculation.
	/// </summary>
	public class InterruptCalculationException : Exception
	{
	}

	/// <summary>
	/// Passed through while a file is read or written.
	/// </summary>
	public class FileParsingContext
	{
	}

	/// <summary>
	/// The attributes of one element of the worksheet file.
	/// </summary>
	public class Properties
	{
		private readonly XElement element;

		/// <summary>
		/// The attributes of the element.
		/// </summary>
		public Properties(XElement element)
		{
			this.element = element;
		}
		/// <summary>
		/// Writes a truth value.
		/// </summary>
		public void SetBoolean(string name, bool value)
		{
			SetString(name, value ? "true" : "false");
		}
		/// <summary>
		/// Writes a text.
		/// </summary>
		public void SetString(string name, string value)
		{
			element.SetAttributeValue(name, value);
		}
		/// <summary>
		/// Writes a number.
		/// </summary>
		public void SetDouble(string name, double value)
		{
			SetString(name, value.ToString("R", CultureInfo.InvariantCulture));
		}
		/// <summary>
		/// Writes a whole number.
		/// </summary>
		public void SetInt32(string name, int value)
		{
			SetString(name, value.ToString(CultureInfo.InvariantCulture));
		}
		/// <summary>
		/// Reads a text; null when absent.
		/// </summary>
		public string GetString(string name)
		{
			return element.Attribute(name)?.Value;
		}
		/// <summary>
		/// Reads a text, or the default when absent.
		/// </summary>
		public string GetString(string name, string defaultValue)
		{
			return GetString(name) ?? defaultValue;
		}
		/// <summary>
		/// Reads a number; 0 when absent.
		/// </summary>
		public double GetDouble(string name)
		{
			string value = GetString(name);
			return value == null ? 0 : double.Parse(value, CultureInfo.InvariantCulture);
		}
		/// <summary>
		/// Reads a whole number; 0 when absent.
		/// </summary>
		public int GetInt32(string name)
		{
			string value = GetString(name);
			return value == null ? 0 : int.Parse(value, CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// Writes a region into one element of the worksheet file.
	/// </summary>
	public class StorageWriter
	{
		/// <summary>
		/// Writes into the element.
		/// </summary>
		public StorageWriter(XElement element)
		{
			Element = element;
			Properties = new Properties(element);
		}
		/// <summary>
		/// The element written.
		/// </summary>
		public XElement Element { get; }
		/// <summary>
		/// Its attributes.
		/// </summary>
		public Properties Properties { get; }
		/// <summary>
		/// Writes the terms as a child of the given name, one "e" element a term.
		/// </summary>
		public void WriteTerms(string name, Term[] terms)
		{
			XElement child = new XElement(name);
			foreach (Term term in terms)
			{
				XElement e = new XElement("e", new XAttribute("type", term.Type.ToString().ToLowerInvariant()), term.Text);
				if (term.ArgsCount > 0)
				{
					e.SetAttributeValue("args", term.ArgsCount);
				}
				child.Add(e);
			}
			Element.Add(child);
		}
	}

	/// <summary>
	/// Reads a region from one element of the worksheet file.
	/// </summary>
	public class StorageReader
	{
		/// <summary>
		/// Reads from the element.
		/// </summary>
		public StorageReader(XElement element)
		{
			Element = element;
			Properties = new Properties(element);
		}
		/// <summary>
		/// The element read.
		/// </summary>
		public XElement Element { get; }
		/// <summary>
		/// Its attributes.
		/// </summary>
		public Properties Properties { get; }
		/// <summary>
		/// Reads the terms of the child of the given name; none when it is absent.
		/// </summary>
		public Term[] ReadTerms(string name)
		{
			XElement child = Element.Element(name);
			if (child == null)
			{
				return new Term[0];
			}
			return child.Elements("e").Select(e => new Term(e.Value,
				Enum.Parse<TermType>((string)e.Attribute("type"), true),
				(int?)e.Attribute("args") ?? 0)).ToArray();
		}
	}
}
