// Stand-in for the host program's region and menu types (TalviMex.Controls). The host program is
// not available; this holds only what the plot plug-in and the example host call.
using System;
using System.Collections.Generic;
using System.Drawing;
using TalviMex.Drawing;
using TalviMex.Manager;
using TalviMex.Math;

namespace TalviMex.Controls
{
	/// <summary>
	/// A plug-in the host loads.
	/// </summary>
	public interface IPlugin
	{
		/// <summary>
		/// Called once after the plug-in is loaded.
		/// </summary>
		void Initialize();
	}

	/// <summary>
	/// A plug-in that adds a kind of region to the worksheet.
	/// </summary>
	public interface IPluginCustomRegion
	{
		/// <summary>
		/// The name of the region's element in the worksheet file.
		/// </summary>
		string TagName { get; }
		/// <summary>
		/// The type of the region.
		/// </summary>
		Type RegionType { get; }
		/// <summary>
		/// The menu items that insert the region.
		/// </summary>
		MenuButton[] GetMenuItems(SessionProfile sessionProfile);
		/// <summary>
		/// The clipboard formats the region reads.
		/// </summary>
		string[] SupportedClipboardFormats { get; }
		/// <summary>
		/// Makes an empty region, to be read from a file.
		/// </summary>
		RegionBase CreateNew(SessionProfile sessionProfile);
	}

	/// <summary>
	/// A kind of file that can be dropped on the worksheet.
	/// </summary>
	public class DragAndDropFileType
	{
	}

	/// <summary>
	/// How a menu item behaves.
	/// </summary>
	public enum MenuButtonBehavior
	{
		Group,
		Leaf
	}

	/// <summary>
	/// The action of a menu item.
	/// </summary>
	public delegate void ButtonAction(MenuButtonArgs args);

	/// <summary>
	/// What a menu action is given, and the region it made.
	/// </summary>
	public class MenuButtonArgs
	{
		/// <summary>
		/// Makes the arguments for the given session.
		/// </summary>
		public MenuButtonArgs(SessionProfile sessionProfile)
		{
			SessionProfile = sessionProfile;
		}
		/// <summary>
		/// The open worksheet's session.
		/// </summary>
		public SessionProfile SessionProfile { get; }
		/// <summary>
		/// The region the action made, which the host inserts.
		/// </summary>
		public RegionBase CurrentRegion { get; set; }
	}

	/// <summary>
	/// A menu item, or a group of them.
	/// </summary>
	public class MenuButton
	{
		private readonly List<MenuButton> children = new List<MenuButton>();

		/// <summary>
		/// Makes a group item.
		/// </summary>
		public MenuButton(string text) : this(text, null)
		{
		}
		/// <summary>
		/// Makes an item that runs the given action.
		/// </summary>
		public MenuButton(string text, ButtonAction action)
		{
			Text = text;
			Action = action;
		}
		/// <summary>
		/// The caption.
		/// </summary>
		public string Text { get; }
		/// <summary>
		/// What the item does when chosen.
		/// </summary>
		public ButtonAction Action { get; }
		/// <summary>
		/// How the item behaves.
		/// </summary>
		public MenuButtonBehavior Behavior { get; set; }
		/// <summary>
		/// The item's picture.
		/// </summary>
		public byte[] Icon { get; set; }
		/// <summary>
		/// The shortcut shown beside the caption.
		/// </summary>
		public string ShortcutKeyDisplayString { get; set; }
		/// <summary>
		/// The place of the item among the others.
		/// </summary>
		public int Index { get; set; }
		/// <summary>
		/// The items of this group.
		/// </summary>
		public IReadOnlyList<MenuButton> Children => children;
		/// <summary>
		/// Adds an item to this group.
		/// </summary>
		public void AppendChild(MenuButton child)
		{
			children.Add(child);
		}
	}

	/// <summary>
	/// Mouse buttons.
	/// </summary>
	public enum MouseButtons
	{
		None,
		Left,
		Right
	}

	/// <summary>
	/// A mouse event at a point of the region.
	/// </summary>
	public class MouseEventOptions
	{
		/// <summary>
		/// Horizontal position.
		/// </summary>
		public int X { get; set; }
		/// <summary>
		/// Vertical position.
		/// </summary>
		public int Y { get; set; }
		/// <summary>
		/// The pressed button.
		/// </summary>
		public MouseButtons Button { get; set; }
	}

