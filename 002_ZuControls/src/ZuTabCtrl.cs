/*
 * Draws a tab strip as vector outlines above or below a content area, and shows the selected tab's
 * view in that area. Resizing, a click on a tab or setting CurTabIndex leads to RefreshDisplay,
 * which rebuilds the outlines from RenderSize and the selected index, then repositions the icons.
 * Tabs and icons are matched by index between TabContentViews and TabImages. A click or a set
 * index reaches LoadCurrentTab, which swaps the content, raises TabChanged and redraws.
 */
namespace ZuControls
{
    using System.Windows.Controls;
    using System.Collections.Generic;
    using System;
    using BrataTia;
    using System.Windows;
    using System.Windows.Input;

    public class ZuTabCtrl : Grid
	{
		UserControl tabViewController;
		UserControl tabContent;
		Grid graphicsContent;

		/// <summary>
		/// Matched to TabContentViews by index; a shorter list or a null entry leaves those tabs
		/// without an icon.
		/// </summary>
		public List<ZuImage> TabImages = new List<ZuImage>();

		public List<UserControl> TabContentViews = new List<UserControl>();

		public int NumTabs { get { return TabContentViews.Count; } }

		public event EventHandler TabChanged;

		public float TabHeight = 56;
		/// <summary>
		/// Zero turns the cap in TabWidth off.
		/// </summary>
		public float TabMaxWidth = 60;

		float TopMargin = 1.0f;
		float LeftMargin = 1.0f;
		float RightMargin = 1.0f;
		float BottomMargin = 1.0f;

		/// <summary>
		/// Divides the inner width evenly and caps each tab at TabMaxWidth, e.g. width 400 gives
		/// (400-1-1)/4 = 99.5 for four tabs, capped to 60. With no tabs the division gives
		/// infinity, which the cap turns into TabMaxWidth when that is non-zero.
		/// </summary>
		private double TabWidth 
		{ 
			get
			{
				double tabw = (this.RenderSize.Width - LeftMargin - RightMargin) / NumTabs;
				if ((TabMaxWidth != 0) && (tabw > TabMaxWidth))
				{
					tabw = TabMaxWidth;
				}
				return tabw;
			} 
		}

		int curTabIndex;

		/// <summary>
		/// No range check here; an index past the last view leaves the content as it was, but the
		/// strip is still redrawn for it.
		/// </summary>
		public int CurTabIndex {
            get { return curTabIndex; }

            set { curTabIndex = value; LoadCurrentTab(); }
        }

		public UserControl CurrentTab { get { if (curTabIndex < TabContentViews.Count) return TabContentViews[curTabIndex]; else return null; } }

		// value for corners radius
		const int cornerRad = 12;
		int TabInset = 5;

		//value for inset
		const int inset = 3;

		ZuPathPanel unSelectedTabsInnerView;
		ZuPathPanel mainTabView;
		Canvas tabImagesholderCanvas;

		bool flipY = true;
		/// <summary>
		/// SetUp reads this only once, in the constructor, to place the content margin, so a later
		/// change moves the tab rectangles and outlines but not the content area.
		/// </summary>
		public bool FlipY { 

            get { return flipY; }

            set { flipY = value; }

        }

		/// <summary>
		/// Hit and icon rectangle for one tab: the top strip, or with flipY the bottom TabHeight of
		/// the control, e.g. index 2 at width 60 starts at x = 1 + 120 = 121.
		/// </summary>
		RectangleF RectangleForTab(int index){
			if (!flipY)
			{
				return new RectangleF(LeftMargin + (index * TabWidth), TopMargin, TabWidth, TabHeight);
			}
			else
            {
                return new RectangleF(LeftMargin + index * TabWidth, this.RenderSize.Height - TabHeight, TabWidth, TabHeight);

            }
        }

		public ZuTabCtrl(){
			SetUp ();
		}

		/// <summary>
		/// graphicsContent is added first so the content view is drawn over the outlines; the
		/// margin keeps a TabHeight strip free on the side where the tabs go.
		/// </summary>
		public void SetUp(){

			graphicsContent = new Grid ();

			tabContent = new UserControl ();

			if (!FlipY) {
				tabContent.Margin = new Thickness (LeftMargin, TopMargin + TabHeight, RightMargin, BottomMargin);
			} else {
				tabContent.Margin = new Thickness (LeftMargin, TopMargin, RightMargin, BottomMargin + TabHeight);
			}

			Children.Add (graphicsContent);
			Children.Add (tabContent);
		}

