/*
 * Converts images to and from Base64 text and splits or joins pipe-separated lists. Encoding
 * redraws the source into a 32-bit ARGB bitmap and saves it as PNG, so every encoded string holds
 * PNG data whatever the input format. Decoding returns null rather than throwing on bad input.
 */
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace App.Dialogs;

static class ImageBase64Codec
{
    const int MaxEntries = 9999;

    
    public static string FileToBase64(string path)
    {
        using Image image = Image.FromFile(path);
        return ImageToBase64(image);
    }

    
    public static string ImageToBase64(Image image)
    {
        
        // Normalise to 32-bpp ARGB to avoid storing indexed/16-bit formats
        using var bitmap = new Bitmap(image.Width, image.Height,
            PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            // Nearest-neighbour sampling with a half-pixel offset copies the pixels at the same
            // size without smoothing them.
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode   = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            graphics.DrawImage(image, 0, 0, image.Width, image.Height);
        }

        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png); // lossless
        return Convert.ToBase64String(stream.ToArray());
    }

    
    public static Image? Base64ToImage(string base64)
    {
        try
        {
            byte[]      bytes  = Convert.FromBase64String(base64);
            // The stream is not disposed, because Image.FromStream needs it to stay open for as
            // long as the returned image is used.
            var         stream = new MemoryStream(bytes);
            return Image.FromStream(stream);
        }
        catch { return null; }
    }

    
    public static List<string> SplitPipeList(string text)
    {
        if (string.IsNullOrEmpty(text)) return [];
        // Empty segments are dropped, so "a||b|" yields ["a", "b"].
        return text.Split('|')
                .Where(x => !string.IsNullOrEmpty(x))
                .ToList();
    }

    
    public static string JoinPipeList(List<string> items)
        => string.Join(Strings.S(), items.Where(x => !string.IsNullOrEmpty(x)));
}