	/// <summary>
	/// A paint request: the surface and where the region sits on it.
	/// </summary>
	public class PaintEventOptions
	{
		/// <summary>
		/// The drawing surface.
		/// </summary>
		public TalviMex.Drawing.Graphics Graphics { get; set; }
		/// <summary>
		/// Where the region sits on the sheet.
		/// </summary>
		public Rectangle ClipRectangle { get; set; }
	}

	/// <summary>
	/// A region of the worksheet.
	/// </summary>
	public abstract class RegionBase : IDisposable
	{
		internal Size size;

		/// <summary>
		/// Makes a region of the given session.
		/// </summary>
		protected RegionBase(SessionProfile sessionProfile)
		{
			Font = new FontInfo("Arial", 10);
		}
		/// <summary>
		/// Makes a copy of another region.
		/// </summary>
		protected RegionBase(RegionBase value)
		{
			Font = value.Font;
			size = value.size;
			InDate = value.InDate;
		}
		/// <summary>
		/// Raised when the region asks to be painted again.
		/// </summary>
		public event EventHandler Invalidated;
		/// <summary>
		/// The region's size; setting it calls <see cref="Resize"/>.
		/// </summary>
		public Size Size
		{
			get { return size; }
			set { size = value; Resize(); }
		}
		/// <summary>
		/// The region's font.
		/// </summary>
		public FontInfo Font { get; set; }
		/// <summary>
		/// Whether the region has the focus.
		/// </summary>
		public bool Focused { get; set; }
		/// <summary>
		/// Whether what the region shows is up to date.
		/// </summary>
		public bool InDate { get; set; }
		/// <summary>
		/// Asks the host to paint the region again.
		/// </summary>
		public void Invalidate()
		{
			Invalidated?.Invoke(this, EventArgs.Empty);
		}
		/// <summary>
		/// Called after the size has changed.
		/// </summary>
		protected virtual void Resize()
		{
		}
		/// <summary>
		/// Paints the region.
		/// </summary>
		public virtual void OnPaint(PaintEventOptions e)
		{
		}
		/// <summary>
		/// A mouse button went down.
		/// </summary>
		public virtual void OnMouseDown(MouseEventOptions e)
		{
		}
		/// <summary>
		/// The mouse moved.
		/// </summary>
		public virtual void OnMouseMove(MouseEventOptions e)
		{
		}
		/// <summary>
		/// A mouse button went up.
		/// </summary>
		public virtual void OnMouseUp(MouseEventOptions e)
		{
		}
		/// <summary>
		/// Writes the region.
		/// </summary>
		public virtual void ToXml(StorageWriter storage, FileParsingContext parsingContext)
		{
		}
		/// <summary>
		/// Reads the region.
		/// </summary>
		public virtual void FromXml(StorageReader storage, FileParsingContext parsingContext)
		{
		}
		/// <summary>
		/// Evaluates the region with the definitions in force.
		/// </summary>
		public virtual void OnEvaluation(Store store)
		{
		}
		/// <summary>
		/// Handles a command sent to the region.
		/// </summary>
		public virtual void OnCommandSend(string value)
		{
		}
		/// <summary>
		/// Makes a copy of the region.
		/// </summary>
		public abstract RegionBase Clone();
		/// <summary>
		/// Releases the region.
		/// </summary>
		public virtual void Dispose()
		{
		}
	}