		protected override void OnRenderSizeChanged (SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged (sizeInfo);
			RefreshDisplay (sizeInfo.NewSize);
		}

		/// <summary>
		/// Both panels are made on the first call and reused after that. The main panel is added
		/// after the unselected one, so it covers the unselected tabs where they overlap.
		/// </summary>
		void RefreshDisplay(System.Windows.Size size){
			ZuPath tabsPath = SetupMainTabPath ();

			ZuPath u_tabsPath = SetupUnselectedTabs ();

			if (unSelectedTabsInnerView == null) {
				unSelectedTabsInnerView = new ZuPathPanel ();

                // Unselected tabs get a darker top colour than the selected one.
                byte hueChange = 50;
                ZuColor c = unSelectedTabsInnerView.BackgroundTopColor;
                
                ZuColor cc = ZuColor.FromARGB (255, (byte) (c.R - hueChange), (byte)(c.G - hueChange), (byte)(c.B - hueChange));
				unSelectedTabsInnerView.BackgroundTopColor = cc;

				graphicsContent.Children.Add (unSelectedTabsInnerView);
			}

			unSelectedTabsInnerView.ControlPath = u_tabsPath;

			UpdateUnselectedTabImage ();
			unSelectedTabsInnerView.UpdateDisplay ();

			if (mainTabView == null) {
				mainTabView = new ZuPathPanel ();

				graphicsContent.Children.Add (mainTabView);
			}

			mainTabView.ControlPath = tabsPath;
			mainTabView.UpdateDisplay ();
		}

		public ZuPath TestPath(){
			ZuPath tabsPath= new ZuPath();
			tabsPath.AddRectangle (new RectangleF (0, 0, 50.0f, 50.0f));
			tabsPath.CloseFigure ();
			return tabsPath;
		}


		//This draws the path of the selected tab together with the content area below it
		public ZuPath SetupMainTabPath(){

			int width = (int)this.RenderSize.Width -3 ;
			int height = (int)this.RenderSize.Height ;
			int tabWidth = (int)TabWidth;
			int tabHeight = (int)TabHeight;

			// Traces one closed outline: up the left side, across to the selected tab, over its
			// top, back down and across to the right edge, then along the bottom. It is built for
			// tabs on top and mirrored when flipY is set.
			ZuPath tabsPath = new ZuPath(new PointF (inset, height - inset));

            // The first tab sits on the left edge, so there is no shoulder to the left of it.
            if (curTabIndex != 0)
            {
                tabsPath.AddArc(inset, tabHeight - cornerRad, cornerRad, cornerRad, 180, 90);

			tabsPath.AddArc(inset+tabWidth*curTabIndex-cornerRad, tabHeight-cornerRad*2, cornerRad, cornerRad, 90, -90);

            }

			tabsPath.AddArc(inset+ tabWidth*curTabIndex, inset, cornerRad, cornerRad, 180, 90);
			tabsPath.AddArc(tabWidth-cornerRad+tabWidth*curTabIndex, inset, cornerRad, cornerRad, 270, 90);

            // Shoulders are drawn only when the selected tab ends before the right edge, e.g. tab
            // 2 of width 60 ends at 180, short of 397 for a 400-wide control.
            if (tabWidth + tabWidth * curTabIndex < width)
            {
                tabsPath.AddArc(tabWidth + tabWidth * curTabIndex, tabHeight - cornerRad * 2, cornerRad, cornerRad, 180, -90);
                tabsPath.AddArc(width - cornerRad, tabHeight - cornerRad, cornerRad, cornerRad, 270, 90);
            }

			tabsPath.AddArc(width-cornerRad, height-cornerRad, cornerRad, cornerRad, 0, 90);

			tabsPath.AddArc(inset, height-cornerRad, cornerRad, cornerRad, 90, 90);

			if (flipY) {				
				ZuMatrix flip = new ZuMatrix ();
				flip.Translate (0, -(float)(this.RenderSize.Height + inset));
				flip.Scale (1, -1);
				tabsPath.Transform (flip);
			}

			tabsPath.CloseFigure();
			return tabsPath;
		}

