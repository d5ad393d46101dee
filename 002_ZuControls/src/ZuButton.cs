/*
 * A WPF button like ZuBlankButton that adds an InnerGlow value and an optional press-and-hold
 * pop-over. When PopOverContents is set, OnMouseDown starts a timer, and OnMouseUp clears
 * buttonDown. If the button is still down after 200 ms, ShowPopOver builds a Popup once, to the
 * left of the button, with the contents inside a white, rounded, shadowed border, and then opens
 * it. Each popup it builds goes into the static registeredPopUps list, where ClosePopUps can close
 * any that the mouse is not directly over.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Threading;

namespace ZuControls {
  public class ZuButton : Button {

    public static readonly DependencyProperty RadiusProperty =
      DependencyProperty.Register("Radius",typeof(int),typeof(ZuButton),
      new UIPropertyMetadata(8)
      );

    /// <summary>
    /// Defaults to 15; this class only stores it.
    /// </summary>
    public static readonly DependencyProperty InnerGlowProperty =
      DependencyProperty.Register("InnerGlow",typeof(int),typeof(ZuButton),
      new UIPropertyMetadata(15)
      );

    public static readonly DependencyProperty SelectedImageProperty =
      DependencyProperty.Register("SelectedImage",typeof(Image),typeof(ZuButton),
        new UIPropertyMetadata(null));

    /// <summary>
    /// Holds the Image that was the content before SelectedImage replaced it, so that deselecting
    /// can restore it.
    /// </summary>
    private Image defaultImage;

    public static readonly DependencyProperty SelectedProperty =
      DependencyProperty.Register("Selected",typeof(Boolean),typeof(ZuButton),
      new FrameworkPropertyMetadata(false,
        FrameworkPropertyMetadataOptions.AffectsRender,
        new PropertyChangedCallback(OnSelectedChanged)));

    static ZuButton() {
      DefaultStyleKeyProperty.OverrideMetadata(typeof(ZuButton),new FrameworkPropertyMetadata(typeof(ZuButton)));
    }

    public ZuButton()
      : base() {
      this.CacheMode=new BitmapCache(2);
      RenderOptions.SetEdgeMode(this,EdgeMode.Aliased);
      this.Focusable=false;
    }

    public int Radius {
      get {
        return (int)GetValue(RadiusProperty);
      }
      set {
        SetValue(RadiusProperty,value);
      }
    }

    public int InnerGlow {
      get {
        return (int)GetValue(InnerGlowProperty);
      }
      set {
        SetValue(InnerGlowProperty,value);
      }
    }

    /// <summary>
    /// All three clips are inset 5 on each side; below 10 pixels in either direction the width or
    /// height is held at zero.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
      base.OnRenderSizeChanged(sizeInfo);
      // For example, a 100x30 size gives (5,5,90,20), and an 8-pixel width gives a width of 0.
      Rect clip=new Rect(5,5,Math.Max(0,sizeInfo.NewSize.Width-10),Math.Max(0,sizeInfo.NewSize.Height-10));
      ((RectangleGeometry)this.Template.FindName("clipRect",this)).Rect=clip;
      ((RectangleGeometry)this.Template.FindName("clipRect2",this)).Rect=clip;
      ((RectangleGeometry)this.Template.FindName("clipRect3",this)).Rect=clip;
    }

    public override void OnApplyTemplate() {
      base.OnApplyTemplate();
      // This check runs only here, so contents assigned after the template is applied do not
      // reveal the triangle.
      if (popOverContents!=null) {
        Grid popOutTriangle=(Grid)this.Template.FindName("popOutTriangle",this);
        if (popOutTriangle!=null) {
          popOutTriangle.Visibility=System.Windows.Visibility.Visible;
        }
      }
    }

    private void SelectChanged() {
      Path highlightPath=(Path)this.Template.FindName("mouseDownRect",this);
      // If the path is not found, neither the highlight nor the content changes.
      if (highlightPath==null) {
        return;
      }
      if (this.Selected) {
        highlightPath.Opacity=1;
        if (SelectedImage!=null) {
          Image img=this.Content as Image;
          if (img!=null) {
            defaultImage=img;
          }
          SelectedImage.Stretch=Stretch.None;
          this.Content=SelectedImage;
        }
      } else {
        highlightPath.Opacity=0;
        if (defaultImage!=null) {
          this.Content=defaultImage;
        }
      }
    }

    private static void OnSelectedChanged(DependencyObject d,DependencyPropertyChangedEventArgs e) {
      ZuButton zb=(ZuButton)d;
      zb.SelectChanged();
    }

    /// <summary>
    /// Only stored; nothing in this class reads or sets it.
    /// </summary>
    bool popOverDisplayed=false;

    public bool PopOverDisplayed {
      get {
        return popOverDisplayed;
      }
      set {
        popOverDisplayed=value;
      }
    }

    UserControl popOverContents=null;

    public UserControl PopOverContents {
      get {
        return popOverContents;
      }
      set {
        popOverContents=value;
      }
    }

    Popup popUp=null;

    private void ShowPopOver() {
      // InvokeAsync queues the build, so the CaptureMouse call below runs before the popup opens.
      Dispatcher.InvokeAsync(new Action(() => {
        // The popup is built on the first call and reused afterwards; later calls only reopen it.
        if (popUp==null && popOverContents!=null) {
          popUp=new Popup();
          // The extra 10 in each direction is taken up by the border's 10-pixel right and bottom
          // margin.
          popUp.Width=popOverContents.Width+10;
          popUp.Height=popOverContents.Height+10;
          popUp.PlacementTarget=this;
          // Opens to the left of the button, moved 10 to the right by HorizontalOffset.
          popUp.Placement=PlacementMode.Left;
          popUp.HorizontalOffset=10;
          // With StaysOpen false, a click outside the popup closes it.
          popUp.StaysOpen=false;
          popUp.AllowsTransparency=true;
          popUp.LostFocus+=new RoutedEventHandler(popUp_LostFocus);

          Grid grd=new Grid();
          Border dropbox=new Border();
          dropbox.CornerRadius=new CornerRadius(10);
          dropbox.Margin=new Thickness(0,0,10,10);
          dropbox.Effect=new System.Windows.Media.Effects.DropShadowEffect();
          grd.Children.Add(dropbox);

          grd.Width=popUp.Width;
          grd.Height=popUp.Height;

          dropbox.Background=new SolidColorBrush(Colors.White);
          dropbox.Child=popOverContents;
          popUp.Child=grd;
          registeredPopUps.Add(popUp); //Needed for the DOWN/UP in a popup problem
        }
        if (popUp!=null)
          popUp.IsOpen=true;
      }));


      this.CaptureMouse();
    }

    void popUp_LostFocus(object sender,RoutedEventArgs e) {
      popUp.IsOpen=false;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e) {
      base.OnMouseUp(e);
      // Clearing the flag means a release within 200 ms stops the pop-over from appearing.
      buttonDown=false;
    }

    bool buttonDown=false;

    protected override void OnPreviewMouseDown(MouseButtonEventArgs e) {
      base.OnPreviewMouseDown(e);
    }

    public static void ClosePopUps() {
      foreach (Popup p in registeredPopUps) {
        // A popup directly under the mouse stays open.
        if (p.IsOpen && !p.IsMouseDirectlyOver) {
          p.IsOpen=false;
        }
      }
    }

    public void HidePopOut() {
      if (popUp!=null) {
        popUp.IsOpen=false;
      }
    }

    protected override void OnMouseDown(MouseButtonEventArgs e) {
      buttonDown=true;
      base.OnMouseDown(e);
      if (PopOverContents!=null) {
        //after 200 ms, show the pop-over if the button is still held down
        Timer timer=null;
        // The timer is due after 200 ms but disposes itself in its first callback, so it fires
        // only once. Dispatcher.Invoke moves the buttonDown check and ShowPopOver onto the UI
        // thread.
        timer=new Timer((state) => { this.Dispatcher.Invoke(new Action(() => { if (buttonDown) { this.ShowPopOver(); } timer.Dispose(); })); },null,200,200);
      }
    }

    /// <summary>
    /// Shared by every ZuButton, so ClosePopUps reaches popups from all instances.
    /// </summary>
    public static List<Popup> registeredPopUps=new List<Popup>();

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
