// Stand-in for Apple's AppKit framework: tables, events, cursors, menus, alerts, colours and the
// pasteboard, with the real API's names and no drawing.
using System;
using System.Collections.Generic;
using System.Reflection;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public class NSTableColumn : NSObject
	{
		public NSTableColumn(string identifier)
		{
			Identifier = identifier;
		}

		public string Identifier { get; set; }
		public string Title { get; set; }
	}

	public class NSTextField : NSView
	{
		public string StringValue { get; set; } = "";
	}

	public class NSTableCellView : NSView
	{
		public NSTextField TextField { get; set; }
	}

	/// <summary>
	/// Asks its data source and delegate through their exported selectors and keeps the cell
	/// views it got. Rows run from the top; a double-click raises DoubleClick.
	/// </summary>
	public class NSTableView : NSView
	{
		public NSTableView(CGRect frameRect) : base(frameRect)
		{
		}

		List<NSTableColumn> columns = new List<NSTableColumn>();
		List<NSView[]> cells = new List<NSView[]>();

		public NSObject WeakDataSource { get; set; }
		public NSObject WeakDelegate { get; set; }
		public nfloat RowHeight { get; set; } = 17;
		public nint RowCount => cells.Count;
		public nint SelectedRow { get; private set; } = -1;
		public nint ClickedRow { get; private set; } = -1;
		public event EventHandler DoubleClick;

		public void AddColumn(NSTableColumn tableColumn) => columns.Add(tableColumn);
		public NSTableColumn[] TableColumns() => columns.ToArray();
		public override bool AcceptsFirstResponder() => true;

		/// <summary>
		/// Every cell of every row is requested at once, whereas AppKit asks the delegate only for
		/// the rows it is about to show.
		/// </summary>
		public void ReloadData()
		{
			int rows = Convert.ToInt32(Send(WeakDataSource, "numberOfRowsInTableView:", this) ?? 0);
			cells.Clear();
			for (int row = 0; row < rows; row++)
			{
				NSView[] rowCells = new NSView[columns.Count];
				for (int column = 0; column < columns.Count; column++)
					rowCells[column] = (NSView)Send(WeakDelegate, "tableView:viewForTableColumn:row:", this, columns[column], row);
				cells.Add(rowCells);
			}
			if (SelectedRow >= rows)
				SelectedRow = -1;
		}

		// Calls the method exported under the selector; an object that has none is not asked.
		static object Send(NSObject target, string selector, params object[] args)
		{
			if (target == null)
				return null;
			foreach (MethodInfo method in target.GetType().GetMethods())
				if (method.GetCustomAttribute<ExportAttribute>()?.Selector == selector)
					return method.Invoke(target, args);
			return null;
		}

		/// <summary>
		/// makeIfNecessary is ignored because every cell was made by ReloadData, and a row or
		/// column outside them throws instead of giving null.
		/// </summary>
		public NSView GetView(nint column, nint row, bool makeIfNecessary) => cells[(int)row][column];

		// As a storyboard's prototype cell: a cell view with a text field.
		public NSView MakeView(string identifier, NSObject owner)
		{
			NSTableCellView view = new NSTableCellView { Identifier = identifier, TextField = new NSTextField() };
			view.AddSubview(view.TextField);
			return view;
		}

		public void SelectRow(nint row, bool byExtendingSelection)
		{
			// The flag for extending the selection is ignored, so at most one row is held.
			SelectedRow = row;
		}

		public nint RowAtPoint(CGPoint point)
		{
			if (!Bounds.Contains(point))
				return -1;
			// AppKit's table view is flipped and counts rows down from y 0, but this stub counts
			// them down from the bottom of its bounds: with a bounds height of 100 and a row
			// height of 17, y 90 gives floor(10 / 17), which is row 0.
			nint row = (nint)Math.Floor((double)((Bounds.Bottom - point.Y) / RowHeight));
			return row < RowCount ? row : -1;
		}

		public override void MouseDown(NSEvent theEvent)
		{
			// A click below the rows clears the selection.
			ClickedRow = RowAtPoint(ConvertPointFromView(theEvent.LocationInWindow, null));
			SelectedRow = ClickedRow;
			if (theEvent.ClickCount == 2)
				DoubleClick?.Invoke(this, EventArgs.Empty);
		}
	}

	public enum NSEventType : ulong
	{
		LeftMouseDown = 1,
		LeftMouseUp = 2,
		RightMouseDown = 3,
		RightMouseUp = 4,
		MouseMoved = 5,
		LeftMouseDragged = 6,
		RightMouseDragged = 7,
		KeyDown = 10,
		KeyUp = 11,
		FlagsChanged = 12,
		ScrollWheel = 22,
		OtherMouseDown = 25,
		OtherMouseUp = 26,
		OtherMouseDragged = 27
	}

	[Flags]
	public enum NSEventModifierMask : ulong
	{
		AlphaShiftKeyMask = 1 << 16,
		ShiftKeyMask = 1 << 17,
		ControlKeyMask = 1 << 18,
		AlternateKeyMask = 1 << 19,
		CommandKeyMask = 1 << 20
	}

	public class NSGraphicsContext : NSObject
	{
	}

	public class NSEvent : NSObject
	{
		/// <summary>The modifier flags of the last event a window was sent.</summary>
		public static NSEventModifierMask CurrentModifierFlags { get; internal set; }

		public NSEventType Type { get; private set; }
		public CGPoint LocationInWindow { get; private set; }
		public NSEventModifierMask ModifierFlags { get; private set; }
		public nint ClickCount { get; private set; }
		public nint ButtonNumber { get; private set; }
		public string Characters { get; private set; }
		public ushort KeyCode { get; private set; }
		public nfloat ScrollingDeltaY { get; private set; }
		public bool HasPreciseScrollingDeltas { get; private set; }

		// The button follows the type: 0 left, 1 right, 2 the other (middle) button.
		public static NSEvent MouseEvent(NSEventType type, CGPoint location, NSEventModifierMask flags, double time, nint wNum,
			NSGraphicsContext context, nint eNum, nint cNum, float pressure)
		{
			nint button = type switch
			{
				NSEventType.RightMouseDown or NSEventType.RightMouseUp or NSEventType.RightMouseDragged => 1,
				NSEventType.OtherMouseDown or NSEventType.OtherMouseUp or NSEventType.OtherMouseDragged => 2,
				_ => 0
			};
			return new NSEvent { Type = type, LocationInWindow = location, ModifierFlags = flags, ClickCount = cNum, ButtonNumber = button };
		}

		public static NSEvent KeyEvent(NSEventType type, CGPoint location, NSEventModifierMask flags, double time, nint wNum,
			NSGraphicsContext context, string characters, string unmodCharacters, bool isARepeat, ushort code)
		{
			return new NSEvent { Type = type, LocationInWindow = location, ModifierFlags = flags, Characters = characters, KeyCode = code };
		}

		// The stand-in's way to make a wheel event; AppKit makes them from Quartz events.
		public static NSEvent ScrollWheelEvent(CGPoint location, nint wNum, nfloat deltaY, bool precise)
		{
			return new NSEvent { Type = NSEventType.ScrollWheel, LocationInWindow = location, ScrollingDeltaY = deltaY, HasPreciseScrollingDeltas = precise };
		}
	}

	public class NSImage : NSObject
	{
		public NSImage(CGSize size)
		{
			Size = size;
		}

		public CGSize Size { get; }
	}

	public class NSCursor : NSObject
	{
		public NSCursor(NSImage newImage, CGPoint aPoint)
		{
			Image = newImage;
			HotSpot = aPoint;
		}

		public NSImage Image { get; }
		public CGPoint HotSpot { get; }

		public static NSCursor ArrowCursor { get; } = new NSCursor(new NSImage(new CGSize(16, 16)), new CGPoint(0, 0));
		public static NSCursor OperationNotAllowedCursor { get; } = new NSCursor(new NSImage(new CGSize(16, 16)), new CGPoint(8, 8));
		public static NSCursor CurrentCursor { get; private set; } = ArrowCursor;

		public void Set()
		{
			CurrentCursor = this;
		}
	}

	[Flags]
	public enum NSTrackingAreaOptions : ulong
	{
		MouseEnteredAndExited = 0x01,
		MouseMoved = 0x02,
		ActiveInActiveApp = 0x40,
		InVisibleRect = 0x200
	}

	public class NSTrackingArea : NSObject
	{
		public NSTrackingArea(CGRect rect, NSTrackingAreaOptions options, NSObject owner, NSDictionary userInfo)
		{
			Rect = rect;
			Options = options;
			Owner = owner;
		}

		public CGRect Rect { get; }
		public NSTrackingAreaOptions Options { get; }
		public NSObject Owner { get; }
		internal bool PointerInside { get; set; }
	}

	public class NSAlert : NSObject
	{
		public string MessageText { get; set; }
		public string InformativeText { get; set; }

		// The alert goes to standard output and its first button answers at once.
		public nint RunModal()
		{
			Console.WriteLine("[alert] {0}\n{1}", MessageText, InformativeText);
			return 1000;
		}
	}

	public class NSColor : NSObject
	{
		public CGColor CGColor { get; private set; }

		public static NSColor FromRgb(int red, int green, int blue)
		{
			return new NSColor { CGColor = new CGColor(red / 255f, green / 255f, blue / 255f) };
		}
	}

	public class NSMenuItem : NSObject
	{
		public NSMenuItem(string title)
		{
			Title = title;
		}

		public NSMenuItem(string title, EventHandler handler) : this(title)
		{
			Activated += handler;
		}

		public string Title { get; set; }
		public NSMenu Submenu { get; set; }
		public event EventHandler Activated;

		internal void Activate() => Activated?.Invoke(this, EventArgs.Empty);
	}

	public class NSMenu : NSObject
	{
		public NSMenu(string aTitle)
		{
			Title = aTitle;
		}

		List<NSMenuItem> items = new List<NSMenuItem>();

		public string Title { get; set; }
		public NSMenuItem[] Items => items.ToArray();

		public void AddItem(NSMenuItem newItem) => items.Add(newItem);

		public NSMenuItem ItemWithTitle(string title) => items.Find(i => i.Title == title);

		public void PerformActionForItem(nint index) => items[(int)index].Activate();
	}

	public class NSPasteboard : NSObject
	{
		public static readonly string NSPasteboardTypeString = "public.utf8-plain-text";

		public static NSPasteboard GeneralPasteboard { get; } = new NSPasteboard();

		Dictionary<string, string> strings = new Dictionary<string, string>();

		public nint ClearContents()
		{
			strings.Clear();
			// This always returns 0, whereas AppKit returns the pasteboard's change count, which
			// goes up with each clearing.
			return 0;
		}

		public bool SetStringForType(string str, string dataType)
		{
			strings[dataType] = str;
			return true;
		}

		public string GetStringForType(string dataType) => strings.TryGetValue(dataType, out string s) ? s : null;
	}
}
