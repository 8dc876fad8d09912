// Stand-in for OxyPlot.Wpf's PngExporter: writes a PlotModel as a PNG picture, drawn by
// OxyPlot.SkiaSharp's exporter at 96 dpi.
using System.IO;

namespace OxyPlot.Wpf
{
    public static class PngExporter
    {
        public static void Export(IPlotModel model, Stream stream, int width, int height)
        {
            OxyPlot.SkiaSharp.PngExporter.Export(model, stream, width, height, 96);
        }
    }
}
