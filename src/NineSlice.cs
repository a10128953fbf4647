/*
 * Draws a bitmap as a nine-slice frame. Slice cuts the source, in whole pixels, into four corners,
 * four edges and a center, and Border sets how wide those margins are drawn in device-independent
 * units. The nine pieces are cut once and cached; a change to Source or Slice clears the cache,
 * while a change to Border only triggers a redraw. OnRender keeps the corners fixed and stretches
 * the edges and center to fill ActualWidth and ActualHeight.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Updater
{
    public sealed class NineSlice : FrameworkElement
    {
        /// <summary>
        /// The change callback clears the cache, and AffectsRender schedules OnRender, which
        /// rebuilds the pieces.
        /// </summary>
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(ImageSource), typeof(NineSlice),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender,
                    (d, e) => ((NineSlice)d)._cache = null));

        public static readonly DependencyProperty SliceProperty =
            DependencyProperty.Register("Slice", typeof(Thickness), typeof(NineSlice),
                new FrameworkPropertyMetadata(new Thickness(16), FrameworkPropertyMetadataOptions.AffectsRender,
                    (d, e) => ((NineSlice)d)._cache = null));

        public static readonly DependencyProperty BorderProperty =
            DependencyProperty.Register("Border", typeof(Thickness), typeof(NineSlice),
                new FrameworkPropertyMetadata(new Thickness(8), FrameworkPropertyMetadataOptions.AffectsRender));

        private CroppedBitmap[] _cache;

        public ImageSource Source
        {
            get { return (ImageSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public Thickness Slice
        {
            get { return (Thickness)GetValue(SliceProperty); }
            set { SetValue(SliceProperty, value); }
        }

        public Thickness Border
        {
            get { return (Thickness)GetValue(BorderProperty); }
            set { SetValue(BorderProperty, value); }
        }

        public NineSlice()
        {
            // The element is decorative only: hit testing is off, so clicks reach whatever lies
            // beneath it.
            IsHitTestVisible = false;
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        }

        private CroppedBitmap[] Pieces()
        {
            if (_cache != null) return _cache;
            // Only a BitmapSource can be cut. Any other ImageSource yields null, nothing is drawn,
            // and nothing is cached, so the attempt repeats on every render.
            BitmapSource bmp = Source as BitmapSource;
            if (bmp == null) return null;
            int w = bmp.PixelWidth, h = bmp.PixelHeight;
            // Slice values are truncated to whole pixels, so 7.9 becomes 7.
            int l = (int)Slice.Left, t = (int)Slice.Top, ri = (int)Slice.Right, bo = (int)Slice.Bottom;
            // A non-empty middle column and middle row are required. For example, a 32 px wide
            // image with Left 16 and Right 16 gives 32 >= 32, and nothing is drawn.
            if (l + ri >= w || t + bo >= h) return null;

            // Column boundaries in source pixels. With w=64, l=16 and ri=16, xs is {0,16,48,64},
            // giving columns 16, 32 and 16 pixels wide.
            var xs = new[] { 0, l, w - ri, w };
            var ys = new[] { 0, t, h - bo, h };
            var cache = new CroppedBitmap[9];
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    var rect = new Int32Rect(xs[col], ys[row], xs[col + 1] - xs[col], ys[row + 1] - ys[row]);
                    var piece = new CroppedBitmap(bmp, rect);
                    // Frozen pieces are immutable and can be shared and drawn without further
                    // change tracking.
                    piece.Freeze();
                    // Pieces are stored row by row: indices 0–2 are the top row, index 4 is the
                    // center, and 6–8 are the bottom row.
                    cache[row * 3 + col] = piece;
                }
            }
            _cache = cache;
            return cache;
        }

        protected override void OnRender(DrawingContext dc)
        {
            var p = Pieces();
            double w = ActualWidth, h = ActualHeight;
            if (p == null || w <= 0 || h <= 0) return;

            // Each drawn margin is capped at half the element's size, so opposite margins never
            // overlap. For example, a width of 10 with Border.Left 8 draws a left margin of 5.
            double left = System.Math.Min(Border.Left, w / 2);
            double right = System.Math.Min(Border.Right, w / 2);
            double top = System.Math.Min(Border.Top, h / 2);
            double bottom = System.Math.Min(Border.Bottom, h / 2);

            var cx = new[] { 0, left, w - right, w };
            var cy = new[] { 0, top, h - bottom, h };
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    double cw = cx[col + 1] - cx[col], ch = cy[row + 1] - cy[row];
                    // Because of the caps above, a cell can only reach zero size, never a negative
                    // one. This happens, for example, when left plus right equals the width, and
                    // that cell is skipped.
                    if (cw <= 0 || ch <= 0) continue;
                    // Each piece is drawn half a unit larger than its cell, so it overlaps its
                    // neighbour and covers hairline seams where edges fall on fractional
                    // positions.
                    dc.DrawImage(p[row * 3 + col], new Rect(cx[col], cy[row], cw + 0.5, ch + 0.5));
                }
            }
        }
    }
}
