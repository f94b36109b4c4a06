/*
 * Stand-in for STYLE's style engine (Assets\generate.exe), a neural-network
 * renderer that is not part of this repository and is not rebuilt here.
 * It takes the engine's arguments as MainWindow builds them:
 *   <input image> --out <model file> --model <output image> -g <gpu>
 *   [--resize "W,H"] [--nonwm] [--original_colors] [--smooth] [--cipher <value>]
 * and, in place of the style, posterises the image (turning its colours unless
 * --original_colors is given), fits it inside W x H, draws a "STYLE" watermark
 * unless --nonwm is given, and saves it in the format of the output's extension.
 * The model file must exist but is not read; the cipher is ignored.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Generate
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Stopwatch timer = Stopwatch.StartNew();
            string input = LocalPath(args[0]);
            string model = "";
            string output = "";
            string resize = "";
            bool watermark = true;
            bool originalColours = false;

            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--out": model = LocalPath(args[++i]); break;
                    case "--model": output = LocalPath(args[++i]); break;
                    case "--resize": resize = args[++i]; break;
                    case "-g": case "--cipher": i++; break;
                    case "--nonwm": watermark = false; break;
                    case "--original_colors": originalColours = true; break;
                }
            }

            if (!File.Exists(input))
            {
                return Fail("Input image not found: " + input);
            }
            if (!File.Exists(model))
            {
                return Fail("Model file not found: " + model);
            }
            ImageFormat format = FormatOf(output);
            if (format == null)
            {
                return Fail("Output format not supported: " + output);
            }

            Console.WriteLine("Loading image " + input);
            Bitmap image;
            using (Image loaded = Image.FromFile(input))
            {
                Size size = loaded.Size;
                Console.WriteLine("Loading model " + model);
                if (resize != "")
                {
                    string[] box = resize.Split(',');
                    double scale = Math.Min(double.Parse(box[0]) / size.Width, double.Parse(box[1]) / size.Height);
                    size = new Size(Math.Max(1, (int)Math.Round(size.Width * scale)), Math.Max(1, (int)Math.Round(size.Height * scale)));
                    Console.WriteLine("Resizing to " + size.Width + "x" + size.Height);
                }
                image = new Bitmap(loaded, size);
            }

            Stylise(image, originalColours);

            if (watermark)
            {
                Console.WriteLine("Drawing watermark");
                DrawWatermark(image);
            }

            Console.WriteLine("Saving " + output);
            image.Save(output, format);
            image.Dispose();
            Console.WriteLine("Time taken: " + timer.Elapsed.TotalSeconds.ToString("0.00") + "s");
            return 0;
        }

        // Paths come with Windows separators; elsewhere (Mono) they are turned into local ones.
        private static string LocalPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        private static int Fail(string message)
        {
            Console.Error.WriteLine(message);
            return 1;
        }

        private static ImageFormat FormatOf(string path)
        {
            switch (Path.GetExtension(path).ToLower())
            {
                case ".png": return ImageFormat.Png;
                case ".jpg": case ".jpeg": return ImageFormat.Jpeg;
                case ".bmp": return ImageFormat.Bmp;
                case ".gif": return ImageFormat.Gif;
            }
            return null;
        }

        // Posterises each channel to four levels; unless the original colours are kept,
        // the channels are also turned (red from blue, green from red, blue from green).
        private static void Stylise(Bitmap image, bool originalColours)
        {
            Rectangle all = new Rectangle(0, 0, image.Width, image.Height);
            BitmapData data = image.LockBits(all, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            byte[] row = new byte[image.Width * 4];
            int step = 10;
            for (int y = 0; y < image.Height; y++)
            {
                IntPtr start = data.Scan0 + y * data.Stride;
                Marshal.Copy(start, row, 0, row.Length);
                for (int x = 0; x < row.Length; x += 4)
                {
                    byte b = Posterise(row[x]), g = Posterise(row[x + 1]), r = Posterise(row[x + 2]);
                    row[x] = originalColours ? b : g;
                    row[x + 1] = originalColours ? g : r;
                    row[x + 2] = originalColours ? r : b;
                }
                Marshal.Copy(row, 0, start, row.Length);
                while ((y + 1) * 100 >= step * image.Height)
                {
                    Console.WriteLine("Styling " + step + "%");
                    step += 10;
                }
            }
            image.UnlockBits(data);
        }

        private static byte Posterise(byte value)
        {
            return (byte)(value / 64 * 85);
        }

        private static void DrawWatermark(Bitmap image)
        {
            using (Graphics graphics = Graphics.FromImage(image))
            using (Font font = new Font(FontFamily.GenericSansSerif, Math.Max(8, image.Height / 16), GraphicsUnit.Pixel))
            {
                SizeF text = graphics.MeasureString("STYLE", font);
                PointF at = new PointF(image.Width - text.Width - 4, image.Height - text.Height - 4);
                graphics.DrawString("STYLE", font, Brushes.Black, at.X + 1, at.Y + 1);
                graphics.DrawString("STYLE", font, Brushes.White, at);
            }
        }
    }
}
