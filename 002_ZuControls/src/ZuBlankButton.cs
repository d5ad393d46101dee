/*
 * A WPF button with a corner Radius, a Selected flag and an optional SelectedImage, styled from a
 * default style keyed to its own type. When Selected changes, the property callback shows or hides
 * the template's "mouseDownRect" path and swaps the content to SelectedImage, remembering the
 * earlier Image content so that deselecting can restore it. OnApplyTemplate sets the path's
 * opacity for a Selected value that was set before the template existed. On each resize, two clip
 * geometries in the template are stretched to the full render size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ZuControls {
  public class ZuBlankButton : Button {

    /// <summary>
    /// Corner radius, defaulting to 8; this class only stores it.
    /// </summary>
    public static readonly DependencyProperty RadiusProperty =
      DependencyProperty.Register("Radius",typeof(int),typeof(ZuBlankButton),
      new UIPropertyMetadata(8)
      );

    public static readonly DependencyProperty SelectedImageProperty =
      DependencyProperty.Register("SelectedImage",typeof(Image),typeof(ZuBlankButton),
        new UIPropertyMetadata(null));

    /// <summary>
    /// Holds the Image that was the content before SelectedImage replaced it. If the content was
    /// not an Image, this stays null and deselecting leaves the content unchanged.
    /// </summary>
    private Image defaultImage;

    /// <summary>
    /// AffectsRender redraws the button on change, and OnSelectedChanged runs the highlight and
    /// content swap.
    /// </summary>
    public static readonly DependencyProperty SelectedProperty =
DependencyProperty.Register("Selected",typeof(Boolean),typeof(ZuBlankButton),
new FrameworkPropertyMetadata(false,
  FrameworkPropertyMetadataOptions.AffectsRender,
  new PropertyChangedCallback(OnSelectedChanged)));

    static ZuBlankButton() {
      // Keys the default style to this type, so that the theme style for ZuBlankButton supplies
      // the clipRect2, clipRect3 and mouseDownRect parts.
      DefaultStyleKeyProperty.OverrideMetadata(typeof(ZuBlankButton),new FrameworkPropertyMetadata(typeof(ZuBlankButton)));
    }

    public ZuBlankButton()
      : base() {
      // Renders into a cached bitmap at twice its size, with aliased edges and no keyboard focus.
      this.CacheMode = new BitmapCache(2);
      RenderOptions.SetEdgeMode(this,EdgeMode.Aliased);
      this.Focusable = false;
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
      base.OnRenderSizeChanged(sizeInfo);
      ((RectangleGeometry)this.Template.FindName("clipRect2",this)).Rect=new Rect(0,0,sizeInfo.NewSize.Width,sizeInfo.NewSize.Height);
      ((RectangleGeometry)this.Template.FindName("clipRect3",this)).Rect=new Rect(0,0,sizeInfo.NewSize.Width,sizeInfo.NewSize.Height);
    }

    private void SelectChanged() {
      // Before the template is applied there is no path yet; OnApplyTemplate sets its opacity later.
      Path highlightPath=GetTemplateChild("mouseDownRect") as Path;
      if (this.Selected) {
        if (highlightPath!=null) highlightPath.Opacity=1;
        // With no SelectedImage, selecting changes only the highlight and the content stays as it
        // is.
        if (SelectedImage!=null) {
          Image img=this.Content as Image;
          if (img!=null) {
            defaultImage=img;
          }
          // Stretch.None shows the selected image at its natural size.
          SelectedImage.Stretch=Stretch.None;
          this.Content=SelectedImage;
        }
      } else {
        if (highlightPath!=null) highlightPath.Opacity=0;
        if (defaultImage!=null) {
          this.Content=defaultImage;
        }
      }
    }

    public override void OnApplyTemplate() {
      base.OnApplyTemplate();
      Path highlightPath=GetTemplateChild("mouseDownRect") as Path;
      if (highlightPath!=null) highlightPath.Opacity=this.Selected?1:0;
    }

    private static void OnSelectedChanged(DependencyObject d,DependencyPropertyChangedEventArgs e) {
      ZuBlankButton zb=(ZuBlankButton)d;
      zb.SelectChanged();
    }

    public bool Selected {
      get {
        return (bool)GetValue(SelectedProperty);
      }
      set {
        SetValue(SelectedProperty,value);
      }
    }

    public Image SelectedImage {
      get {
        return (Image)GetValue(SelectedImageProperty);
      }
      set {
        SetValue(SelectedImageProperty,value);
      }
    }
  }
}
