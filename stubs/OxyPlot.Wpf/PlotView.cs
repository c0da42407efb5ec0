// Stand-in for the OxyPlot.Wpf package (its PlotView control), which no registry here serves.
// It shows the page's PlotModel as a bitmap rendered by OxyPlot.SkiaSharp's PngExporter;
// the tracker, zoom rectangle, cursor and clipboard members do nothing.
using System;
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    /// <summary>
    /// Setting Model moves the view's attachment from the old PlotModel to the new one.
    /// InvalidatePlot updates the model under SyncRoot, then queues Redraw on the dispatcher, which
    /// exports a PNG at the current size and draws it stretched over the control; with no model, or
    /// below one pixel, it draws nothing.
    /// </summary>
    public class PlotView : FrameworkElement, IPlotView
    {
        private PlotModel model;
        private BitmapSource image;

        public PlotModel Model
        {
            get { return model; }
            set
            {
                if (model != null) ((IPlotModel)model).AttachPlotView(null);
                model = value;
                if (model != null) ((IPlotModel)model).AttachPlotView(this);
                InvalidatePlot(true);
            }
        }

        public PlotModel ActualModel { get { return model; } }
        Model IView.ActualModel { get { return model; } }
        public IPlotController ActualController { get { return null; } }
        IController IView.ActualController { get { return null; } }
        public OxyRect ClientArea { get { return new OxyRect(0, 0, ActualWidth, ActualHeight); } }

        public void InvalidatePlot(bool updateData = true)
        {
            PlotModel current = model;
            if (current != null)
                lock (current.SyncRoot) ((IPlotModel)current).Update(updateData);
            Dispatcher.BeginInvoke(new Action(Redraw));
        }

        private void Redraw()
        {
            image = null;
            PlotModel current = model;
            if (current != null && ActualWidth >= 1 && ActualHeight >= 1)
            {
                using (var stream = new MemoryStream())
                {
                    lock (current.SyncRoot)
                        new OxyPlot.SkiaSharp.PngExporter { Width = (int)ActualWidth, Height = (int)ActualHeight }.Export(current, stream);
                    stream.Position = 0;
                    image = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                }
            }
            InvalidateVisual();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
                            double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            Redraw();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (image != null) drawingContext.DrawImage(image, new Rect(0, 0, ActualWidth, ActualHeight));
        }

        public void HideTracker() { }
        public void ShowTracker(TrackerHitResult trackerHitResult) { }
        public void HideZoomRectangle() { }
        public void ShowZoomRectangle(OxyRect rectangle) { }
        public void SetCursorType(CursorType cursorType) { }
        public void SetClipboardText(string text) { }
    }
}
