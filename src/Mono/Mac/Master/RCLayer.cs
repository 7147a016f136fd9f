/*
 * Shows a remote desktop and a remote pointer in a Core Animation layer. Callers hand over an
 * offscreen bitmap holding the whole desktop. They then report changed regions through
 * RenderDisplay and pointer moves or shape changes through SetPointer. Both only mark layer areas
 * dirty, flipping top-down desktop Y values against DesktopSize.Height. Core Animation later calls
 * DrawInContext, which copies the matching desktop slice shifted by ViewOrigin and paints the
 * pointer on top, with pointer state shared under a lock on the layer itself.
 */
using System;
using System.Collections.Generic;
using CoreGraphics;
using CoreAnimation;
using static Proxy.Debug;
using AppKit;

namespace Proxy.Mono.Mac.Master
{
	public class RCLayer : CALayer, IRemoteControlSurface
	{
		public RCLayer()
		{
			cursorImageNoMask = null;
			maskImage = null;
			blackImage = null;

			pointerFrame = CGRect.Empty;
			viewOrigin = new CGPoint(0, 0);
		}

		public bool ViewOnlyMode { get; set; }

		public CGPoint ViewOrigin
		{
			get { return viewOrigin; }
			set { viewOrigin = value; }
		}

		public CGSize DesktopSize
		{
			get { return desktopSize; }
			set { desktopSize = value; }
		}

		/// <summary>
		/// Only blackImage is created by this class; the cursor and mask images come from
		/// SetPointer's caller and are left alone here.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (blackImage != null)
			{
				blackImage.Dispose();
				blackImage = null;
			}

			base.Dispose(disposing);
		}

		public override void DrawInContext(CGContext context)
		{
			if (offscreen == null)
				return;

			using (CGImage desktop = offscreen.ToImage())
			{
				if (desktop == null)
					return;

				var clipBox = context.GetClipBoundingBox();

				// Flips the clip box into top-down desktop rows: with a desktop height of 800 and
				// a clip box at Y 100, height 50, the slice starts at row 650 before ViewOrigin is
				// added.
				CGRect screenCoordinates = new CGRect(clipBox.X, DesktopSize.Height - clipBox.Y - clipBox.Height, clipBox.Width, clipBox.Height);
				screenCoordinates.X += viewOrigin.X;
				screenCoordinates.Y += viewOrigin.Y;

				using (CGImage cropped = desktop.WithImageInRect(screenCoordinates))
				{

					if (cropped == null)
						return;

					// Copy replaces the layer pixels outright, so stale pointer pixels in the
					// dirty area are wiped.
					context.SetBlendMode(CGBlendMode.Copy);
					context.DrawImage(clipBox, cropped);

					// SetPointer replaces the pointer images, and disposes the black one, under this lock.
					lock (this)
					if (cursorImageNoMask != null && pointerFrame != CGRect.Empty)
					{
						CGRect r = pointerFrame;
						r.X -= viewOrigin.X;
						r.Y += viewOrigin.Y;
						context.SetBlendMode(CGBlendMode.Normal);

						// The pointer is drawn in two passes: an opaque black copy of the cursor,
						// cut out by the mask, darkens its footprint, then the cursor is drawn
						// with Difference blending, making each channel the absolute difference
						// from what lies below.
						using (CGImage masked = blackImage?.WithMask(maskImage))
						{
							if (masked != null)
							{
								context.DrawImage(r, masked);
							}
						}

						context.SetBlendMode(CGBlendMode.Difference);
						context.DrawImage(r, cursorImageNoMask);
					}
				}
			}
		}

		public void SetOffscreenContext(CGBitmapContext OffscreenContext)
		{
			// Swapping the source invalidates the whole layer frame so the next draw reads from
			// the new bitmap.
			lock (this)
			{
				this.offscreen = OffscreenContext;
				InternalRender(Frame);
			}
		}

		public CGBitmapContext GetOffscreenContext()
		{
			return this.offscreen;
		}

		public void SetPointer(CGPoint NewPointerPosition, bool FlagSameAsMaster,
			CGImage MaskImage, CGImage CursorImage, int HotX, int HotY)
		{

			// Only Y is flipped; X is left alone so a float.MaxValue sentinel still reaches
			// UpdatePosition unchanged.
			NewPointerPosition = new CGPoint(NewPointerPosition.X, desktopSize.Height - NewPointerPosition.Y);

			lock (this)
			{
				// A null CursorImage keeps the current shape, mask and black image and just moves
				// the pointer.
				if (CursorImage != null)
				{
					this.cursorImageNoMask = CursorImage;
					this.maskImage = MaskImage;

					GenerateBlackImage();
				}

				// Nothing is invalidated until both a cursor and a mask have arrived. Marking the
				// old and new rectangles dirty lets the desktop cover the old pointer and the
				// pointer be drawn anew.
				if ((cursorImageNoMask != null) && (maskImage != null))
				{
					CGRect oldFrame = pointerFrame;

					// Turn animations off since we are directly responding to
					// a WebSocket async event.  Without this, the Image
					// is sometimes not updated in a very timely matter.
					CATransaction.Begin();
					CATransaction.DisableActions = true;

					oldFrame.X -= viewOrigin.X;
					oldFrame.Y += viewOrigin.Y;
					InternalRender(oldFrame);

					UpdatePosition(NewPointerPosition, FlagSameAsMaster, HotX, HotY);

					CGRect newFrame = pointerFrame;

					newFrame.X -= viewOrigin.X;
					newFrame.Y += viewOrigin.Y;
					InternalRender(newFrame);

					CATransaction.Commit();
					CATransaction.Flush();
				}
			}
		}

