/*
 * Builds the outline and bitmaps of a vertical strip of tabs that juts out from the right edge of
 * a rounded panel, and turns taps on that strip into tab selection or one-slot scrolling.
 * SetupTabs fills the tab list. GetMainTabAreaPath draws the panel with only the selected tab
 * attached and refills HitRects. Both image methods and GetTabIconInfo read icon positions from
 * those hit rects, so GetMainTabAreaPath(true) has to run before any icon is placed. curTabOffSet
 * counts scrolled slots and CurrentTabIndex is the selected tab; scroll changes move both
 * together, and callbacks supplied by the owner redraw, refresh and scroll.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using BrataTia;

namespace BeldaRex
{
	public class ZuMainTabHelper
	{
		/// <summary>
		/// Neither is null-checked: SetupGraphics runs from SetupTabs(true), and UpdateCurrentView
		/// runs whenever a tap or an assignment to CurrentTab changes the selection.
		/// </summary>
		public Action SetupGraphics;
		public Action<bool> UpdateCurrentView;

		public enum TabType
		{
			Camera,
			Sound,
			Titles,
			Chroma,
			Drawing
		}

		private int _curTabIndex;
		private bool flipped;

		private List<TabType> Tabs;

		private RectangleF Bounds;

		const int TABSP = 10;
		/// <summary>
		/// TH is one tab's height; TabYIncrement below equals TH + TABSP, the pitch from one tab
		/// slot to the next, and every slot, snap and scroll step uses it.
		/// </summary>
		public const int TH = 53;
		const int TTRIM = 25;
		const int TFW = 18;
		const int TRW = 24;
		const int BTRIM = 10;

		const int ExpandedHeight = 310;

		public const int MW = 312;

		const int TabYIncrement = 63;

		private RectangleF flippedTabRect = new RectangleF(54, 14 + 0, MW - 20, 320);

		private RectangleF defaultTabRect = new RectangleF(14 + 0, 14 + 0, MW - 20, 320);

		public RectangleF FlippedTabRect
		{
			get { return flippedTabRect; }
		}

		public RectangleF DefaultTabRect
		{
			get { return defaultTabRect; }
		}

		const int CRS = 20;
		private int TabsYOff = 15;

		public const int TabsTopH = 0;

		/// <summary>
		/// Top y of a slot before TabsYOff is added: slot 0 gives 28, slot 2 gives 154, and slot -1
		/// gives -35.
		/// </summary>
		private static int TabTopY(int tab)
		{
			return 3 + TabYIncrement * tab + TTRIM;
		}

		const int SLP = 3;

		/// <summary>
		/// Three slots show at once, so with five tabs curTabOffSet can scroll from 0 to 2.
		/// </summary>
		private int numVisibleTabs = 3;

		private int curTabOffSet = 0;

		public int totalNumTabs
		{
			get
			{
				if (Tabs != null)
				{
					return Tabs.Count;
				}
				else
				{
					return 0;
				}
			}
		}

		public int CurrentTabIndex
		{
			get { return _curTabIndex; }
			set
			{
				_curTabIndex = value;
			}
		}

		public bool FlippedHorizontally
		{
			get
			{
				return flipped;
			}
			set
			{
				flipped = value;
			}
		}

		public TabType CurrentTab
		{
			get
			{
				// An index outside the list, which scrolling can produce, is reset to 0 here, so
				// reading CurrentTab can also change CurrentTabIndex.
				if (CurrentTabIndex >= Tabs.Count || CurrentTabIndex < 0) CurrentTabIndex = 0;

				if (CurrentTabIndex < Tabs.Count && CurrentTabIndex >= 0)
				{
					return Tabs[CurrentTabIndex];
				}
				return TabType.Camera;
			}
			set
			{
				// Selects the first slot holding the value; a tab type not in the list leaves the
				// selection unchanged and sends no update.
				for (int a = 0; a < Tabs.Count; a++)
				{
					if (Tabs[a] == value)
					{
						CurrentTabIndex = a;
						UpdateCurrentView(true);
						return;
					}
				}
			}
		}

		/// <summary>
		/// R2 is twice R, so the R * 2 arc boxes at the top and the R2 boxes at the bottom are the
		/// same size.
		/// </summary>
		private int R = 20;
		private int R2 = 40;

		public ZuMainTabHelper(RectangleF bounds)
		{
			Bounds = bounds;
			
			SetupTabs(false);
		}

		public void SetupTabs(bool refresh)
		{
			// The list is rebuilt each call: three tabs always, Chroma and Drawing for any product
			// other than Original, and the selection returns to the first tab.
			Tabs = new List<TabType>();
			Tabs.Add(TabType.Camera);
			Tabs.Add(TabType.Sound);
			Tabs.Add(TabType.Titles);
			if (ZuRegistration.Product != procRA.ProductType.Original)
			{
				Tabs.Add(TabType.Chroma);
				Tabs.Add(TabType.Drawing);
			}
			CurrentTabIndex = 0;

			// The constructor passes false, so SetupGraphics need not be assigned until a later
			// refresh.
			if (refresh) SetupGraphics();
		}

		public ZuPath GetUnselectedTabsPath()
		{
			// Starts on the right edge 3 above slot 0; each tab adds a slanted line out to MW +
			// TFW, a 160-degree arc for the rounded end and a slanted line back, so its base on
			// the edge is SLP longer at each end than its outer side.
			ZuPath path = new ZuPath(new PointF(MW, TabTopY(0) - 3 + TabsYOff));
			
			for (int a = 0; a < totalNumTabs; a++)
			{
				path.AddLine(MW, TabTopY(a) - SLP + TabsYOff, MW + TFW, TabTopY(a) + TabsYOff);
				path.AddArc(MW - TFW / 2, TabTopY(a) + TabsYOff, TRW * 2, TH, 280, 160);
				path.AddLine(MW + TFW, TabTopY(a) + TH + TabsYOff, MW, TabTopY(a) + TH + SLP + TabsYOff);
			}

			path.CloseFigure();

			return path;
		}

        public ZuImage GetUnselectedTabsImage(SizeF size, double topYOff, double bottomYOff, bool flipH)
		{
			// A zero or negative size yields no image rather than an empty context.
			if (size.Width <= 0 || size.Height <= 0)
			{
				return null;
			}

			// The bitmap has RetinaScale pixels per unit; after the scale all drawing uses
			// unscaled units, and the translate plus y scale of -1 puts the origin at the bottom
			// with y growing upward.
			var context = BrataTiaContext.ForImage((int)size.Width * Zu3DProject.RetinaScale, (int)size.Height * Zu3DProject.RetinaScale);
			context.ScaleTransform(Zu3DProject.RetinaScale, Zu3DProject.RetinaScale);

			context.TranslateTransform(0, size.Height);
			context.ScaleTransform(1, -1);

			if (flipH)
			{
				context.TranslateTransform(size.Width, 0);
				context.ScaleTransform(-1, 1);
			}

			// TabTopY(4) = 280, plus 53 + 3 + 15 + 20 + 20, gives 391; contW is 312 + 24 + 18 =
			// 354.
			int contH = TabTopY(numVisibleTabs + 1) + TH + SLP + TabsYOff + CRS + R;
			int contW = MW + TRW + TFW;

			var unselectedTabsPath = GetUnselectedTabsPath();
			ZUPathEffects tabedges = new ZUPathEffects(unselectedTabsPath, context, new RectangleF(0, 0, contW, contH));
			tabedges.FillGradient(new ZuColor((byte)235, (byte)235, (byte)235), new ZuColor((byte)147, (byte)147, (byte)147));

			tabedges.DrawInnerGlow(ZuColor.Black, 12);

			// The same mirror applied again maps each x back to itself, so the icons are drawn
			// unreversed while the shape stays mirrored.
			if (flipH)
			{
				context.TranslateTransform(size.Width, 0);
				context.ScaleTransform(-1, 1);
			}

			// Icon positions come from hitRects, so GetMainTabAreaPath(true) must already have
			// filled them.
			for (int a = 0; a < totalNumTabs; a++)
			{
				DrawTabIcon(context, a);
			}

			// Two fades from the GUI background colour to transparent, 33 units deep, soften the
			// top and bottom edges; topYOff and bottomYOff move them vertically.
			context.DrawLinearGradient(ZuColor.DefaultGUIBackgroundColor, ZuColor.Transparent,
									   new PointF(Bounds.X, Bounds.Height + topYOff - 20),
									   new PointF(Bounds.X, Bounds.Height - 53 + topYOff), false);

			context.DrawLinearGradient(ZuColor.DefaultGUIBackgroundColor, ZuColor.Transparent,
									   new PointF(Bounds.X, Bounds.Y + bottomYOff),
									   new PointF(Bounds.X, Bounds.Y + 53 + bottomYOff), false);

			var img = context.UnderLyingImage;
			context.Dispose();

			return img;
		}

		public SizeF GetTabsScrollContentSize()
		{
			// Adds one tab plus CRS for each tab beyond the visible slots: five tabs give
			// Bounds.Height + 73 × 2 + 15 - 25 - 10 = Bounds.Height + 126, three give
			// Bounds.Height - 20.
			return new SizeF(Bounds.Width, Bounds.Height + (TH + CRS) * (totalNumTabs - numVisibleTabs) + TabsYOff - TTRIM - 10);
		}

		private void DrawTabIcon(BrataTiaContext context, int index)
		{
			if (index >= Tabs.Count) return;

			RectangleF tabIconRect;
			ZuImage iconImage;
			string tabName;
			GetTabIconInfo(index, out tabIconRect, out iconImage, out tabName);

			DrawTabIcon(context, iconImage, tabIconRect);
		}

		public List<HitTabInfo> HitRects
		{
			get
			{
				return hitRects;
			}
		}

		public int CurTabOffSet
		{
			get
			{
				return curTabOffSet;
			}
		}

		private List<HitTabInfo> hitRects = new List<HitTabInfo>();
		
		/// <summary>
		/// VisibleIndex holds the loop value from GetMainTabAreaPath, which starts at -1, so
		/// hitRects[i] describes slot i - 1.
		/// </summary>
		public class HitTabInfo
		{
			public int VisibleIndex;
			public RectangleF hitRect;

			public HitTabInfo(int visIndex, RectangleF hitRect)
			{
				VisibleIndex = visIndex;
				this.hitRect = hitRect;
			}
		}

		public void GetTabIconInfo(int tabIndex, out RectangleF destRect, out ZuImage iconImage, out string name)
		{
			iconImage = null;

			Point posOffset = Point.Empty;

			destRect = RectangleF.Empty;

			name = null;

			// An index past the list leaves an empty rect, no image and no name.
			if (tabIndex >= Tabs.Count) return;

			TabType tab = Tabs[tabIndex];

			// Every tab except Camera is nudged down: 4 units for Sound and Titles, 6 for Chroma
			// and Drawing.
			switch (tab)
			{
				case TabType.Camera:
					iconImage = LocalizeTools.CaptureTabBtn;
					break;
				case TabType.Sound:
					iconImage = LocalizeTools.SndTabBtn;
					posOffset = new Point(0, -2 + 6);
					break;
				case TabType.Titles:
					iconImage = LocalizeTools.TitlesTabBtn;
					posOffset = new Point(0, -2 + 6);
					break;
				case TabType.Chroma:
					iconImage = LocalizeTools.BlueScreenTab;
					posOffset = new Point(0, -2 + 8);
					break;
				case TabType.Drawing:
					iconImage = LocalizeTools.DrawingTab;
					posOffset = new Point(0, -2 + 8);
					break;
			}

			if (iconImage != null)
			{
				// Centres the icon in the hit rect of the same slot, entry tabIndex + 1 because
				// entries start at -1, then shifts it 5 left and TTRIM plus the nudge down, 29 for
				// Sound.
				destRect = CentredRect(hitRects[tabIndex + 1].hitRect, iconImage.RetinaSize, new PointF(-5 + posOffset.X, TTRIM + posOffset.Y));
			}

			// Gives names such as tabSound, set even when no icon was found.
			name = "tab" + tab;
		}

		private void DrawTabIcon(BrataTiaContext context, ZuImage img, RectangleF destRect)
		{
			context.SaveState();

			// Reflects about the line y = destRect.Y, undoing the context's inverted y axis so the
			// image is upright; SaveState and RestoreState keep the reflection from reaching later
			// drawing.
			context.TranslateTransform(0, destRect.Y);
			context.ScaleTransform(1, -1);
			context.TranslateTransform(0, -destRect.Y);

			context.DrawImage(img, destRect, false, true);

			context.RestoreState();
		}

		public double DesiredYFromActual(double y)
		{
			// Snaps y to the nearest multiple of the pitch: 100 / 63 ≈ 1.59 rounds to 2, giving
			// 126; exact midpoints round to the even count.
			return ((int)Math.Round(y / TabYIncrement, 0)) * TabYIncrement;
		}

		public double ReactToUserScrollingUnselectedTabs(double newYLoc)
		{
			int newOffSet = (int)Math.Round(newYLoc / TabYIncrement, 0);
			double desiredYFromActual = newOffSet * TabYIncrement;
			int oldOffSet = curTabOffSet;

			curTabOffSet = newOffSet;
			// Moving the selection by the change in offset keeps it in the same visible slot:
			// offset 0 to 1 moves index 2 to 3.
			CurrentTabIndex += (curTabOffSet - oldOffSet);

			return desiredYFromActual;
		}

        public ZuPath GetMainTabAreaPath(bool drawTabs)
		{
			ZuPath path = new ZuPath();

			int miny = 0;
			int minx = 0;

			// With three visible slots, TabTopY(2) = 154 plus 53 + 3 + 15 + 20 + 13 puts the panel
			// bottom at 258.
			int containerBottom = TabTopY(numVisibleTabs - 1) + TH + SLP + TabsYOff + CRS + 13;

			path.AddArc(minx + 0, miny, R * 2, R * 2, 180, 90);
			path.AddArc(minx + MW - R2, miny, R * 2, R * 2, 270, 90);
			path.AddLine(MW, TabsYOff, MW, TabsYOff + TabTopY(0) - 3);

			if (drawTabs)
			{
				// Hit rects are rebuilt on each drawTabs call, one per slot from -1 to the last
				// tab, so slots outside the visible range are tappable too.
				HitRects.Clear();
				for (int a = -1; a < totalNumTabs; a++)
				{
					// Only the selected tab, when it sits in a visible slot, joins the outline:
					// offset 1 and index 2 put it in slot 1.
					if (a >= 0 && a < numVisibleTabs && a + curTabOffSet == CurrentTabIndex)
					{
						path.AddLine(MW, TabTopY(a) - SLP + TabsYOff, MW + TFW, TabTopY(a) + TabsYOff);
						path.AddArc(MW - TFW / 2, TabTopY(a) + TabsYOff, TRW * 2, TH, 280, 160);
						path.AddLine(MW + TFW, TabTopY(a) + TH + TabsYOff, MW, TabTopY(a) + TH + SLP + TabsYOff);
					}

					double hitAreaX = MW;

					// When flipped, the hit area moves to Bounds.Width - MW - TRW - 5, on the
					// mirrored side.
					if (flipped) hitAreaX = Bounds.Width - MW - TRW - 5;

					RectangleF tabHitRect = new RectangleF(hitAreaX, (TabTopY(a) + TabsYOff), TFW + TRW, TH);
					HitRects.Add(new HitTabInfo(a, tabHitRect));
				}
			}

			path.AddArc(minx + MW - R2, miny + containerBottom - R, R2, R2, 0, 90);

			path.AddArc(minx + 0, miny + containerBottom - R, R2, R2, 90, 90);

			path.CloseFigure();

			return path;
		}

        private ZuColor BackgroundTopColor
		{
			get
			{
				if (_backgroundTopColor == null)
				{
					_backgroundTopColor = new ZuColor(0xEB / 255.0, 0xEB / 255.0, 0xEB / 255.0);
				}
				return _backgroundTopColor;
			}
		}

        private ZuColor BackgroundBottomColor
		{
			get
			{
				if (_backgroundBottomColor == null)
				{
					_backgroundBottomColor = new ZuColor(0x93 / 255.0, 0x93 / 255.0, 0x93 / 255.0);
				}
				return _backgroundBottomColor;
			}
		}

		private ZuColor _backgroundTopColor;
		private ZuColor _backgroundBottomColor;

        public ZuImage GetMainTabAreaImage(bool drawTabs)
		{
			if (Bounds.Width <= 0 || Bounds.Height <= 0)
			{
				return null;
			}

			// Unlike the unselected-tabs image, the mirror here is applied in pixels, before the
			// retina scale.
			var context = BrataTiaContext.ForImage((int)Bounds.Width * Zu3DProject.RetinaScale, (int)Bounds.Height * Zu3DProject.RetinaScale);

			if (flipped)
			{
				context.TranslateTransform(context.VisibleRect.Width, 0);
				context.ScaleTransform(-1, 1);
			}

			context.ScaleTransform(Zu3DProject.RetinaScale, Zu3DProject.RetinaScale);

			context.TranslateTransform(0, Bounds.Height);
			context.ScaleTransform(1, -1);


			// Building the path also refills HitRects, which DrawTabIcon reads below, so it has to
			// come before the icons.
			var path = GetMainTabAreaPath(drawTabs);

			// Gradient
			ZUPathEffects tabedges = new ZUPathEffects(path, context);
            tabedges.FillGradient(BackgroundTopColor, BackgroundBottomColor);

			// Drawn twice, which deepens the glow.
			tabedges.DrawInnerGlow(new ZuColor(0x36 / 255.0, 0x36 / 255.0, 0x36 / 255.0, 1.0), 3 * Zu3DProject.RetinaScale);

            tabedges.DrawInnerGlow(new ZuColor(0x36 / 255.0, 0x36 / 255.0, 0x36 / 255.0, 1.0), 3 * Zu3DProject.RetinaScale);


			if (flipped)
			{
				context.TranslateTransform(Bounds.Width, 0);
				context.ScaleTransform(-1, 1);
			}


			if (drawTabs)
			{
				// Shifts by one pitch per scrolled slot, since icons are placed from hit rects at
				// absolute slots: with offset 1 and index 2, hit rect y 169 moves to 106, the top
				// of slot 1 plus TabsYOff.
				context.TranslateTransform(0, curTabOffSet * -TabYIncrement);

				// Only the selected tab's icon is drawn; slot -1 never passes the test.
				for (int a = -1; a < numVisibleTabs; a++)
				{
					if (a >= 0 && a < numVisibleTabs && a + curTabOffSet == CurrentTabIndex)
					{
						DrawTabIcon(context, a + curTabOffSet);
					}
				}
			}

			path.Dispose();

			var img = context.UnderLyingImage;
			context.Dispose();

			return img;
		}


		private RectangleF CentredRect(RectangleF outRect, SizeF el, PointF offset)
		{
			// A 42 × 53 rect at x 312 with a 30 × 30 element gives x 318 before the offset.
			return new RectangleF(outRect.X + (outRect.Width - el.Width) / 2 + offset.X,
										 outRect.Y + (outRect.Height - el.Height) / 2 + offset.Y,
										 el.Width, el.Height);
		}

		public event EventHandler TabTapped;

		/// <summary>
		/// The first hit rect containing the point wins. A tap on the slot just before the visible
		/// ones scrolls back one tab, on the slot just after scrolls forward one, and on any other
		/// slot selects that tab directly.
		/// </summary>
		public void ProcessTap(PointF touchPoint, double curOffsetY)
		{
			foreach (HitTabInfo hTab in hitRects)
			{
				if (hTab.hitRect.Contains(touchPoint))
				{
					if (hTab.VisibleIndex - curTabOffSet == -1)
					{
						if (curTabOffSet > 0)
						{
							// The selection change is only stored; nothing in this class runs
							// ActionOnTabStoppedScrolling, so the new first tab is selected when
							// the owner calls it.
							ActionOnTabStoppedScrolling = () =>
							{
								curTabOffSet--;
								CurrentTabIndex = curTabOffSet;
								UpdateCurrentView(true);
							};
							// Truncates to whole slots, then steps back one: curOffsetY 130 gives
							// 2, then 1, so 63.
							double newVisTabOff = ((int)(curOffsetY / TabYIncrement) - 1) * TabYIncrement;
							if (RefreshUnselectedTabImage != null) RefreshUnselectedTabImage(newVisTabOff, curOffsetY);
							if (ScrollToLocation != null) ScrollToLocation(newVisTabOff);
						}
						// Edge taps raise TabTapped only when flipped; taps on other slots raise
						// it either way.
						if (flipped && TabTapped != null)
						{
							TabTapped(this, null);
						}
					}

					else if (hTab.VisibleIndex - curTabOffSet == numVisibleTabs)
					{
						// Scrolls only while tabs remain past the visible ones: with five tabs and
						// three visible, offset must be under 2.
						if (curTabOffSet < totalNumTabs - numVisibleTabs)
						{
							ActionOnTabStoppedScrolling = () =>
							{
								curTabOffSet++;
								// Selects the new last visible tab: offset 1 after the increment
								// gives index 3.
								CurrentTabIndex = numVisibleTabs - 1 + curTabOffSet;
								UpdateCurrentView(true);
							};
							double newVisTabOff = ((int)(curOffsetY / TabYIncrement) + 1) * TabYIncrement;
							if (RefreshUnselectedTabImage != null) RefreshUnselectedTabImage(curOffsetY, newVisTabOff);
							if (ScrollToLocation != null) ScrollToLocation(newVisTabOff);
						}
						if (flipped && TabTapped != null)
						{
							TabTapped(this, null);
						}
					}
					else
					{
						if (CurrentTabIndex != hTab.VisibleIndex)
						{
							// VisibleIndex is used as the tab index; UpdateCurrentView runs only
							// when it changes.
							CurrentTabIndex = hTab.VisibleIndex;

							UpdateCurrentView(true);
						}

						if (TabTapped != null)
						{
							TabTapped(this, null);
						}

					}

					break;
				}
			}
		}

		public Action ActionOnTabStoppedScrolling;
		public Action<double, double> RefreshUnselectedTabImage;
		public Action<double> ScrollToLocation;
	}
}