		//This draws the path of the unselected tabs, aka two serpentine paths either along the top or bottom which curve backwards
		ZuPath SetupUnselectedTabs(){

			int width = (int)this.RenderSize.Width - 3;

			int tabWidth = (int)TabWidth;
			int tabHeight = (int)TabHeight;

			// The selected tab is skipped, so its gap is filled by the main outline drawn above
			// this one.
			ZuPath tabsPath = new ZuPath (inset, tabHeight - cornerRad);

			for (int x = 0; x < NumTabs; x++) {

				if (x == curTabIndex) {
					continue;
				}

				if (x != 0)
				{
					tabsPath.AddArc(inset + tabWidth*x - cornerRad, tabHeight-cornerRad*2, cornerRad, cornerRad, 90, -90);
				}
				tabsPath.AddArc(inset + tabWidth*x, inset, cornerRad, cornerRad, 180, 90);
				tabsPath.AddArc(tabWidth-cornerRad+tabWidth*x, inset, cornerRad, cornerRad, 270, 90);

                if (tabWidth + tabWidth * x < width)
                {
                    tabsPath.AddArc(tabWidth + tabWidth * x, tabHeight - cornerRad * 2, cornerRad, cornerRad, 180, -90);
                }
			}

			if (flipY) {

				ZuMatrix flip = new ZuMatrix ();
				// TabInset shifts these tabs against the main outline when they are flipped to the
				// bottom.
				flip.Translate (0, -(float)(this.RenderSize.Height + inset - TabInset));
				flip.Scale (1, -1);
				tabsPath.Transform (flip);
			}

			tabsPath.CloseFigure();

			return tabsPath;
		}

		void UpdateUnselectedTabImage(){
			if (tabImagesholderCanvas == null) {
				tabImagesholderCanvas = new Canvas ();
				graphicsContent.Children.Add(tabImagesholderCanvas);

				// The high z-index keeps icons above the main panel, which is added to the same
				// grid later.
				Canvas.SetZIndex (tabImagesholderCanvas, 999);
			}

			// Icons are rebuilt on every refresh and placed for each tab, selected or not.
			tabImagesholderCanvas.Children.Clear ();

			for (int x = 0; x < NumTabs; x++) {
				if (x >= TabImages.Count) {
					break;
                }

				// A null entry gets no icon.
				if (TabImages [x] == null) {
					continue;
				}

				RectangleF tabRect = RectangleForTab (x);

                // Centres the icon vertically with a 2-unit drop, e.g. tab height 56 and icon
                // height 32 give y + 2 + 12 = y + 14.
                float offset = (float)(tabRect.Y + 2.0f + ((tabRect.Height - TabImages [x].RetinaHeight) / 2.0));

				if (x == curTabIndex) {
					offset += 2;
				}

				var tabImagePos = new RectangleF ((float)(tabRect.X + (tabRect.Width - TabImages [x].RetinaWidth) / 2.0), offset, TabImages [x].RetinaWidth, TabImages [x].RetinaHeight);

				Image tabImage = new Image ();
				Canvas.SetTop (tabImage, tabImagePos.Top);
				Canvas.SetLeft (tabImage, tabImagePos.Left);
				tabImage.Height = tabImagePos.Height;
				tabImage.Width = tabImagePos.Width;
				tabImage.Stretch = System.Windows.Media.Stretch.None;

				// Null entries are skipped above, so this check always passes here.
				if (TabImages [x] != null) {
					tabImage.Source = TabImages [x].Img;
				}

				tabImagesholderCanvas.Children.Add (tabImage);
			}
		}

		protected override void OnMouseLeftButtonUp (MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp (e);

			PointF clickPt = (PointF)e.GetPosition (this);

			int prevTabIndex = curTabIndex;

			for (int x = 0; x < NumTabs; x++) {
				RectangleF currectForTab = RectangleForTab (x);

				// A click outside every tab rectangle leaves the index unchanged.
				if (currectForTab.Contains (clickPt)) {
					curTabIndex = x;
					break;
				}
			}

			// The tab is reloaded only when the click picked a different one.
			if (prevTabIndex != curTabIndex) {
				LoadCurrentTab ();
			}
		}

		private void LoadCurrentTab(){
			if (curTabIndex < TabContentViews.Count) {
				tabViewController = TabContentViews [curTabIndex];
				tabContent.Content = tabViewController;

				// TabChanged is raised with null event args.
				if (TabChanged != null) {
					TabChanged (this, null);
				}
			}
			// Runs even for an out-of-range index, so the outline follows the new index.
			RefreshDisplay (this.RenderSize);
		}
	}
}
