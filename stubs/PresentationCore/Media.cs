// Stand-in for the parts of WPF's PresentationCore that the business code touches (colours, brushes, visibility,
// bitmaps), so that it runs under Mono, which has no WPF. Plain values: nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace System.Windows
{
    public enum Visibility
    {
        Visible = 0,
        Hidden = 1,
        Collapsed = 2
    }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        public static Color FromRgb(byte r, byte g, byte b)
        {
            return FromArgb(255, r, g, b);
        }

        public override string ToString()
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public sealed class ColorConverter
    {
        /// <summary>"#RGB", "#ARGB", "#RRGGBB" or "#AARRGGBB".</summary>
        public static object ConvertFromString(string value)
        {
            // Only hex forms are read. A colour name such as Red throws FormatException here,
            // though WPF accepts it, and null throws where WPF returns null.
            string hex = (value ?? string.Empty).Trim().TrimStart('#');
            if (hex.Length == 3 || hex.Length == 4)
                hex = string.Concat(Array.ConvertAll(hex.ToCharArray(), c => new string(c, 2)));
            if (hex.Length == 6)
                hex = "FF" + hex;
            if (hex.Length != 8)
                throw new FormatException("Token is not valid.");
            uint argb = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }
    }

    public abstract class Brush
    {
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }

    public static class Brushes
    {
        /// <summary>
        /// Each access builds a new brush that can be changed, unlike WPF, which returns one shared
        /// frozen brush per name.
        /// </summary>
        public static SolidColorBrush Black => new SolidColorBrush(Color.FromRgb(0, 0, 0));
        public static SolidColorBrush Blue => new SolidColorBrush(Color.FromRgb(0, 0, 255));
        public static SolidColorBrush LightGray => new SolidColorBrush(Color.FromRgb(211, 211, 211));
        public static SolidColorBrush Red => new SolidColorBrush(Color.FromRgb(255, 0, 0));
        public static SolidColorBrush White => new SolidColorBrush(Color.FromRgb(255, 255, 255));
    }

    public class FontFamily
    {
        public FontFamily(string familyName)
        {
            Source = familyName;
        }

        public string Source { get; }
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption
    {
        Default = 0,
        OnDemand = 0,
        OnLoad = 1,
        None = 2
    }

    public abstract class BitmapSource
    {
        internal abstract System.Drawing.Bitmap Imagem { get; }
    }

    public sealed class BitmapImage : BitmapSource
    {
        private System.Drawing.Bitmap imagem;

        public BitmapCacheOption CacheOption { get; set; }
        public Stream StreamSource { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
            // CacheOption is ignored. The System.Drawing bitmap keeps reading StreamSource, so the
            // stream must stay open while the image is in use, unlike WPF's OnLoad.
            imagem = new System.Drawing.Bitmap(StreamSource);
        }

        internal override System.Drawing.Bitmap Imagem => imagem;
    }

    public sealed class BitmapFrame : BitmapSource
    {
        private readonly BitmapSource origem;

        private BitmapFrame(BitmapSource origem)
        {
            this.origem = origem;
        }

        public static BitmapFrame Create(BitmapSource source)
        {
            return new BitmapFrame(source);
        }

        internal override System.Drawing.Bitmap Imagem => origem.Imagem;
    }

    public abstract class BitmapEncoder
    {
        public IList<BitmapFrame> Frames { get; } = new List<BitmapFrame>();

        public void Save(Stream stream)
        {
            Frames[0].Imagem.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
        }
    }

    public sealed class BmpBitmapEncoder : BitmapEncoder
    {
    }
}
