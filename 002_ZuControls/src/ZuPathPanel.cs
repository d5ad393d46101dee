/*
 * Content control that paints itself from a ZuPath. On each size change, or when UpdateDisplay is
 * called, it rebuilds a gradient-filled layer and, optionally, an inner-glow layer, and puts them
 * at the back of the Grid named mooGrid in its template. The path, colours and glow flag are plain
 * properties, so a change shows only after the next rebuild. Each layer hosts one DrawingVisual
 * drawn once in its constructor, so a rebuild replaces the layers rather than redrawing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BrataTia;
using BeldaRex;

namespace ZuControls {
  public class ZuPathPanel : ContentControl {

    private ZuPath controlPath;
    private ZuColor _backgroundTopColor;
    private ZuColor _backgroundBottomColor;

    VisualHost baseLayer;
    VisualHostForInnerGlow nxtLayer;

    static ZuPathPanel() {
      DefaultStyleKeyProperty.OverrideMetadata(typeof(ZuPathPanel),new FrameworkPropertyMetadata(typeof(ZuPathPanel)));
    }

    public ZuPathPanel() {
      this.CacheMode=new BitmapCache(2);
      RenderOptions.SetEdgeMode(this,EdgeMode.Aliased);
    }
    bool useInnerGlow=true;

    public ZuPath ControlPath {
      get {
        return controlPath;
      }
      set {
        controlPath=value;
      }
    }

    /// <summary>
    /// Created lazily on first read as a light grey of 235/255 in each channel; assigning null
    /// brings this default back at the next read.
    /// </summary>
    public ZuColor BackgroundTopColor {
      get {
        if (_backgroundTopColor==null) {
          _backgroundTopColor=new ZuColor(235.0/255.0,235.0/255.0,235.0/255.0);
        }
        return _backgroundTopColor;
      }
      set {
        _backgroundTopColor=value;
      }
    }

    /// <summary>
    /// Created lazily on first read as a darker grey of 147/255 in each channel; assigning null
    /// restores it at the next read.
    /// </summary>
    public ZuColor BackgroundBottomColor {
      get {
        if (_backgroundBottomColor==null) {
          _backgroundBottomColor=new ZuColor(147.0/255.0,147.0/255.0,147.0/255.0);
        }
        return _backgroundBottomColor;
      }
      set {
        _backgroundBottomColor=value;
      }
    }

    public bool UseInnerGlow {
      get {
        return useInnerGlow;
      }
      set {
        useInnerGlow=value;
      }
    }

    /// <summary>
    /// Draws a black fill over a box around the path with the path itself cut out, blurs it with a
    /// zero-depth drop shadow, and clips the element to the path's BasePath.
    /// </summary>
    public class VisualHostForInnerGlow:FrameworkElement {
      private DrawingVisual path;
      private CombinedGeometry pathforInnerShadow;
      public VisualHostForInnerGlow(double ww,double hh,ZuPath p) {

        // Width and Height must be set before PathForInnerShadow runs, because it sizes its box
        // from them.
        this.Width=ww;
        this.Height=hh;

        CombinedGeometry path=PathForInnerShadow(p);

        this.path = new DrawingVisual();
        using (DrawingContext dc = this.path.RenderOpen()) {
          dc.DrawGeometry(Brushes.Black,null,path);
        }
        this.Clip=p.BasePath;

        DropShadowEffect dse=new DropShadowEffect();
        dse.ShadowDepth=0;
        dse.BlurRadius=6;
        dse.Direction=0;
        this.Effect=dse;

        this.AddVisualChild(this.path);
      }

      /// <summary>
      /// Combines a box of the element's size, inflated by 15, with the path geometry in Exclude
      /// mode, leaving the area around the path.
      /// </summary>
      private CombinedGeometry PathForInnerShadow(ZuPath path) {
        CombinedGeometry pathfors=null;
        if (pathforInnerShadow==null) {
          RectangleF pathBox=new RectangleF(0,0,Width,Height);
          pathBox.Inflate(15,15);

          pathfors=new CombinedGeometry();
          pathfors.GeometryCombineMode=GeometryCombineMode.Exclude;
          pathfors.Geometry1=new RectangleGeometry(pathBox);
          pathfors.Geometry2=path.basePathGeom;
        }
        return pathfors;
      }

      /// <summary>
      /// A single child, the DrawingVisual, which GetVisualChild returns for any index.
      /// </summary>
      protected override int VisualChildrenCount {
        get { return 1; }
      }
      protected override Visual GetVisualChild(int index) {
        return path;
      }
    }

    /// <summary>
    /// Base layer: fills the path with the two colours through BrataTiaContext.FillPath, once, in
    /// its constructor.
    /// </summary>
    public class VisualHost:FrameworkElement {
      private DrawingVisual path;

      public VisualHost(double ww,double hh,ZuPath p,ZuColor gradCol1,ZuColor gradCol2) {

        this.Width=ww;
        this.Height=hh;

        // The drawing area is truncated to whole units: a 200.6 by 99.9 layer draws into 200 by
        // 99.
        int drawHeight=(int)this.Height;
        int drawWidth=(int)this.Width;

        this.path = new DrawingVisual();
        using (DrawingContext dc = this.path.RenderOpen()) {
          RectangleF dimRect=new RectangleF(0,0,drawWidth,drawHeight);
          BrataTiaContext zgc=new BrataTiaContext(dc,dimRect);
          zgc.FillPath(gradCol1,gradCol2,p);
        }        
        this.AddVisualChild(this.path);
      }
      protected override int VisualChildrenCount {
        get { return 1; }
      }
      protected override Visual GetVisualChild(int index) {
        return path;
      }
      void D2(DrawingContext dc,ZuPath p) {

        ZuPath m=p;

        BrataTia.BrataTiaContext zgc = new BrataTia.BrataTiaContext(dc, new RectangleF(0,0, this.RenderSize.Width, this.RenderSize.Height));

        ZUPathEffects e=new ZUPathEffects(m,zgc);
        byte d=20;
        byte gradtop=(byte)(235-d);
        byte gradbott=(byte)(147-d);
        e.FillGradient(new BrataTia.ZuColor(gradtop,gradtop,gradtop),new BrataTia.ZuColor(gradbott,gradbott,gradbott));
        m.Dispose();
        zgc.Dispose();
      }
    }

    /// <summary>
    /// Rebuilds at the current ActualWidth and ActualHeight. Call it after changing ControlPath,
    /// the colours or UseInnerGlow, since their setters only store the value.
    /// </summary>
    public void UpdateDisplay() {
      this.Setup(this.ActualWidth,this.ActualHeight);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
      base.OnRenderSizeChanged(sizeInfo);

      this.Setup(sizeInfo.NewSize.Width,sizeInfo.NewSize.Height);
    }

    /// <summary>
    /// Does nothing until a path is set and a template containing the mooGrid Grid is applied. The
    /// old layers are removed first so repeated resizes do not stack copies.
    /// </summary>
    private void Setup(double w,double h) {
      if (this.ControlPath==null)
        return;
      if (this.Template==null) {
        return;
      }
      Grid grd=(Grid)this.Template.FindName("mooGrid",this);
      if (grd==null) {
        return;
      }
      if (baseLayer!=null && grd.Children.Contains(baseLayer)) {
        grd.Children.Remove(baseLayer);
      }
      baseLayer=null;
      if (nxtLayer!=null && grd.Children.Contains(nxtLayer)) {
        grd.Children.Remove(nxtLayer);
      }
      nxtLayer=null;
      baseLayer=new VisualHost(w,h,this.ControlPath,this.BackgroundTopColor,this.BackgroundBottomColor);

      if (this.UseInnerGlow) {
        nxtLayer=new VisualHostForInnerGlow(w,h,this.ControlPath);
        // Inserting at 0 places the glow behind the template's own children.
        grd.Children.Insert(0,nxtLayer);
      }


      // Inserted at 0 after the glow, so the base layer ends up backmost with the glow just above
      // it and the template's original children after both.
      grd.Children.Insert(0,baseLayer);
    }
  }
}