		public void RenderDisplay(List<CGRect> ChangedRegions)
		{
			lock (this)
			{
				// Turn animations off since we are directly responding to
				// a WebSocket async event.  Without this, the Image
				// is sometimes not updated in a very timely matter.
				CATransaction.Begin();
				CATransaction.DisableActions = true;

				// With a desktop height of 800, a region at Y 10 and height 20 marks layer Y 770
				// dirty.
				foreach (CGRect bounds in ChangedRegions)
				{
					CGRect screenCoordinates = new CGRect(bounds.X, desktopSize.Height - bounds.Y - bounds.Height,
						bounds.Width, bounds.Height);

					base.SetNeedsDisplayInRect(screenCoordinates);
				}

				CATransaction.Commit();
				CATransaction.Flush();
			}
		}

		public CGPoint CurrentPointerPosition
		{
			get
			{
				CGPoint p;
				lock (this)
				{
					// This is the frame origin, not the hot spot, so it is offset from the
					// reported position by the hot point and cursor height.
					p = pointerFrame.Location;
					// Convert back to top-down coordinates using the desktop height, reversing the
					// flip done when the pointer was set.
					p = new CGPoint(p.X, desktopSize.Height - p.Y);
				}
				return p;
			}
		}

		private void InternalRender(CGRect RectInDeviceSpace)
		{
			base.SetNeedsDisplayInRect(RectInDeviceSpace);
		}

		private void UpdatePosition(CGPoint NewPointerPosition, bool FlagSameAsMaster, int HotX, int HotY)
		{
			// HotX of -1 keeps the previous hot point. Example: flipped position (100, 700), hot
			// point (3, 5) and a 16x16 cursor give a frame at (97, 689).
			if (FlagSameAsMaster == false || ViewOnlyMode || this.pointerFrame == CGRect.Empty)
			{
				if (HotX != -1)
					this.pointerHotPoint = new CGPoint(HotX, HotY);

				if ((NewPointerPosition.X != float.MaxValue) && (cursorImageNoMask != null))
					this.pointerFrame = new CGRect(NewPointerPosition.X - this.pointerHotPoint.X,
						NewPointerPosition.Y - (nfloat)cursorImageNoMask.Height + this.pointerHotPoint.Y,
						cursorImageNoMask.Width, cursorImageNoMask.Height);

				Log.WriteDebug(0x200000uL, "UpdatePosition: NewPointerPosition: {0},{1} (view frame moved to: {2},{3}) hot={4},{5}",
					NewPointerPosition.X, NewPointerPosition.Y, pointerFrame.X, pointerFrame.Y, pointerHotPoint.X, pointerHotPoint.Y);
			}
			else
			{
				// Relative position already has the pointer position updated.
				// We are only updating the image shape here
				CGPoint oldHotPoint = pointerHotPoint;

				if (HotX != -1)
					this.pointerHotPoint = new CGPoint(HotX, HotY);

				if ((pointerFrame.X != float.MaxValue) && (cursorImageNoMask != null))
					this.pointerFrame = new CGRect(new CGPoint(
						pointerFrame.X + (oldHotPoint.X - pointerHotPoint.X),
						pointerFrame.Y - (oldHotPoint.Y - pointerHotPoint.Y)),
						new CGSize(cursorImageNoMask.Width, cursorImageNoMask.Height));

				Log.WriteDebug(0x200000uL, "UpdatePosition: Image update only [ NewPointerPosition: {0},{1} (view frame: {2},{3})",
					NewPointerPosition.X, NewPointerPosition.Y, pointerFrame.X, pointerFrame.Y);
			}
		}

		/// <summary>
		/// Builds an opaque black bitmap the size of the cursor, disposing the previous one first;
		/// SetPointer calls it while holding the lock that DrawInContext also takes.
		/// </summary>
		void GenerateBlackImage()
		{
			if (blackImage != null)
			{
				blackImage.Dispose();
				blackImage = null;
			}

			if (cursorImageNoMask != null)
			{
				using (CGBitmapContext context = new CGBitmapContext(null,
					cursorImageNoMask.Width, cursorImageNoMask.Height,
					8, 0, CGColorSpace.CreateDeviceRGB(), CGImageAlphaInfo.PremultipliedLast))
				{
					context.SetFillColor(0, 0, 0, 1);
					context.FillRect(new CGRect(0, 0, cursorImageNoMask.Width, cursorImageNoMask.Height));

					blackImage = context.ToImage();
				}
			}
		}

		CGImage blackImage;

		CGBitmapContext offscreen;

		CGImage cursorImageNoMask, maskImage;
		CGPoint pointerHotPoint;
		CGRect pointerFrame;

		CGPoint viewOrigin;
		CGSize desktopSize;
	}
}
