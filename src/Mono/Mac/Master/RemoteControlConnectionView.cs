/*
 * Hosts a layer that draws a remote desktop and turns local mouse, wheel, keyboard and modifier
 * events into calls on an OutboundManager. Each mouse handler first runs CalculateRCPoint, which
 * converts the window point to view-local, top-left-origin coordinates and hit-tests it against
 * the display's monitors. The handler then adds viewOrigin before forwarding the point and moving
 * the drawn cursor through Display. Keys go through KeyMapper to Windows key code and scan code
 * pairs, and predefined shortcuts and text are replayed as down/up sequences. View-only mode
 * suppresses sending and changes the cursor, and Shift near the window edge drives a timer-based
 * autoscroll.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

using Proxy.Mono.ClientSDK.PrxRC;

namespace Proxy.Mono.Mac.Master
{
    /// <summary>
    /// Registers the class with the Objective-C runtime under this name, so a XIB can instantiate
    /// it by class name.
    /// </summary>
    [Register("RemoteControlConnectionView")]
    public class RemoteControlConnectionView : NSView
    {
        /// <summary>
        /// Named shortcuts accepted by SendKeystroke; each value must have an entry in
        /// keyboardShortcuts or SendKeystroke ignores it.
        /// </summary>
        public enum Keystroke
        {
            CommandTab,
            CommandSpace,
            CommandShift3,
            CommandShift4,
            CommandOptionM,
            F11,
            F12,
            MissionControl,
            Launchpad,
            CtrlAltDel,
            WindowsL,
            PrintScreen,
            AltPrintScreen,
            CapsLock,
            NumLock,
            PauseBreak,
            ScrollLock,
            CtrlCloseBracket,
            CtrlOpenBracket
        }

        /// <summary>
        /// Apple virtual keys for each shortcut in press order. SendKeystroke presses every key in
        /// list order, then releases them in that same order rather than reversed. For example,
        /// CommandShift3 sends Command, Shift and 3 down, then Command, Shift and 3 up. WindowsL is
        /// expressed as Command plus L, and KeyMapper decides what that becomes remotely.
        /// </summary>
        private Dictionary<Keystroke, List<KeyMapper.AppleVirtualKey>> keyboardShortcuts = new Dictionary<Keystroke, List<KeyMapper.AppleVirtualKey>>
        {
            {Keystroke.CommandTab, new List<KeyMapper.AppleVirtualKey>{ KeyMapper.AppleVirtualKey.kVK_Command, KeyMapper.AppleVirtualKey.kVK_Tab} },
            {Keystroke.CommandSpace, new List<KeyMapper.AppleVirtualKey>{ KeyMapper.AppleVirtualKey.kVK_Command, KeyMapper.AppleVirtualKey.kVK_Space} },
            {Keystroke.CommandShift3, new List<KeyMapper.AppleVirtualKey>{ KeyMapper.AppleVirtualKey.kVK_Command, KeyMapper.AppleVirtualKey.kVK_Shift, KeyMapper.AppleVirtualKey.kVK_ANSI_3} },
            {Keystroke.CommandShift4, new List<KeyMapper.AppleVirtualKey>{ KeyMapper.AppleVirtualKey.kVK_Command, KeyMapper.AppleVirtualKey.kVK_Shift, KeyMapper.AppleVirtualKey.kVK_ANSI_4} },
            {Keystroke.CommandOptionM, new List<KeyMapper.AppleVirtualKey>{ KeyMapper.AppleVirtualKey.kVK_Command, KeyMapper.AppleVirtualKey.kVK_Option, KeyMapper.AppleVirtualKey.kVK_ANSI_M} },
            {Keystroke.F11, new List<KeyMapper.AppleVirtualKey>{ KeyMapper.AppleVirtualKey.kVK_F11} },
            {Keystroke.F12, new List<KeyMapper.AppleVirtualKey>{ KeyMapper.AppleVirtualKey.kVK_F12} },
            {Keystroke.MissionControl, new List<KeyMapper.AppleVirtualKey>{ KeyMapper.AppleVirtualKey.kVK_Function, KeyMapper.AppleVirtualKey.kVK_F3} },
            {Keystroke.Launchpad, new List<KeyMapper.AppleVirtualKey>{ KeyMapper.AppleVirtualKey.kVK_Function, KeyMapper.AppleVirtualKey.kVK_F4} },
            {Keystroke.CtrlAltDel, new List<KeyMapper.AppleVirtualKey>{ KeyMapper.AppleVirtualKey.kVK_Control, KeyMapper.AppleVirtualKey.kVK_Option, KeyMapper.AppleVirtualKey.kVK_ForwardDelete} },
            {Keystroke.WindowsL, new List<KeyMapper.AppleVirtualKey>{ KeyMapper.AppleVirtualKey.kVK_Command, KeyMapper.AppleVirtualKey.kVK_ANSI_L} },
            {Keystroke.PrintScreen, new List<KeyMapper.AppleVirtualKey>{ KeyMapper.AppleVirtualKey.Prx_PrintScreen} },
            {Keystroke.AltPrintScreen, new List<KeyMapper.AppleVirtualKey>{ KeyMapper.AppleVirtualKey.kVK_Option, KeyMapper.AppleVirtualKey.Prx_PrintScreen} },
            {Keystroke.CapsLock, new List<KeyMapper.AppleVirtualKey>{ KeyMapper.AppleVirtualKey.kVK_CapsLock} },
            {Keystroke.NumLock, new List<KeyMapper.AppleVirtualKey>{ KeyMapper.AppleVirtualKey.Prx_NumLock} },
            {Keystroke.PauseBreak, new List<KeyMapper.AppleVirtualKey>{ KeyMapper.AppleVirtualKey.Prx_Pause} },
            {Keystroke.ScrollLock, new List<KeyMapper.AppleVirtualKey>{ KeyMapper.AppleVirtualKey.Prx_ScrollLock} },
            {Keystroke.CtrlCloseBracket, new List<KeyMapper.AppleVirtualKey>{ KeyMapper.AppleVirtualKey.kVK_Control, KeyMapper.AppleVirtualKey.kVK_ANSI_RightBracket} },
            {Keystroke.CtrlOpenBracket, new List<KeyMapper.AppleVirtualKey>{ KeyMapper.AppleVirtualKey.kVK_Control, KeyMapper.AppleVirtualKey.kVK_ANSI_LeftBracket} }
        };

        /// <summary>
        /// Set by MouseEntered and cleared by MouseExited; MouseMoved forwards positions and sets
        /// cursors only while it is true.
        /// </summary>
        private bool mouseInView;
        /// <summary>
        /// Cursor built from a blank 1x1 image with its hotspot at the origin, so the local pointer
        /// disappears and only the cursor drawn via Display.MoveCursor is seen.
        /// </summary>
        NSCursor PointCursor = new NSCursor(new NSImage(new CGSize(1f, 1f)), new CGPoint(0f, 0f));
        /// <summary>
        /// Non-null exactly while the repeating autoscroll timer is scheduled; DoAutoScroll also
        /// uses it to tell that autoscrolling is already in progress.
        /// </summary>
        NSTimer autoScrollTimer_ = null;
        /// <summary>
        /// Latest mouse event from DoAutoScroll; the timer callback replays it into Autoscroll on
        /// every tick.
        /// </summary>
        NSEvent autoScrollEvent_ = null;
        /// <summary>
        /// Upper limit on characters for sendTextAsKeystrokes; longer text is rejected whole, not
        /// truncated.
        /// </summary>
        public const int MAX_CLIPBOARDTEXTASKEYSTROKES = 1024;
        /// <summary>
        /// Offset added to view-local points to reach remote desktop coordinates; SetViewOrigin
        /// keeps this copy in step with the layer's.
        /// </summary>
        CGPoint viewOrigin;
        CGSize desktopSize;
        RCLayer rcLayer;
        KeyMapper keyMapper;
        /// <summary>
        /// Modifier flags seen at the previous FlagsChanged; diffed against the new flags to work
        /// out which modifier keys went up or down.
        /// </summary>
        NSEventModifierMask lastModifierMask;
        bool viewOnlyMode; // doesnt send events 
        /// <summary>
        /// Each drag flag is set only when a button-down was actually forwarded, and lets the
        /// matching button-up be sent even when released outside a monitor, so the remote button is
        /// not left held.
        /// </summary>
        bool leftDragging = false; // is user dragging with left mouse button in this window ?
        bool rightDragging = false; // is user dragging with right mouse button in this window ?
        bool otherDragging = false; // is user dragging with other mouse button in this window ?
        PrxGraphicsDisplayMac display; // display that contains remote control
        Proxy.Mono.Utility.PrxLog.InstanceLogger log;

        #region Constructors

        // Called when created from unmanaged code
        public RemoteControlConnectionView(CGRect FrameRect)
            : base(FrameRect)
        {
            // Every constructor runs Initialize, so the layer, tracking area and key mapper exist
            // whichever way the view is created.
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public RemoteControlConnectionView(NSCoder coder)
           : base(coder)
        {
            Initialize();
        }

        public RemoteControlConnectionView(NativeHandle handle)
           : base(handle)
        {
            Initialize();
        }
        /// <summary>
        /// rcLayer is not released here; it is disposed only when Display is set to null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        #endregion

        /// <summary>
        /// Setting a display hands it rcLayer as its drawing surface. Setting null disposes and
        /// clears rcLayer, after which SetViewOrigin, SetDesktopSize, ViewOnly and
        /// FitToWindow(false) would dereference null and must not be called.
        /// </summary>
        public PrxGraphicsDisplayMac Display
        {
            get
            {
                return display;
            }
            set
            {
                display = value;
                if (display != null)
                {
                    display.RCSurface = rcLayer;
                }
                else
                {
                    if (rcLayer != null)
                    {
                        rcLayer.Dispose();
                        rcLayer = null;
                    }
                }
            }
        }

        private NSTrackingArea trackingArea;

        public float ZoomScale
        {
            set
            {
            }
        }

        /// <summary>
        /// True sizes the view to the window's frame converted into this view's coordinate space
        /// and requests layout; false copies the layer's frame back onto the view. Both branches
        /// need Window or rcLayer to be non-null.
        /// </summary>
        public bool FitToWindow
        {
            set
            {
                if( value )
                {
                    this.Frame = this.ConvertRectFromView( this.Window.Frame, null);
                    this.NeedsLayout = true;
                }
                else
                {
                    this.Frame = rcLayer.Frame;
                }
            }
        }

        /// <summary>
        /// Stores the origin locally for point conversion and pushes it to the layer so drawing
        /// uses the same offset.
        /// </summary>
        public void SetViewOrigin( CGPoint pt )
        {
            viewOrigin = pt;
            rcLayer.ViewOrigin = pt;
        }

        /// <summary>
        /// Same split as SetViewOrigin: a local copy plus the layer's copy used for drawing.
        /// </summary>
        public void SetDesktopSize(CGSize sz )
        {
            desktopSize = sz;
            rcLayer.DesktopSize = sz;
        }

        #region Override Methods

        /// <summary>
        /// Builds the hosting layer, input tracking and key translation state that every event
        /// handler depends on.
        /// </summary>
        private void Initialize()
        {
            log = new Utility.PrxLog.InstanceLogger(
                Debug.Log, this );

            rcLayer = new RCLayer();

            // Initial layer frame only; FitToWindow(false) later copies whatever frame the layer
            // has back to the view.
            rcLayer.Frame = new CGRect(0, 0, 100, 100);
            // Assigning Layer before setting WantsLayer makes this a layer-hosting view, so AppKit
            // uses rcLayer as is instead of creating its own layer.
            this.Layer = rcLayer;
            this.WantsLayer = true;

            viewOnlyMode = false;
            leftDragging = false;
            rightDragging = false;
            otherDragging = false;

            // The empty rect is fine because InVisibleRect makes AppKit track the view's visible
            // rect itself, so the area needs no update on resize or scroll. ActiveInActiveApp
            // limits tracking to when the application is active.
            trackingArea = new NSTrackingArea(new CGRect(0, 0, 0, 0), NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.MouseMoved | NSTrackingAreaOptions.ActiveInActiveApp | NSTrackingAreaOptions.InVisibleRect, this, null);
            this.AddTrackingArea(trackingArea);

            keyMapper = new KeyMapper();

            // Seeds the modifier baseline with the real current flags, so the first FlagsChanged
            // diff does not report already-held modifiers as newly pressed.
            lastModifierMask = NSEvent.CurrentModifierFlags;
        }

        
        /// <summary>
        /// Covers the visible rect with the not-allowed cursor in view-only mode and with the blank
        /// PointCursor otherwise. AppKit calls this again after InvalidateCursorRectsForView.
        /// </summary>
        public override void ResetCursorRects()
        {
            if( viewOnlyMode )
            {
                AddCursorRect(VisibleRect(), NSCursor.OperationNotAllowedCursor);
            }
            else
            {
                AddCursorRect(VisibleRect(), this.PointCursor);
            }
        }

        // enable keyboard and other events to get down to us
        public override bool AcceptsFirstResponder()
        {
            return true;
        }

        /// <summary>
        /// Destination for all outgoing input; while it is null the mouse and key handlers send
        /// nothing. SendKeystroke, sendKey and sendTextAsKeystrokes do not check it, so it must be
        /// set before they are called.
        /// </summary>
        public OutboundManager OutboundManager { get; set; }

        //
        // Remote control options
        //
        public bool ViewOnly
        {
            get
            {
                return viewOnlyMode;
            }
            // Updates the local flag and the layer, then invalidates cursor rects so the cursor
            // switches at once. Needs Window to be non-null.
            set
            {
                viewOnlyMode = value;
                rcLayer.ViewOnlyMode = value;
                this.Window.InvalidateCursorRectsForView(this);
                ResetCursorRects();
            }
        }

        /// <summary>
        /// Entry is ignored while a modal window is up, so mouseInView stays false and moves are
        /// not forwarded beneath a modal dialog.
        /// </summary>
        public override void MouseEntered(NSEvent theEvent)
        {
            if (NSApplication.SharedApplication.ModalWindow == null)
            {
                mouseInView = true;
                this.Window.AcceptsMouseMovedEvents = true;
            }
        }

        /// <summary>
        /// Clears the flag unconditionally and turns off the window's mouse-moved events until the
        /// next MouseEntered.
        /// </summary>
        public override void MouseExited(NSEvent theEvent)
        {
            mouseInView = false;
            this.Window.AcceptsMouseMovedEvents = false;
        }

        /// <summary>
        /// Forwards only when both the outbound sink and the display exist; otherwise the event
        /// just goes to base.
        /// </summary>
        public override void MouseMoved(NSEvent theEvent)
        {
            if (OutboundManager != null && Display != null)
            {
                CGPoint pt = theEvent.LocationInWindow;
                // Two conversions are made: a view-local point to test against this view, and a
                // content-view point to test against the visible scroll area.
                CGPoint thisViewPt = this.ConvertPointFromView(pt, null);
                CGPoint windowPt = this.Window.ContentView.ConvertPointFromView(pt, null);
                bool thisViewContains = this.Frame.Contains(thisViewPt);
                // the height of contentsize varies with dev preferences in scrollers 
                // so we instead make a new rect that matches the width,height
                // of contentview
                NSScrollView contentView = (NSScrollView) this.Window.ContentView;
                // Keeps the content frame's origin but takes the scroll view's content size, so
                // the test area excludes the scrollers. The cast above requires the window's
                // content view to be an NSScrollView.
                CGRect contentRect = contentView.Frame;
                contentRect.Width = contentView.ContentSize.Width;
                contentRect.Height = contentView.ContentSize.Height;
                bool contentViewContains = contentRect.Contains(windowPt);

                bool InMonitor;
                // rcPoint is view-local with a top-left origin; InMonitor is false when the point
                // lies outside the view or outside every monitor.
                Point rcPoint = CalculateRCPoint(pt, out InMonitor);

                // set cursor to empty cursor if in cursor position mode
                // and appropriate in-window and in-monitor conditions hold
                if ( !viewOnlyMode && InMonitor && contentViewContains && mouseInView)
                {
                    // Forwarding branch: the local pointer is hidden and the point is made
                    // absolute. For example, view-local (120,40) with viewOrigin (1920,0) becomes
                    // (2040,40). The same point goes to the remote host and to the locally drawn
                    // cursor.
                    PointCursor.Set();
                    Point rcScaledPoint = new Point(
                        (int)Math.Round(rcPoint.X + viewOrigin.X),
                        (int)Math.Round(rcPoint.Y + viewOrigin.Y) );
                    OutboundManager.OnMouseMove(0, rcScaledPoint);
                    Display.MoveCursor(rcScaledPoint.X, rcScaledPoint.Y, false);
                }
                else
                {
                    // Over the view and inside the visible area, but off every monitor or in
                    // view-only mode, the not-allowed cursor shows. Anywhere else the arrow is
                    // restored.
                    if (thisViewContains && contentViewContains && mouseInView && 
                        (!InMonitor || viewOnlyMode))
                    {
                        NSCursor.OperationNotAllowedCursor.Set();
                        base.MouseMoved(theEvent);
                    }
                    else
                    {
                        NSCursor.ArrowCursor.Set();
                        base.MouseMoved(theEvent);
                    }
                }

                log.WriteInfo(Proxy.Mono.Utility.PrxLog.InstanceLogger.LOGMASK_EVENT,
                    "MouseMoved at ({0},{1}) event flags={2:x}, current flags ={3:x}",
                    pt.X, pt.Y, (int)theEvent.ModifierFlags,
                    (int)NSEvent.CurrentModifierFlags);

                // Runs after every qualifying move so that holding Shift near an edge can start
                // scrolling.
                this.DoAutoScroll(theEvent);

            }
            else
            {
                log.WriteInfo(Proxy.Mono.Utility.PrxLog.InstanceLogger.LOGMASK_EVENT,
                    "MouseMoved (calling base) at ({0},{1}) event flags={2}, current flags ={3}",
                    theEvent.LocationInWindow.X, theEvent.LocationInWindow.Y, 
                    theEvent.ModifierFlags, NSEvent.CurrentModifierFlags);
                base.MouseMoved(theEvent);
            }

        }

        // if a shift key is down & cursor near window borders scroll 
        private void DoAutoScroll(NSEvent theEvent)
        {
            

            // Autoscroll is attempted only while Shift is held at the moment of the event.
            if ((NSEvent.CurrentModifierFlags & NSEventModifierMask.ShiftKeyMask) != 0)
            {
                log.WriteInfo(Proxy.Mono.Utility.PrxLog.InstanceLogger.LOGMASK_EVENT,
                    "DoAutoScroll calling autoscroll on mouse event {4} with ({0},{1}) event flags={2:x}, current flags ={3:x}",
                    theEvent.LocationInWindow.X, theEvent.LocationInWindow.Y, (int)theEvent.ModifierFlags,
                    (int)NSEvent.CurrentModifierFlags, theEvent.Type);


                // quickly check to see if autoscrolling has been triggered
                if (autoScrollTimer_ != null || this.Autoscroll(theEvent))
                {
                    // When a timer is already running, the short-circuit skips Autoscroll here and
                    // the event is only stored for the next tick. Otherwise Autoscroll runs once,
                    // and a true result starts the timer below.
                    autoScrollEvent_ = theEvent;
                    log.WriteInfo(Proxy.Mono.Utility.PrxLog.InstanceLogger.LOGMASK_EVENT,
                        "DoAutoScroll memorizing event for timer callback");
                    if (autoScrollTimer_ == null)
                    {
                        // Every 0.1 seconds the timer replays the newest stored event while Shift
                        // is still held. Once Shift is released or Autoscroll returns false, the
                        // timer invalidates itself and clears the field, so a later shifted move
                        // can start a new one.
                        autoScrollTimer_ = NSTimer.CreateRepeatingScheduledTimer(.1, (NSTimer obj) =>
                        {
                            bool result = false;
                            if ((NSEvent.CurrentModifierFlags & NSEventModifierMask.ShiftKeyMask) != 0)
                            {
                                result = this.Autoscroll(autoScrollEvent_);
                                log.WriteInfo(Proxy.Mono.Utility.PrxLog.InstanceLogger.LOGMASK_EVENT,
                                    "DoAutoScroll called autoscroll on timer return {4} with ({0},{1}) event flags={2}, current flags ={3}",
                                    autoScrollEvent_.LocationInWindow.X, autoScrollEvent_.LocationInWindow.Y, autoScrollEvent_.ModifierFlags,
                                    NSEvent.CurrentModifierFlags, result);

                            }
                            if( !result)
                            {
                                // stop rescheduling autoscroll
                                log.WriteInfo(Proxy.Mono.Utility.PrxLog.InstanceLogger.LOGMASK_EVENT,
                                    "DoAutoScroll stopping timer");
                                autoScrollTimer_.Invalidate();
                                autoScrollTimer_ = null;
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the button handlers, this needs no Display and ignores mouseInView; it sends only
        /// when the point lies in a monitor and view-only is off.
        /// </summary>
        public override void ScrollWheel(NSEvent theEvent)
        {
            bool InMonitor;
            Point rcPoint = CalculateRCPoint(theEvent.LocationInWindow, out InMonitor);

            int delta = 0;

            if( theEvent.HasPreciseScrollingDeltas )
            {
                // Precise (trackpad-style) deltas are sent as they are, truncated toward zero, so
                // a delta of 0.6 sends 0.
                delta = (int)theEvent.ScrollingDeltaY;
            }
            else
            {
                // Line-based deltas are scaled by 1200: a ScrollingDeltaY of 1.0 sends 1200, and
                // 0.1 sends 120.
                delta = (int)(theEvent.ScrollingDeltaY * 1200);
            }
            if (!viewOnlyMode && InMonitor && OutboundManager != null)
            {
                Point rcScaledPoint = new Point(
                    (int)Math.Round(rcPoint.X + viewOrigin.X),
                    (int)Math.Round(rcPoint.Y + viewOrigin.Y) );
                OutboundManager.OnMouseWheel(0, rcScaledPoint, delta);
            }
        }

        /// <summary>
        /// Drag positions are forwarded without an InMonitor check, so a drag that leaves the
        /// monitor keeps moving the remote cursor. It also feeds DoAutoScroll, which lets
        /// Shift-drags scroll the view.
        /// </summary>
        public override void MouseDragged(NSEvent theEvent)
        {
            if (OutboundManager != null && Display != null)
            {
                CGPoint pt = theEvent.LocationInWindow;
                bool InMonitor;
                Point rcPoint = CalculateRCPoint(theEvent.LocationInWindow, out InMonitor);
                if (!viewOnlyMode)
                {
                    Point rcScaledPoint = new Point(
                        (int)Math.Round(rcPoint.X + viewOrigin.X),
                        (int)Math.Round(rcPoint.Y + viewOrigin.Y) );
                    OutboundManager.OnMouseMove(0, rcScaledPoint);
                    Display.MoveCursor(rcScaledPoint.X, rcScaledPoint.Y, false);
                }
                log.WriteInfo(Proxy.Mono.Utility.PrxLog.InstanceLogger.LOGMASK_EVENT, "MouseDragged at ({0},{1}) event flags={2:x}, current flags ={3:x}",
                    pt.X, pt.Y, (int)theEvent.ModifierFlags,
                    (int)NSEvent.CurrentModifierFlags);


                this.DoAutoScroll(theEvent);
            }
        }

        /// <summary>
        /// A press is forwarded only inside a monitor, and only then is leftDragging set for
        /// MouseUp.
        /// </summary>
        public override void MouseDown(NSEvent theEvent)
        {

            bool InMonitor;
            Point rcPoint = CalculateRCPoint(theEvent.LocationInWindow, out InMonitor);
            if (!viewOnlyMode && InMonitor && OutboundManager != null)
            {
                Point rcScaledPoint = new Point(
                    (int)Math.Round(rcPoint.X + viewOrigin.X),
                    (int)Math.Round(rcPoint.Y + viewOrigin.Y) );
                OutboundManager.OnLButtonDown(0, rcScaledPoint);
                leftDragging = true;
            }
        }

        /// <summary>
        /// The release is forwarded inside a monitor or when the press was forwarded. leftDragging
        /// is cleared in every case, view-only included.
        /// </summary>
        public override void MouseUp(NSEvent theEvent)
        {
            bool InMonitor;
            Point rcPoint = CalculateRCPoint(theEvent.LocationInWindow, out InMonitor);

            if (!viewOnlyMode)
            {
                if (InMonitor || leftDragging)
                {
                    if (OutboundManager != null)
                    {
                        Point rcScaledPoint = new Point(
                            (int)Math.Round(rcPoint.X + viewOrigin.X),
                            (int)Math.Round(rcPoint.Y + viewOrigin.Y) );
                        OutboundManager.OnLButtonUp(0, rcScaledPoint);
                    }
                }
            }
            leftDragging = false;
        }

        /// <summary>
        /// Same as MouseDragged but for the right button: no monitor check and no autoscroll.
        /// </summary>
        public override void RightMouseDragged(NSEvent theEvent)
        {
            bool InMonitor;
            Point rcPoint = CalculateRCPoint(theEvent.LocationInWindow, out InMonitor);

            if (!viewOnlyMode
                && OutboundManager != null && Display != null)
            {
                Point rcScaledPoint = new Point(
                    (int)Math.Round(rcPoint.X + viewOrigin.X),
                    (int)Math.Round(rcPoint.Y + viewOrigin.Y) );
                OutboundManager.OnMouseMove(0, rcScaledPoint);
                Display.MoveCursor(rcScaledPoint.X, rcScaledPoint.Y, false);
            }
        }

        /// <summary>
        /// Forwards a right press only inside a monitor and records that it did so in
        /// rightDragging.
        /// </summary>
        public override void RightMouseDown(NSEvent theEvent)
        {

            bool InMonitor;
            Point rcPoint = CalculateRCPoint(theEvent.LocationInWindow, out InMonitor);
            if (!viewOnlyMode && InMonitor && OutboundManager != null)
            {
                Point rcScaledPoint = new Point(
                    (int)Math.Round(rcPoint.X + viewOrigin.X),
                    (int)Math.Round(rcPoint.Y + viewOrigin.Y) );
                OutboundManager.OnRButtonDown(0, rcScaledPoint);
                rightDragging = true;
            }
        }

        /// <summary>
        /// Mirrors MouseUp: a release outside the monitor is still sent when the press was
        /// forwarded, and rightDragging is always cleared.
        /// </summary>
        public override void RightMouseUp(NSEvent theEvent)
        {
            bool InMonitor;
            Point rcPoint = CalculateRCPoint(theEvent.LocationInWindow, out InMonitor);

            if (!viewOnlyMode)
            {
                if (InMonitor || rightDragging)
                {
                    if (OutboundManager != null)
                    {
                        Point rcScaledPoint = new Point(
                            (int)Math.Round(rcPoint.X + viewOrigin.X),
                            (int)Math.Round(rcPoint.Y + viewOrigin.Y) );
                        OutboundManager.OnRButtonUp(0, rcScaledPoint);
                    }
                }
            }
            rightDragging = false;
        }

        //
        // For use with two-button mice only - not used for simulating third mouse button on Mac touchpads
        public override void OtherMouseDragged(NSEvent theEvent)
        {
            // AppKit numbers the middle button 2 (1 is the right button, sent as RightMouse*); it
            // is forwarded as the middle button and all other buttons are ignored.
            if (theEvent.ButtonNumber == 2)
            {
                // Mirrors RightMouseDragged for the middle button: the position is forwarded
                // without a monitor check.
                bool InMonitor;
                Point rcPoint = CalculateRCPoint(theEvent.LocationInWindow, out InMonitor);

                if (!viewOnlyMode
                    && OutboundManager != null && Display != null)
                {
                    Point rcScaledPoint = new Point(
                        (int)Math.Round(rcPoint.X + viewOrigin.X),
                        (int)Math.Round(rcPoint.Y + viewOrigin.Y) );
                    OutboundManager.OnMouseMove(0, rcScaledPoint);
                    Display.MoveCursor(rcScaledPoint.X, rcScaledPoint.Y, false);
                }
            }
        }

        //
        // For use with two-button mice only - not used for simulating third mouse button on Mac touchpads
        public override void OtherMouseDown(NSEvent theEvent)
        {
            // Only button 2 is forwarded, as a middle-button press, and only inside a monitor;
            // otherDragging records it.
            if (theEvent.ButtonNumber == 2)
            {
                bool InMonitor;
                Point rcPoint = CalculateRCPoint(theEvent.LocationInWindow, out InMonitor);
                if (!viewOnlyMode && InMonitor && OutboundManager != null)
                {
                    Point rcScaledPoint = new Point(
                        (int)Math.Round(rcPoint.X + viewOrigin.X),
                        (int)Math.Round(rcPoint.Y + viewOrigin.Y) );
                    OutboundManager.OnMButtonDown(0, rcScaledPoint);
                    otherDragging = true;
                }
            }
        }

        //
        // For use with two-button mice only - not used for simulating third mouse button on Mac touchpads
        public override void OtherMouseUp(NSEvent theEvent)
        {
            // otherDragging lets a middle release outside the monitor still reach the remote host.
            bool InMonitor;
            Point rcPoint = CalculateRCPoint(theEvent.LocationInWindow, out InMonitor);

            if (!viewOnlyMode)
            {
                if (InMonitor || otherDragging)
                {
                    if (OutboundManager != null)
                    {
                        if (theEvent.ButtonNumber == 2)
                        {
                            Point rcScaledPoint = new Point(
                                (int)Math.Round(rcPoint.X + viewOrigin.X),
                                (int)Math.Round(rcPoint.Y + viewOrigin.Y) );
                            OutboundManager.OnMButtonUp(0, rcScaledPoint);
                            // Only a button 2 release clears otherDragging, matching
                            // OtherMouseDown which only sets it for button 2.
                            otherDragging = false;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// AppKit also delivers auto-repeat presses through this method, and each one is forwarded
        /// as another key-down.
        /// </summary>
        public override void KeyDown(NSEvent theEvent)
        {
            if (!viewOnlyMode && OutboundManager != null)
            {
                 log.WriteInfo(0x200000UL,
                    "KEY DOWN: {0} {1:x}",
                    theEvent.Characters, theEvent.KeyCode);

                // Keys for which KeyMapper returns -1 for both codes are unmapped and dropped;
                // otherwise the Windows key code is cut to a byte and the scan code to a ushort.
                KeyInfo info = this.keyMapper.GetKeyInfoForAppleKeyCode((int)theEvent.KeyCode);
                if (info.ScanCode != -1 || info.WinKeyCode != -1)
                {
                    OutboundManager.OnKeyDown((byte)info.WinKeyCode, 1, (ushort)info.ScanCode);
                }
            }
        }

        public override void KeyUp(NSEvent theEvent)
        {
            if (!viewOnlyMode && OutboundManager != null)
            {
                
                log.WriteInfo(0x200000UL, 
                    "KEY UP: {0} {1:x}",
                    theEvent.Characters, theEvent.KeyCode);

                KeyInfo info = keyMapper.GetKeyInfoForAppleKeyCode((int)theEvent.KeyCode);
                if (info.ScanCode != -1 || info.WinKeyCode != -1)
                {
                    // Untrusted application produces an up event but no down event for this key
                    if (theEvent.KeyCode == (ushort)KeyMapper.AppleVirtualKey.kVK_Help &&
                        !ApplicationServices.IsProcessTrusted())
                    {
                        // Supplies the missing key-down just before the up, so the remote host
                        // sees a complete press.
                        OutboundManager.OnKeyDown((byte)info.WinKeyCode, 1, (ushort)info.ScanCode);
                    }

                    OutboundManager.OnKeyUp((byte)info.WinKeyCode, 1, (ushort)info.ScanCode);
                }
            }
        }

        /// <summary>
        /// Modifier keys reach this method instead of KeyDown or KeyUp, so modifier presses and
        /// releases are forwarded from here.
        /// </summary>
        public override void FlagsChanged(NSEvent theEvent)
        {
            if (!viewOnlyMode && OutboundManager != null)
            {
                Debug.Log.WriteInfo(Proxy.Mono.Utility.PrxLog.InstanceLogger.LOGMASK_EVENT, 
                    "FLAGS {0:x8}",
                    (uint)theEvent.ModifierFlags); // ModifierFlags is enum of uint 
                // Each flags change carrying the Fn key code, whether press or release, is sent as
                // one complete down/up tap rather than a held key.
                if (theEvent.KeyCode == (ushort)KeyMapper.AppleVirtualKey.kVK_Function)
                {
                    KeyInfo info = this.keyMapper.GetKeyInfoForAppleKeyCode((int)theEvent.KeyCode);
                    if (info.ScanCode != -1 || info.WinKeyCode != -1)
                    {
                        OutboundManager.OnKeyDown((byte)info.WinKeyCode, 1, (ushort)info.ScanCode);
                        OutboundManager.OnKeyUp((byte)info.WinKeyCode, 1, (ushort)info.ScanCode);
                    }
                }
                else
                {
                    // KeyMapper compares the previous and new masks and splits the changes into
                    // released and pressed keys. Releases are sent before presses, so a changed
                    // modifier set is cleared before the new one is applied.
                    keyMapper.GetModifierKeys(lastModifierMask, theEvent.ModifierFlags, out List<KeyInfo> upList, out List<KeyInfo> downList);
                    foreach( KeyInfo kInfo in upList )
                    {
                        OutboundManager.OnKeyUp((byte)kInfo.WinKeyCode, 1, (ushort)kInfo.ScanCode);
                    }
                    foreach( KeyInfo kInfo in downList )
                    {
                        OutboundManager.OnKeyDown((byte)kInfo.WinKeyCode, 1, (ushort)kInfo.ScanCode);
                    }
                }
            }
            // Updated even in view-only mode, so leaving view-only later does not diff against
            // stale flags.
            lastModifierMask = theEvent.ModifierFlags;
        }

        //
        // Send a keystroke to the remote host
        public void SendKeystroke(Keystroke Key)
        {
            // Unknown shortcuts send nothing. This path does not check viewOnlyMode.
            List<KeyMapper.AppleVirtualKey> keyList = null;

            if (keyboardShortcuts.ContainsKey(Key))
            {
                keyList = keyboardShortcuts[Key];

                if (keyList != null)
                {
                    // Send keys to keyboard in keyList order
                    foreach (KeyMapper.AppleVirtualKey appleKey in keyList)
                    {
                        // Unmapped keys are skipped, and the same check in the release loop keeps
                        // downs and ups paired.
                        KeyInfo info = keyMapper.GetKeyInfoForAppleKeyCode(appleKey);
                        if (info.ScanCode != -1 || info.WinKeyCode != -1)
                        {
                            OutboundManager.OnKeyDown((byte)info.WinKeyCode, 1, (ushort)info.ScanCode);
                        }
                    }

                    // Release keys from keyboard in keyList order
                    foreach (KeyMapper.AppleVirtualKey appleKey in keyList)
                    {
                        KeyInfo info = keyMapper.GetKeyInfoForAppleKeyCode(appleKey);
                        if (info.ScanCode != -1 || info.WinKeyCode != -1)
                        {
                            OutboundManager.OnKeyUp((byte)info.WinKeyCode, 1, (ushort)info.ScanCode);
                        }
                    }
                }
            }
        }

        //
        // Send a specific virtual key to the remote host
        public void sendKey(KeyMapper.AppleVirtualKey virtualKey, KeyMapper.KeyEventFlags flags)
        {
            // The KEYEVENTF_KEYUP bit selects a release; any other flags send a press. Unmapped
            // keys are dropped silently.
            KeyInfo info = keyMapper.GetKeyInfoForAppleKeyCode(virtualKey);
            if (info.ScanCode != -1 || info.WinKeyCode != -1)
            {
                if ((flags & KeyMapper.KeyEventFlags.KEYEVENTF_KEYUP) != 0)
                {
                    OutboundManager.OnKeyUp((byte)info.WinKeyCode, 1, (ushort)info.ScanCode);
                }
                else
                {
                    OutboundManager.OnKeyDown((byte)info.WinKeyCode, 1, (ushort)info.ScanCode);
                }
            }
        }

        /// <summary>
        /// Packs the Apple key code into the low byte and sets 0x0100 when KeyMapper reports shift
        /// state 2. Only the value 2 sets the bit; any other shift state leaves the high byte
        /// clear. A key code that casts to 0xFFFF passes through unchanged and is what
        /// sendTextAsKeystrokes treats as unmappable.
        /// </summary>
        private ushort VkKeyScan(KeyMapper mapper, char ch)
        {
            ushort virtualAndShift;
            Tuple<KeyMapper.AppleVirtualKey, ushort> virtualKeyAndShift = mapper.GetAppleKeyCodeForChar(ch);

            virtualAndShift = (ushort)virtualKeyAndShift.Item1;
            if (virtualKeyAndShift.Item2 == 2)         // saw shifted state == 2 for char @ 
            {
                virtualAndShift = (ushort)(virtualAndShift | 0x0100);
            }
            return (virtualAndShift);
        }


        /// <summary>
        /// Null, empty or over-length text returns without sending anything. Shift is tracked
        /// across characters so a run of shifted characters shares one Shift press. For example,
        /// "AB" sends Shift down, A down/up, B down/up, then Shift up.
        /// </summary>
        public void sendTextAsKeystrokes(String Text)
        {
            if ((Text == null) || (Text.Length == 0) || (Text.Length > MAX_CLIPBOARDTEXTASKEYSTROKES))
            {
                return;
            }


            KeyMapper mapper;
            ushort virtualAndShift;
            byte vKey, shiftState;
            bool ShiftKeyDown = false;

            // Uses a fresh KeyMapper for character lookups instead of the view's keyMapper field.
            mapper = new KeyMapper();

            foreach (char ch in Text)
            {
                virtualAndShift = VkKeyScan(mapper, ch);

                if (virtualAndShift == 0xffff)
                {
                    // Characters under 256 with no key are typed as Option plus four numpad digits
                    // of their decimal code. Shift is lifted around the sequence and pressed again
                    // afterwards, so the running Shift state stays correct.
                    if ((int)ch < 256)
                    {
                        if (ShiftKeyDown)
                        {
                            sendKey(KeyMapper.AppleVirtualKey.kVK_Shift, KeyMapper.KeyEventFlags.KEYEVENTF_KEYUP);
                        }

                        // Width 4 with the 0000 format always yields exactly four digits, for
                        // example 233 becomes "0233". Each digit then indexes NumPadKeys through
                        // str[i] - '0'.
                        String str = String.Format("{0,4:0000}", (byte)ch);
                        sendKey(KeyMapper.AppleVirtualKey.kVK_Option, 0);
                        for (int i = 0; i < 4; i++)
                        {
                            sendKey(KeyMapper.NumPadKeys[str[i] - '0'], 0);
                            sendKey(KeyMapper.NumPadKeys[str[i] - '0'], KeyMapper.KeyEventFlags.KEYEVENTF_KEYUP);
                        }
                        sendKey(KeyMapper.AppleVirtualKey.kVK_Option, KeyMapper.KeyEventFlags.KEYEVENTF_KEYUP);

                        if (ShiftKeyDown)
                        {
                            sendKey(KeyMapper.AppleVirtualKey.kVK_Shift, 0);
                        }
                    }
                }
                else
                {
                    // Bit 0 of the high byte is the Shift flag that VkKeyScan sets with 0x0100.
                    // Shift is pressed or released only when the needed state differs from the
                    // current one.
                    shiftState = (byte)KeyMapper.HiByte(virtualAndShift);

                    if ((shiftState & 1) != 0)
                    {
                        if (!ShiftKeyDown)
                        {
                            sendKey(KeyMapper.AppleVirtualKey.kVK_Shift, 0);
                            ShiftKeyDown = true;
                        }
                    }
                    else
                    {
                        if (ShiftKeyDown)
                        {
                            sendKey(KeyMapper.AppleVirtualKey.kVK_Shift, KeyMapper.KeyEventFlags.KEYEVENTF_KEYUP);
                            ShiftKeyDown = false;
                        }
                    }
                }

                // The low byte is taken as the Apple key code and sent as a press followed by a
                // release.
                vKey = (byte)KeyMapper.LoByte(virtualAndShift);
                sendKey((KeyMapper.AppleVirtualKey)vKey, 0);
                sendKey((KeyMapper.AppleVirtualKey)vKey, KeyMapper.KeyEventFlags.KEYEVENTF_KEYUP);
            }
            // always release shift key after any input
            if (ShiftKeyDown)
            {
                // Leaves the remote Shift released after the last character, so the text cannot
                // leave it held.
                sendKey(KeyMapper.AppleVirtualKey.kVK_Shift, KeyMapper.KeyEventFlags.KEYEVENTF_KEYUP);
                ShiftKeyDown = false;
            }
        }
    #endregion

    /// <summary>
    /// Returns a view-local point with a top-left origin; callers add viewOrigin themselves. The
    /// bounds tests are inclusive, so a y of 0 or of the full frame height still counts as inside.
    /// When y falls outside, it is left unflipped and InMonitor is false.
    /// </summary>
    private Point CalculateRCPoint(CGPoint Point, out bool InMonitor)
        {
            // convert point wrt this view
            CGPoint newPoint = this.ConvertPointFromView(Point, null);

            InMonitor = true;
            // y coordinates on mac are opposite that of normal coordinates 
            // as they count from the bottom left of the view vs the top left
            // So y needs to be flipped
            if (newPoint.Y < 0)
            {
                InMonitor = false;
            }
            else if (newPoint.Y > this.Frame.Height)
            {
                InMonitor = false;
            }
            else
            {
                // Flip example: with a frame height of 800, a view y of 200 becomes 600 measured
                // from the top.
                newPoint.Y = this.Frame.Height - newPoint.Y;
            }

            if (newPoint.X < 0)
            {
                InMonitor = false;
            }
            else if (newPoint.X > this.Frame.Width)
            {
                InMonitor = false;
            }

            if (InMonitor)
            {
                // The monitor test uses rounded absolute desktop coordinates, the same rounding
                // and offset the handlers apply before forwarding.
                CGPoint rcPt = new CGPoint((float)Math.Round(newPoint.X), (float)Math.Round(newPoint.Y));

                // y, x are reported wrt desktop selection rect 
                // not entire desktop, so add origin which is always
                // 0,0 for each display
                rcPt.X = rcPt.X + viewOrigin.X;
                rcPt.Y = rcPt.Y + viewOrigin.Y;
                // Hit-test the absolute desktop point against the display's monitors, so a point
                // inside the view can still be out of monitor. Once the display is gone (the
                // session closed) there are no monitors.
                InMonitor = display != null && display.PointInMonitor(rcPt);
            }
            // The value is rounded but not clamped, so an out-of-view point comes back with
            // coordinates outside the view.
            return new Point((int)Math.Round(newPoint.X), (int)Math.Round(newPoint.Y));
        }

        /// <summary>
        /// Detaches mouse tracking and drops cursor rects before teardown; Window must still be set
        /// when this runs.
        /// </summary>
        public void Cleanup()
        {
            if (trackingArea != null)
            {
                this.RemoveTrackingArea(trackingArea);
            }
            this.Window.InvalidateCursorRectsForView(this);
        }

    }

   
}
