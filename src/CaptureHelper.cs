using System.Drawing;

namespace FrameTranslatePc
{
    internal static class CaptureHelper
    {
        /// <summary>
        /// Copies the selected area of the screen into a new bitmap that the caller disposes.
        /// Bounds and Path are in overlay client coordinates, whose screen origin is
        /// VirtualBounds.Location. A lasso paints everything outside its path white, unless
        /// alternate asks for the plain bounding rectangle.
        /// </summary>
        public static Bitmap Capture(SelectionResult result, bool alternate)
        {
            Rectangle area = Rectangle.Round(result.Bounds);
            Bitmap bitmap = new Bitmap(area.Width, area.Height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(result.VirtualBounds.X + area.X, result.VirtualBounds.Y + area.Y, 0, 0, area.Size);
                if (result.IsLasso && !alternate)
                {
                    using (Region outside = new Region(area))
                    {
                        outside.Exclude(result.Path);
                        outside.Translate(-area.X, -area.Y);
                        graphics.FillRegion(Brushes.White, outside);
                    }
                }
            }
            return bitmap;
        }
    }
}
