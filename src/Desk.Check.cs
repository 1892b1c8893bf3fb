/*
 * Helpers of the self-test script in Run (Desk.exe --test): screenshots under work/ and the
 * display checks. Like the script, a failed check throws an Exception named after its step.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

partial class Desk
{
    /// <summary>
    /// Lays element out at width×height and writes it as work/name.png at 96 dpi.
    /// </summary>
    void Shot(FrameworkElement element, int width, int height, string name)
    {
        element.Measure(new Size(width, height));
        element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (FileStream stream = File.Create("work/" + name + ".png")) encoder.Save(stream);
    }

    /// <summary>
    /// Captures the widget as it stands, with a finished task in the list.
    /// </summary>
    void Demo(FrameworkElement root) { Shot(root, (int)w.Width, (int)w.Height, "Done10"); }

    /// <summary>
    /// A place on a display that is gone must come back to a present area, and Place and Clamp
    /// must keep the window inside one. The window goes back where it was afterwards.
    /// </summary>
    void TestDisplays()
    {
        Rect[] areas = Areas();
        Rect was = Current();
        // Inside an area, or at its top-left corner where the window is the larger of the two.
        Func<Rect, bool> inside = a => w.Left >= a.Left && w.Top >= a.Top && (w.Left + w.Width <= a.Right || w.Left == a.Left) && (w.Top + w.Height <= a.Bottom || w.Top == a.Top);
        try
        {
            Rect gone = new Rect(areas.Max(a => a.Right) + 5000, areas.Min(a => a.Top) - 5000, w.Width, w.Height);
            Rect back = Target(gone);
            if (!areas.Contains(back)) throw new Exception("display gone");
            Place(back, gone.Left, gone.Top);
            if (!inside(back)) throw new Exception("place");
            w.Left = back.Right - 10;
            w.Top = back.Bottom - 10;
            Clamp();
            if (!areas.Any(inside)) throw new Exception("clamp");
        }
        finally
        {
            w.Left = was.Left;
            w.Top = was.Top;
        }
    }
}
