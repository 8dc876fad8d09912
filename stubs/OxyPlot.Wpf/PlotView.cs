// Stand-in for OxyPlot.Wpf's PlotView: a WPF control that shows a PlotModel. The drawing is handed
// to OxyPlot.SkiaSharp: the model is rendered to a PNG of the control's size, which the control
// draws. It redraws when its size or Model changes and when the model's InvalidatePlot is called
// (from any thread). There is no mouse interaction, tracker or zoom.
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace OxyPlot.Wpf
{
    public class PlotView : Control, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, OnModelChanged));

        private PlotModel _model;
        private BitmapSource _rendered;
        private int _renderPending;
        private double _width;
        private double _height;

        public PlotView()
        {
            Loaded += (sender, e) => { Attach(Model); InvalidatePlot(); };
            Unloaded += (sender, e) => Detach(Model);
        }

        public PlotModel Model
        {
            get { return (PlotModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        /// <summary>
        /// A model is attached to this view while the view is loaded (a model can be attached to
        /// one view at a time), so its InvalidatePlot reaches the view.
        /// </summary>
        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PlotView view = (PlotView)d;
            view._model = (PlotModel)e.NewValue;
            view.Detach((PlotModel)e.OldValue);
            if (view.IsLoaded)
            {
                view.Attach((PlotModel)e.NewValue);
            }
            view.InvalidatePlot();
        }

        private void Attach(PlotModel model)
        {
            if (model != null && model.PlotView != this)
            {
                ((IPlotModel)model).AttachPlotView(this);
            }
        }

        private void Detach(PlotModel model)
        {
            if (model != null && model.PlotView == this)
            {
                ((IPlotModel)model).AttachPlotView(null);
            }
        }

        /// <summary>Schedules one redraw on the control's thread; may be called from any thread.</summary>
        public void InvalidatePlot(bool updateData = true)
        {
            if (Interlocked.Exchange(ref _renderPending, 1) == 0)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Render));
            }
        }

        private void Render()
        {
            Interlocked.Exchange(ref _renderPending, 0);
            PlotModel model = Model;
            int width = (int)ActualWidth;
            int height = (int)ActualHeight;
            _rendered = null;
            if (model != null && width > 0 && height > 0)
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    // Code that changes the model's series from another thread locks SyncRoot too.
                    lock (model.SyncRoot)
                    {
                        PngExporter.Export(model, stream, width, height);
                    }
                    stream.Position = 0;
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    _rendered = image;
                }
            }
            InvalidateVisual();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            _width = sizeInfo.NewSize.Width;
            _height = sizeInfo.NewSize.Height;
            InvalidatePlot();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Rect area = new Rect(0, 0, ActualWidth, ActualHeight);
            drawingContext.DrawRectangle(Background ?? Brushes.Transparent, null, area);
            if (_rendered != null)
            {
                drawingContext.DrawImage(_rendered, area);
            }
        }

        #region IPlotView (what PlotModel calls; the interaction members do nothing)

        public PlotModel ActualModel
        {
            get { return _model; }
        }

        Model IView.ActualModel
        {
            get { return ActualModel; }
        }

        public IController ActualController
        {
            get { return null; }
        }

        public OxyRect ClientArea
        {
            get { return new OxyRect(0, 0, _width, _height); }
        }

        public void HideTracker()
        {
        }

        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
        }

        public void HideZoomRectangle()
        {
        }

        public void ShowZoomRectangle(OxyRect rectangle)
        {
        }

        public void SetCursorType(CursorType cursorType)
        {
        }

        public void SetClipboardText(string text)
        {
        }

        #endregion
    }
}