	/// <summary>
	/// A region that takes part in the worksheet's evaluation.
	/// </summary>
	public abstract class RegionEvaluable : RegionBase
	{
		/// <summary>
		/// Makes a region of the given session.
		/// </summary>
		protected RegionEvaluable(SessionProfile sessionProfile) : base(sessionProfile)
		{
			Evaluable = true;
		}
		/// <summary>
		/// Makes a copy of another region.
		/// </summary>
		protected RegionEvaluable(RegionEvaluable value) : base(value)
		{
			Evaluable = value.Evaluable;
		}
		/// <summary>
		/// Raised when the region asks the host to evaluate the worksheet again.
		/// </summary>
		public event EventHandler EvaluationRequested;
		/// <summary>
		/// Whether the region is evaluated.
		/// </summary>
		public bool Evaluable { get; set; }
		/// <summary>
		/// The error the region shows; empty when there is none.
		/// </summary>
		public string ErrorText { get; set; } = "";
		/// <summary>
		/// Shows the error of the given exception.
		/// </summary>
		public void ShowError(Exception e, Term term)
		{
			ErrorText = e.Message;
		}
		/// <summary>
		/// Asks the host to evaluate the worksheet again.
		/// </summary>
		public void RequestEvaluation(bool all)
		{
			EvaluationRequested?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// The input placeholder of a region: the terms of its expression.
	/// </summary>
	public class MathRegion
	{
		/// <summary>
		/// The expression in reverse Polish order.
		/// </summary>
		public Term[] Terms { get; set; } = new Term[0];
		/// <summary>
		/// Whether the placeholder has the focus.
		/// </summary>
		public bool Focused { get; set; }
	}

	/// <summary>
	/// A region that holds an input placeholder and a canvas of type T.
	/// </summary>
	public abstract class RegionHolder<T> : RegionEvaluable where T : RegionBase
	{
		/// <summary>
		/// The canvas.
		/// </summary>
		public T canv;
		/// <summary>
		/// The input placeholder.
		/// </summary>
		public MathRegion math = new MathRegion();

		/// <summary>
		/// Makes a region with a new canvas.
		/// </summary>
		protected RegionHolder(SessionProfile sessionProfile) : base(sessionProfile)
		{
			canv = (T)Activator.CreateInstance(typeof(T), sessionProfile);
			Join();
		}
		/// <summary>
		/// Makes a copy of another region, with a copy of its canvas.
		/// </summary>
		protected RegionHolder(RegionHolder<T> value) : base(value)
		{
			canv = (T)value.canv.Clone();
			math.Terms = value.math.Terms;
			Join();
		}
		private void Join()
		{
			if (size.IsEmpty)
			{
				size = canv.Size;
			}
			canv.Invalidated += (sender, e) => Invalidate();
		}
		/// <summary>
		/// Keeps the canvas as large as the region.
		/// </summary>
		protected override void Resize()
		{
			canv.Size = Size;
			OnSizeChanged(new MouseEventOptions());
			Rebuild();
		}
		/// <summary>
		/// Asks the host to evaluate again when the canvas is out of date; it counts as in date after.
		/// </summary>
		private void Rebuild()
		{
			if (!canv.InDate)
			{
				canv.InDate = true;
				RequestEvaluation(true);
			}
		}
		/// <summary>
		/// Called after the canvas has been resized.
		/// </summary>
		protected virtual void OnSizeChanged(MouseEventOptions e)
		{
		}
		/// <summary>
		/// Paints the canvas.
		/// </summary>
		public override void OnPaint(PaintEventOptions e)
		{
			canv.OnPaint(e);
		}
		/// <summary>
		/// Passes the event to the canvas.
		/// </summary>
		public override void OnMouseDown(MouseEventOptions e)
		{
			canv.OnMouseDown(e);
		}
		/// <summary>
		/// Passes the event to the canvas.
		/// </summary>
		public override void OnMouseMove(MouseEventOptions e)
		{
			canv.OnMouseMove(e);
			Rebuild();
		}
		/// <summary>
		/// Passes the event to the canvas.
		/// </summary>
		public override void OnMouseUp(MouseEventOptions e)
		{
			canv.OnMouseUp(e);
		}
		/// <summary>
		/// Writes the input as the "input" child.
		/// </summary>
		public override void ToXml(StorageWriter storage, FileParsingContext parsingContext)
		{
			storage.WriteTerms("input", math.Terms);
		}
		/// <summary>
		/// Reads the input from the "input" child.
		/// </summary>
		public override void FromXml(StorageReader storage, FileParsingContext parsingContext)
		{
			math.Terms = storage.ReadTerms("input");
		}
		/// <summary>
		/// Releases the canvas.
		/// </summary>
		public override void Dispose()
		{
			canv.Dispose();
		}
	}
}
