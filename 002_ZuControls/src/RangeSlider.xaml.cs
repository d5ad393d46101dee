/*
 * Wraps three inner sliders (lower, middle and upper, created by InitializeComponent) and
 * re-raises their value changes as this control's own events. Once the control has loaded, each
 * slider's ValueChanged goes to a handler. Each handler raises its slider-specific event first and
 * then the shared ValueChanged. The lower and upper handlers also keep lower no greater than upper
 * by moving the other slider. The five double properties are plain dependency properties with a
 * default range of 0 to 1.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZuControls {
  public partial class RangeSlider : UserControl {

    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
        "Minimum",typeof(double),typeof(RangeSlider),new UIPropertyMetadata(0.0)
    );

    public static readonly DependencyProperty LowerValueProperty =
      DependencyProperty.Register("LowerValue",typeof(double),typeof(RangeSlider),
        new UIPropertyMetadata(0.0));

    public static readonly DependencyProperty MiddleValueProperty =
      DependencyProperty.Register("MiddleValue",typeof(double),typeof(RangeSlider),
        new UIPropertyMetadata(0.0));

    public static readonly DependencyProperty UpperValueProperty =
      DependencyProperty.Register("UpperValue",typeof(double),typeof(RangeSlider),
        new UIPropertyMetadata(0.0));

    public static readonly DependencyProperty MaximumProperty =
      DependencyProperty.Register("Maximum",typeof(double),typeof(RangeSlider),
        new UIPropertyMetadata(1.0));

    /// <summary>
    /// The inner sliders are wired in the Loaded handler rather than here, so value changes applied
    /// while the markup is being built raise none of this control's events.
    /// </summary>
    public RangeSlider() {
      InitializeComponent();
      this.Loaded += Slider_Loaded;
    }

    void Slider_Loaded(object sender,RoutedEventArgs e) {
      LowerSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(LowerSlider_ValueChanged);
      UpperSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(UpperSlider_ValueChanged);
      MiddleSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(MiddleSlider_ValueChanged);
    }

    void MiddleSlider_ValueChanged(object sender,RoutedPropertyChangedEventArgs<double> e) {
      if (MiddleValueChanged != null) {
        MiddleValueChanged(sender,e);
      }
      if (ValueChanged != null) {
        ValueChanged(this,e);
      }
    }

    public event EventHandler<RoutedPropertyChangedEventArgs<double>> LowerValueChanged;

    public event EventHandler<RoutedPropertyChangedEventArgs<double>> UpperValueChanged;

    public event EventHandler<RoutedPropertyChangedEventArgs<double>> MiddleValueChanged;

    /// <summary>
    /// Raised after every lower, middle or upper change, following the slider-specific event.
    /// Dragging the lower thumb past the upper one raises it twice: first for the upper slider it
    /// pushes, then for the lower slider.
    /// </summary>
    public event EventHandler<RoutedPropertyChangedEventArgs<double>> ValueChanged;

    void LowerSlider_ValueChanged(object sender,RoutedPropertyChangedEventArgs<double> e) {
      // If the lower thumb passes the upper one, the upper is pulled up to match: lower 0.7 with
      // upper 0.5 sets upper to 0.7. That assignment raises the upper slider's ValueChanged, so
      // the upper handler runs inside this one before the events below fire.
      UpperSlider.Value = Math.Max(UpperSlider.Value,LowerSlider.Value);
      if (LowerValueChanged != null) {
        LowerValueChanged(this,e);
      }
      if (ValueChanged != null) {
        ValueChanged(this,e);
      }
    }
    void UpperSlider_ValueChanged(object sender,RoutedPropertyChangedEventArgs<double> e) {
      // Mirror of the lower rule: moving upper to 0.3 while lower sits at 0.5 drags lower down to
      // 0.3. When upper is still above lower, Math.Min yields the current lower value and nothing
      // changes.
      LowerSlider.Value = Math.Min(UpperSlider.Value,LowerSlider.Value);
      if (UpperValueChanged != null) {
        UpperValueChanged(this,e);
      }
      if (ValueChanged != null) {
        ValueChanged(this,e);
      }
    }

    public double Minimum {
      get {
        return (double)GetValue(MinimumProperty);
      }
      set {
        SetValue(MinimumProperty,value);
      }
    }
    public double LowerValue {
      get {
        return (double)GetValue(LowerValueProperty);
      }
      set {
        SetValue(LowerValueProperty,value);
      }
    }
    public double MiddleValue {
      get {
        return (double)GetValue(MiddleValueProperty);
      }
      set {
        SetValue(MiddleValueProperty,value);
      }
    }
    public double UpperValue {
      get {
        return (double)GetValue(UpperValueProperty);
      }
      set {
        SetValue(UpperValueProperty,value);
      }
    }
    public double Maximum {
      get {
        return (double)GetValue(MaximumProperty);
      }
      set {
        SetValue(MaximumProperty,value);
      }
    }
  }
}
