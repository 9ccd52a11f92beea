using System;
using System.IO;
using librsvgdotnet;

namespace example
{
    /// <summary>
    /// Renders an SVG file into a PNG file:
    /// example.exe input.svg output.png WIDTH HEIGHT [stretch]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            bool stretch = args.Length > 4 && args[4] == "stretch";

            using (var svg = new SVGImage(File.ReadAllText(args[0])))
            using (var bmp = svg.Image(int.Parse(args[2]), int.Parse(args[3]), stretch))
            {
                bmp.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                Console.WriteLine("wrote {0}x{1} to {2}", bmp.Width, bmp.Height, args[1]);
            }
        }
    }
}
