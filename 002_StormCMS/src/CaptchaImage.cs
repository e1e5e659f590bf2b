using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace StormCMS
{
    /// <summary>
    /// A captcha picture: a random text, each character warped, over background noise and crossed
    /// by noise lines, as strong as LineNoise, BackgroundNoise and FontWarp say. The instance keeps
    /// its Text, so that the answer can be compared with it later.
    /// </summary>
    public class CaptchaImage
    {
        public enum LineNoiseLevel { None, Low, Medium, High, Extreme }
        public enum BackgroundNoiseLevel { None, Low, Medium, High, Extreme }
        public enum FontWarpFactor { None, Low, Medium, High, Extreme }

        // Letters and digits that cannot be taken one for another (no 0/O, 1/I/l).
        private const string Chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private const int Width = 180;
        private const int Height = 50;

        private static readonly Random random = new Random();
        private readonly string text;

        public LineNoiseLevel LineNoise;
        public BackgroundNoiseLevel BackgroundNoise;
        public FontWarpFactor FontWarp;

        public CaptchaImage()
        {
            char[] c = new char[5];
            lock (random)
                for (int i = 0; i < c.Length; i++)
                    c[i] = Chars[random.Next(Chars.Length)];
            text = new string(c);
        }

        /// <summary>The text drawn in the picture.</summary>
        public string Text
        {
            get { return text; }
        }

        public Image RenderImage()
        {
            Bitmap bmp = new Bitmap(Width, Height);
            lock (random)
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = TextRenderingHint.AntiAlias;
                    g.Clear(Color.White);
                    drawBackgroundNoise(g);
                    drawText(g);
                    drawLineNoise(g);
                }
            }
            return bmp;
        }

        private void drawBackgroundNoise(Graphics g)
        {
            // Level n scatters n * 1/15 of the area in small specks.
            int count = (int)BackgroundNoise * Width * Height / 15 / 9;
            using (Brush b = new SolidBrush(Color.FromArgb(170, 170, 170)))
                for (int i = 0; i < count; i++)
                    g.FillEllipse(b, random.Next(Width), random.Next(Height), random.Next(1, 4), random.Next(1, 4));
        }

        private void drawText(Graphics g)
        {
            int cell = Width / text.Length;
            // Each corner of a character's box moves by up to this many pixels.
            float warp = (int)FontWarp * cell / 10f;
            using (FontFamily family = new FontFamily(GenericFontFamilies.SansSerif))
            using (Brush b = new SolidBrush(Color.FromArgb(40, 40, 90)))
            {
                for (int i = 0; i < text.Length; i++)
                {
                    RectangleF box = new RectangleF(i * cell, 0, cell, Height);
                    using (GraphicsPath path = new GraphicsPath())
                    using (StringFormat format = new StringFormat())
                    {
                        format.Alignment = StringAlignment.Center;
                        format.LineAlignment = StringAlignment.Center;
                        path.AddString(text[i].ToString(), family, (int)FontStyle.Bold, Height * 0.7f, box, format);
                        if (warp > 0 && path.PointCount > 0)
                        {
                            // The box's corners move at random and each point of the outline
                            // follows bilinearly (GraphicsPath.Warp is missing from libgdiplus).
                            PointF tl = shift(box.Left, box.Top, warp), tr = shift(box.Right, box.Top, warp);
                            PointF bl = shift(box.Left, box.Bottom, warp), br = shift(box.Right, box.Bottom, warp);
                            PointF[] points = path.PathPoints;
                            for (int j = 0; j < points.Length; j++)
                            {
                                float u = (points[j].X - box.Left) / box.Width, v = (points[j].Y - box.Top) / box.Height;
                                points[j] = new PointF(
                                    (1 - u) * (1 - v) * tl.X + u * (1 - v) * tr.X + (1 - u) * v * bl.X + u * v * br.X,
                                    (1 - u) * (1 - v) * tl.Y + u * (1 - v) * tr.Y + (1 - u) * v * bl.Y + u * v * br.Y);
                            }
                            using (GraphicsPath warped = new GraphicsPath(points, path.PathTypes))
                                g.FillPath(b, warped);
                        }
                        else
                            g.FillPath(b, path);
                    }
                }
            }
        }

        private void drawLineNoise(Graphics g)
        {
            int count = (int)LineNoise * 2;
            using (Pen p = new Pen(Color.FromArgb(90, 90, 120), 1 + (int)LineNoise / 2))
                for (int i = 0; i < count; i++)
                    g.DrawBezier(p, point(), point(), point(), point());
        }

        private static PointF shift(float x, float y, float by)
        {
            return new PointF(x + (float)(random.NextDouble() * 2 - 1) * by, y + (float)(random.NextDouble() * 2 - 1) * by);
        }

        private static PointF point()
        {
            return new PointF(random.Next(Width), random.Next(Height));
        }
    }
}
