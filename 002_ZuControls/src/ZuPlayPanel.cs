/*
 * Path panel that rebuilds its shape from Width and Height on each resize: two arcs of diameter 40
 * near the top corners, joined by a line along the bottom edge.
 */
using System.Windows;
using BrataTia;

namespace ZuControls {
  public class ZuPlayPanel : ZuPathPanel {
    public ZuPlayPanel() {
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
      int cornerradius=20;
      int dia=2*cornerradius;
      double r=this.Width;
      double b=this.Height;
      PointF corner=new PointF(0,b);
      ZuPath path=new ZuPath(corner);
      path.AddArc(10,5,dia,dia,180.0+14,80.0);
      path.AddArc(r-dia-10,5,dia,dia,180.0+90+5,80.0);
      path.AddLine(r,b,0,b);
      path.CloseFigure();

      this.ControlPath=path;
      // ControlPath is assigned before the base call so that the base rebuild draws this new path.
      base.OnRenderSizeChanged(sizeInfo);
    }
  }
}
