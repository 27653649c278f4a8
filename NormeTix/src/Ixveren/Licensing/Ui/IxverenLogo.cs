using System.Windows.Media;

namespace Ixveren.Licensing.Ui
{
    /// <summary>Draws the logo mark at the requested size: a blue gradient square with a white stem, a translucent bowl and a green dot.</summary>
    internal static class IxverenLogo
    {
        public static ImageSource Create(int size)
        {
            // The gradient runs from the top-left corner to the bottom-right corner of the square,
            // in relative coordinates.
            var navy = new LinearGradientBrush(Color.FromRgb(0x0D, 0x6E, 0xFD), Color.FromRgb(0x0A, 0x3D, 0x8F),
                new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
            var drawing = new DrawingGroup
            {
                Transform = new ScaleTransform(size / 64.0, size / 64.0),
                Children =
                {
                    new GeometryDrawing(navy, null, new RectangleGeometry(new System.Windows.Rect(0, 0, 64, 64), 14, 14)),
                    // The mark in drawn form: the left stem, the open right bowl, the accent dot.
                    new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new System.Windows.Rect(18, 14, 10, 36), 3, 3)),
                    new GeometryDrawing(new SolidColorBrush(Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF)), null,
                        Geometry.Parse("M34 22h8a8 8 0 0 1 0 16h-8z")),
                    new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0x5E, 0xE0, 0xA0)), null,
                        new EllipseGeometry(new System.Windows.Point(44, 46), 4, 4)),
                },
            };
            var image = new DrawingImage(drawing);
            // Freezing makes the image immutable, so one instance can be shared and used from any
            // thread.
            image.Freeze();
            return image;
        }
    }
}
