/*
 * Templated content control whose default style is found by its own type, rendered through a
 * bitmap cache at twice its resolution with aliased edges. On every render size change it resizes
 * two clip rectangles named in its template.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZuControls {
  public class ZuBevelledPanel : ContentControl {

    public static readonly DependencyProperty RadiusProperty =
  DependencyProperty.Register("Radius",typeof(int),typeof(ZuBevelledPanel),
  new UIPropertyMetadata(0)
  );

    static ZuBevelledPanel() {
      DefaultStyleKeyProperty.OverrideMetadata(typeof(ZuBevelledPanel),new FrameworkPropertyMetadata(typeof(ZuBevelledPanel)));
    }

    public ZuBevelledPanel() {
      this.CacheMode=new BitmapCache(2);
      RenderOptions.SetEdgeMode(this,EdgeMode.Aliased);
    }

    public int Radius {
      get {
        return (int)GetValue(RadiusProperty);
      }
      set {
        SetValue(RadiusProperty,value);
      }
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
      // The outer clip then starts 15 above and left of the panel and ends at its right and bottom
      // edges: for 200 by 100 it spans -15 to 200 across and -15 to 100 down.
      base.OnRenderSizeChanged(sizeInfo);
      ((System.Windows.Media.RectangleGeometry)this.Template.FindName("clipOuterRect",this)).Rect=new Rect(-15,-15,sizeInfo.NewSize.Width+15,sizeInfo.NewSize.Height+15);
      // The inner clip is inset 5 on each side, so 200 by 100 gives (5,5,190,90). A side of 10 or
      // less keeps its full length, and the clip then runs 5 past that far edge.
      RectangleGeometry rg=(RectangleGeometry)this.Template.FindName("clipRect",this);
      Size actualSize=sizeInfo.NewSize;
      if (actualSize.Height>10)
        actualSize.Height-=10;
      if (actualSize.Width>10)
        actualSize.Width-=10;
      rg.Rect=new Rect(5,5,actualSize.Width,actualSize.Height);
    }
  }
}
