// Stand-in for Apple's AppKit framework: the application, windows and views with real geometry and
// event dispatch, and no drawing. Showing a window writes its title and its tables' cell text to
// standard output, which is this stand-in's screen.
using System;
using System.Collections.Generic;
using System.Linq;
using CoreAnimation;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	/// <summary>
	/// The accessibility check; the stand-in answers from its setting, trusted by default.
	/// </summary>
	public static class ApplicationServices
	{
		public static bool ProcessTrusted { get; set; } = true;

		public static bool IsProcessTrusted() => ProcessTrusted;
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void DidFinishLaunching(NSNotification notification)
		{
		}
	}

	public class NSApplication : NSObject
	{
		public static NSApplication SharedApplication { get; private set; }

		// Each Init starts a new application, so a run may start the program more than once.
		public static void Init()
		{
			SharedApplication = new NSApplication();
		}

		// There is no event loop to run: launching finishes and Main returns.
		public static void Main(string[] args)
		{
			SharedApplication.Delegate?.DidFinishLaunching(new NSNotification());
		}

		internal List<NSWindow> windows = new List<NSWindow>();

		public NSApplicationDelegate Delegate { get; set; }
		public NSWindow[] Windows => windows.ToArray();
		public NSWindow KeyWindow { get; internal set; }
		public NSMenu MainMenu { get; set; }

		// No modal session ever runs here.
		public NSWindow ModalWindow => null;
	}

	public class NSResponder : NSObject
	{
		public NSResponder()
		{
		}

		protected NSResponder(NativeHandle handle) : base(handle)
		{
		}

		public virtual bool AcceptsFirstResponder() => false;
		public virtual void MouseDown(NSEvent theEvent) { }
		public virtual void MouseUp(NSEvent theEvent) { }
		public virtual void MouseDragged(NSEvent theEvent) { }
		public virtual void MouseMoved(NSEvent theEvent) { }
		public virtual void MouseEntered(NSEvent theEvent) { }
		public virtual void MouseExited(NSEvent theEvent) { }
		public virtual void RightMouseDown(NSEvent theEvent) { }
		public virtual void RightMouseUp(NSEvent theEvent) { }
		public virtual void RightMouseDragged(NSEvent theEvent) { }
		public virtual void OtherMouseDown(NSEvent theEvent) { }
		public virtual void OtherMouseUp(NSEvent theEvent) { }
		public virtual void OtherMouseDragged(NSEvent theEvent) { }
		public virtual void ScrollWheel(NSEvent theEvent) { }
		public virtual void KeyDown(NSEvent theEvent) { }
		public virtual void KeyUp(NSEvent theEvent) { }
		public virtual void FlagsChanged(NSEvent theEvent) { }
	}

	public enum NSWindowStyle : ulong
	{
		Titled = 1,
		Closable = 2,
		Miniaturizable = 4,
		Resizable = 8
	}

	public enum NSBackingStore : ulong
	{
		Buffered = 2
	}

	public class NSWindow : NSResponder
	{
		static nint lastWindowNumber;

		/// <summary>
		/// The frame is set to the content rect as given, and the style, backing and defer
		/// arguments are ignored, whereas AppKit makes a titled window's frame taller than its
		/// content rect to hold the title bar.
		/// </summary>
		public NSWindow(CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, bool deferCreation)
		{
			Frame = contentRect;
			WindowNumber = ++lastWindowNumber;
		}

		NSView contentView;
		NSView mouseDownView;
		HashSet<NSView> invalidCursorRects = new HashSet<NSView>();

		public CGRect Frame { get; private set; }
		public string Title { get; set; } = "";
		public nint WindowNumber { get; }
		public bool AcceptsMouseMovedEvents { get; set; }
		public NSResponder FirstResponder { get; private set; }
		public NSWindowController WindowController { get; internal set; }
		public event EventHandler WillClose;

		public NSView ContentView
		{
			get { return contentView; }
			set
			{
				if (contentView != null)
					contentView.window = null;
				contentView = value;
				contentView.window = this;
				contentView.Frame = new CGRect(0, 0, Frame.Width, Frame.Height);
			}
		}

		public bool MakeFirstResponder(NSResponder aResponder)
		{
			if (aResponder != null && !aResponder.AcceptsFirstResponder())
				return false;
			FirstResponder = aResponder;
			return true;
		}

		public void MakeKeyAndOrderFront(NSObject sender)
		{
			NSApplication app = NSApplication.SharedApplication;
			app.windows.Remove(this);
			app.windows.Insert(0, this);
			app.KeyWindow = this;
			Console.WriteLine("[window {0}] {1}", WindowNumber, Title);
			foreach (NSTableView table in Descendants(contentView).OfType<NSTableView>())
				for (int row = 0; row < table.RowCount; row++)
					Console.WriteLine("  " + string.Join(" | ", table.TableColumns().Select((c, i) => (table.GetView(i, row, false) as NSTableCellView)?.TextField.StringValue)));
		}

		public void Close()
		{
			WillClose?.Invoke(this, EventArgs.Empty);
			NSApplication app = NSApplication.SharedApplication;
			app.windows.Remove(this);
			if (app.KeyWindow == this)
				app.KeyWindow = app.windows.FirstOrDefault();
		}

		// The view's cursor rects are rebuilt before the next event, as AppKit does.
		public void InvalidateCursorRectsForView(NSView aView)
		{
			aView.DiscardCursorRects();
			invalidCursorRects.Add(aView);
		}

		static IEnumerable<NSView> Descendants(NSView view)
		{
			if (view == null)
				yield break;
			yield return view;
			foreach (NSView sub in view.Subviews)
				foreach (NSView v in Descendants(sub))
					yield return v;
		}

		/// <summary>
		/// Mouse events go to the deepest view under the point (drags and releases to the view that
		/// got the press; moves only while the window accepts them), key events to the first responder.
		/// </summary>
		public void SendEvent(NSEvent theEvent)
		{
			NSEvent.CurrentModifierFlags = theEvent.ModifierFlags;
			foreach (NSView view in invalidCursorRects)
			{
				view.DiscardCursorRects();
				view.ResetCursorRects();
			}
			invalidCursorRects.Clear();

			CGPoint pt = theEvent.LocationInWindow;
			switch (theEvent.Type)
			{
				case NSEventType.KeyDown:
					FirstResponder?.KeyDown(theEvent);
					break;
				case NSEventType.KeyUp:
					FirstResponder?.KeyUp(theEvent);
					break;
				case NSEventType.FlagsChanged:
					FirstResponder?.FlagsChanged(theEvent);
					break;
				case NSEventType.ScrollWheel:
					contentView?.HitTest(pt)?.ScrollWheel(theEvent);
					break;
				case NSEventType.MouseMoved:
					UpdateTrackingAreas(theEvent);
					// The move goes to the view under the pointer here, whereas AppKit sends
					// mouse-moved events to the window's first responder.
					if (AcceptsMouseMovedEvents)
						contentView?.HitTest(pt)?.MouseMoved(theEvent);
					break;
				case NSEventType.LeftMouseDown:
				case NSEventType.RightMouseDown:
				case NSEventType.OtherMouseDown:
					mouseDownView = contentView?.HitTest(pt);
					if (mouseDownView == null)
						break;
					if (mouseDownView.AcceptsFirstResponder())
						MakeFirstResponder(mouseDownView);
					if (theEvent.Type == NSEventType.LeftMouseDown)
						mouseDownView.MouseDown(theEvent);
					else if (theEvent.Type == NSEventType.RightMouseDown)
						mouseDownView.RightMouseDown(theEvent);
					else
						mouseDownView.OtherMouseDown(theEvent);
					break;
				case NSEventType.LeftMouseDragged:
				case NSEventType.RightMouseDragged:
				case NSEventType.OtherMouseDragged:
					UpdateTrackingAreas(theEvent);
					NSView dragged = mouseDownView ?? contentView?.HitTest(pt);
					if (theEvent.Type == NSEventType.LeftMouseDragged)
						dragged?.MouseDragged(theEvent);
					else if (theEvent.Type == NSEventType.RightMouseDragged)
						dragged?.RightMouseDragged(theEvent);
					else
						dragged?.OtherMouseDragged(theEvent);
					break;
				case NSEventType.LeftMouseUp:
				case NSEventType.RightMouseUp:
				case NSEventType.OtherMouseUp:
					NSView released = mouseDownView ?? contentView?.HitTest(pt);
					mouseDownView = null;
					if (theEvent.Type == NSEventType.LeftMouseUp)
						released?.MouseUp(theEvent);
					else if (theEvent.Type == NSEventType.RightMouseUp)
						released?.RightMouseUp(theEvent);
					else
						released?.OtherMouseUp(theEvent);
					break;
			}
		}

		// Sends MouseEntered and MouseExited for each tracking area whose rect the pointer crossed.
		void UpdateTrackingAreas(NSEvent theEvent)
		{
			foreach (NSView view in Descendants(contentView).ToList())
			{
				foreach (NSTrackingArea area in view.TrackingAreas())
				{
					CGRect rect = (area.Options & NSTrackingAreaOptions.InVisibleRect) != 0 ? view.VisibleRect() : area.Rect;
					bool inside = view.ConvertRectToView(rect, null).Contains(theEvent.LocationInWindow);
					// Only entered and exited calls are made here: an area with the MouseMoved
					// option gets no mouse-moved call from this stub, though AppKit sends those to
					// the area's owner.
					if (inside == area.PointerInside || (area.Options & NSTrackingAreaOptions.MouseEnteredAndExited) == 0)
						continue;
					area.PointerInside = inside;
					NSResponder owner = area.Owner as NSResponder;
					if (inside)
						owner?.MouseEntered(theEvent);
					else
						owner?.MouseExited(theEvent);
				}
			}
		}
	}

	public class NSWindowController : NSResponder
	{
		public NSWindowController(NSWindow window)
		{
			Window = window;
			window.WindowController = this;
		}

		public NSWindow Window { get; }

		public void ShowWindow(NSObject sender) => Window.MakeKeyAndOrderFront(sender);
	}

	public class NSView : NSResponder
	{
		public NSView()
		{
		}

		public NSView(CGRect frameRect)
		{
			Frame = frameRect;
		}

		/// <summary>
		/// The coder is ignored, so the view starts with an empty frame, unlike AppKit, which
		/// decodes the view's state from the archive.
		/// </summary>
		public NSView(NSCoder coder)
		{
		}

		protected NSView(NativeHandle handle) : base(handle)
		{
		}

		CGRect frame;
		CGPoint boundsOrigin;
		CALayer layer;
		List<NSView> subviews = new List<NSView>();
		List<NSTrackingArea> trackingAreas = new List<NSTrackingArea>();
		internal NSWindow window;

		public virtual CGRect Frame
		{
			get { return frame; }
			set
			{
				frame = value;
				// A layer-backed view's layer follows its bounds.
				if (layer != null)
					layer.Frame = Bounds;
			}
		}

		public CGRect Bounds
		{
			get { return new CGRect(boundsOrigin, frame.Size); }
			// Only the origin is kept, and the size always follows the frame, whereas in AppKit a
			// bounds size that differs from the frame scales the view's coordinates.
			set { boundsOrigin = value.Location; }
		}

		public CALayer Layer
		{
			get { return layer; }
			set
			{
				layer = value;
				if (layer != null)
					layer.Frame = Bounds;
			}
		}

		/// <summary>
		/// Setting this creates no layer here, so Layer stays null until one is assigned, whereas
		/// AppKit gives the view a backing layer.
		/// </summary>
		public bool WantsLayer { get; set; }
		public bool NeedsLayout { get; set; }
		public string Identifier { get; set; }
		public NSView Superview { get; private set; }
		public NSView[] Subviews => subviews.ToArray();
		public NSWindow Window => Superview != null ? Superview.Window : window;

		/// <summary>The cursor rects the view set; what a run reads.</summary>
		public List<(CGRect Rect, NSCursor Cursor)> CursorRects { get; } = new List<(CGRect, NSCursor)>();

		public void AddSubview(NSView aView)
		{
			aView.RemoveFromSuperview();
			subviews.Add(aView);
			aView.Superview = this;
		}

		public void RemoveFromSuperview()
		{
			Superview?.subviews.Remove(this);
			Superview = null;
		}

		/// <summary>The deepest view under a point given in the superview's coordinates.</summary>
		public NSView HitTest(CGPoint aPoint)
		{
			if (!frame.Contains(aPoint))
				return null;
			CGPoint local = new CGPoint(aPoint.X - frame.X + boundsOrigin.X, aPoint.Y - frame.Y + boundsOrigin.Y);
			for (int i = subviews.Count - 1; i >= 0; i--)
			{
				NSView hit = subviews[i].HitTest(local);
				if (hit != null)
					return hit;
			}
			return this;
		}

		// A null view means the window's coordinates.
		public CGPoint ConvertPointToView(CGPoint aPoint, NSView aView)
		{
			for (NSView v = this; v != null; v = v.Superview)
				aPoint = new CGPoint(aPoint.X - v.boundsOrigin.X + v.frame.X, aPoint.Y - v.boundsOrigin.Y + v.frame.Y);
			return aView == null ? aPoint : aView.ConvertPointFromView(aPoint, null);
		}

		public CGPoint ConvertPointFromView(CGPoint aPoint, NSView aView)
		{
			if (aView != null)
				aPoint = aView.ConvertPointToView(aPoint, null);
			if (Superview != null)
				aPoint = Superview.ConvertPointFromView(aPoint, null);
			return new CGPoint(aPoint.X - frame.X + boundsOrigin.X, aPoint.Y - frame.Y + boundsOrigin.Y);
		}

		public CGRect ConvertRectFromView(CGRect aRect, NSView aView) => new CGRect(ConvertPointFromView(aRect.Location, aView), aRect.Size);

		public CGRect ConvertRectToView(CGRect aRect, NSView aView) => new CGRect(ConvertPointToView(aRect.Location, aView), aRect.Size);

		/// <summary>The part of the bounds that no superview clips away.</summary>
		public CGRect VisibleRect()
		{
			CGRect r = Bounds;
			for (NSView s = Superview; s != null; s = s.Superview)
				r = CGRect.Intersect(r, ConvertRectFromView(s.Bounds, s));
			return r;
		}

		public void AddTrackingArea(NSTrackingArea trackingArea) => trackingAreas.Add(trackingArea);
		public void RemoveTrackingArea(NSTrackingArea trackingArea) => trackingAreas.Remove(trackingArea);
		public NSTrackingArea[] TrackingAreas() => trackingAreas.ToArray();

		public void AddCursorRect(CGRect aRect, NSCursor aCursor) => CursorRects.Add((aRect, aCursor));
		public void DiscardCursorRects() => CursorRects.Clear();

		public virtual void ResetCursorRects()
		{
		}

		/// <summary>
		/// Scrolls the enclosing scroll view toward an event outside the visible rect; says
		/// whether it scrolled.
		/// </summary>
		public bool Autoscroll(NSEvent theEvent)
		{
			NSClipView clip = null;
			for (NSView s = Superview; s != null && clip == null; s = s.Superview)
				clip = s as NSClipView;
			if (clip == null || clip.DocumentView == null)
				return false;
			CGPoint p = clip.ConvertPointFromView(theEvent.LocationInWindow, null);
			CGRect visible = clip.Bounds;
			CGRect document = clip.DocumentView.Frame;
			nfloat x = Clamp(p.X < visible.X ? p.X : (p.X > visible.Right ? p.X - visible.Width : visible.X), document.X, document.Right - visible.Width);
			nfloat y = Clamp(p.Y < visible.Y ? p.Y : (p.Y > visible.Bottom ? p.Y - visible.Height : visible.Y), document.Y, document.Bottom - visible.Height);
			if (x == visible.X && y == visible.Y)
				return false;
			clip.ScrollToPoint(new CGPoint(x, y));
			return true;
		}

		static nfloat Clamp(nfloat value, nfloat min, nfloat max) => nfloat.Max(min, nfloat.Min(value, nfloat.Max(min, max)));
	}

	public class NSClipView : NSView
	{
		NSView documentView;

		public NSView DocumentView
		{
			get { return documentView; }
			set
			{
				documentView?.RemoveFromSuperview();
				documentView = value;
				if (value != null)
					AddSubview(value);
			}
		}

		public void ScrollToPoint(CGPoint newOrigin)
		{
			Bounds = new CGRect(newOrigin, Bounds.Size);
		}
	}

	/// <summary>A scroll view with no scrollers: its content size is its frame's size.</summary>
	public class NSScrollView : NSView
	{
		public NSScrollView(CGRect frameRect)
		{
			AddSubview(ContentView);
			Frame = frameRect;
		}

		public NSClipView ContentView { get; } = new NSClipView();

		public override CGRect Frame
		{
			get { return base.Frame; }
			set
			{
				base.Frame = value;
				ContentView.Frame = new CGRect(0, 0, value.Width, value.Height);
			}
		}

		public NSView DocumentView
		{
			get { return ContentView.DocumentView; }
			set { ContentView.DocumentView = value; }
		}

		public CGSize ContentSize => Frame.Size;
	}
}
