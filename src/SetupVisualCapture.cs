/*
 * Writes a PNG snapshot of a window when the POCHIPETA_RENDER_CAPTURE_PATH environment variable
 * names an output path, and does nothing otherwise. It waits 1.5 seconds, then runs on the
 * window's dispatcher at idle priority. It renders the window content over a solid background into
 * a 96 DPI bitmap and saves it, creating the folder if needed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PochipetaSetupStub
{
    internal static class SetupVisualCapture
    {
        private const string OutputEnvironmentVariable = "POCHIPETA_RENDER_CAPTURE_PATH";

        public static void CaptureIfRequested(Window window)
        {
            var path = Environment.GetEnvironmentVariable(OutputEnvironmentVariable);
            if (string.IsNullOrWhiteSpace(path)) return;
            // The call returns at once; the capture finishes later on the dispatcher.
            CaptureAfterLayoutAsync(window, path);
        }

        private static async void CaptureAfterLayoutAsync(Window window, string path)
        {
            await Task.Delay(1500);
            await window.Dispatcher.InvokeAsync(() => Capture(window.Content as FrameworkElement ?? window, path), DispatcherPriority.ApplicationIdle);
        }

        private static void Capture(FrameworkElement visual, string path)
        {
            visual.UpdateLayout();
            // Sizes round up and never fall below 1 pixel, since the bitmap needs positive
            // dimensions. For example, 479.2 x 0 becomes 480 x 1.
            var width = Math.Max(1, (int)Math.Ceiling(visual.ActualWidth));
            var height = Math.Max(1, (int)Math.Ceiling(visual.ActualHeight));
            var bounds = new Rect(0, 0, width, height);
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            var drawing = new DrawingVisual();
            using (var context = drawing.RenderOpen())
            {
                // The opaque fill is drawn first so transparent areas of the visual do not come
                // out transparent in the PNG.
                context.DrawRectangle(new SolidColorBrush(Color.FromRgb(250, 247, 243)), null, bounds);
                context.DrawRectangle(new VisualBrush(visual)
                {
                    AlignmentX = AlignmentX.Left,
                    AlignmentY = AlignmentY.Top,
                    Stretch = Stretch.None,
                    Viewbox = bounds,
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewport = bounds,
                    ViewportUnits = BrushMappingMode.Absolute
                }, null, bounds);
            }
            bitmap.Render(drawing);
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(path))
            {
                encoder.Save(stream);
            }
        }
    }
}
