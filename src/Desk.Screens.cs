/*
 * Places the window on the displays: the work areas of all screens with the primary first, the
 * area a rectangle belongs to, keeping the window inside it after a drag, a move to another
 * display or a display change, and the shared edge resize. The screens report device pixels;
 * Areas turns them into the device-independent units of w.Left and w.Top, as Handles does with
 * the pointer. Lower keeps the widget behind other windows.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Forms = System.Windows.Forms;

partial class Desk
{
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

    Rect[] Areas()
    {
        // At 150% the primary screen is 1920 pixels and 1280 units wide, so k is 2/3.
        double k = SystemParameters.PrimaryScreenWidth / Forms.Screen.PrimaryScreen.Bounds.Width;
        return Forms.Screen.AllScreens.OrderBy(x => !x.Primary)
            .Select(x => new Rect(x.WorkingArea.X * k, x.WorkingArea.Y * k, x.WorkingArea.Width * k, x.WorkingArea.Height * k)).ToArray();
    }

    /// <summary>
    /// The area that holds most of r; when none overlaps it, the nearest to r's centre. Ties keep
    /// the earlier area, so the primary wins them.
    /// </summary>
    Rect Target(Rect r)
    {
        Rect[] areas = Areas();
        Func<Rect, double> overlap = a => { Rect o = Rect.Intersect(a, r); return o.IsEmpty ? 0 : o.Width * o.Height; };
        Rect best = areas.OrderByDescending(overlap).First();
        if (overlap(best) > 0) return best;
        Point c = new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
        return areas.OrderBy(a => Math.Pow(Math.Max(0, Math.Max(a.Left - c.X, c.X - a.Right)), 2) + Math.Pow(Math.Max(0, Math.Max(a.Top - c.Y, c.Y - a.Bottom)), 2)).First();
    }

    Rect Current() { return new Rect(w.Left, w.Top, w.Width, w.Height); }

    /// <summary>
    /// Puts the window at left/top, moved just enough to lie inside area; a window larger than the
    /// area keeps its top-left corner in it.
    /// </summary>
    void Place(Rect area, double left, double top)
    {
        w.Left = Math.Max(area.Left, Math.Min(left, area.Right - w.Width));
        w.Top = Math.Max(area.Top, Math.Min(top, area.Bottom - w.Height));
    }

    void Drop() { Clamp(); Save(); }

    void MoveTo(Rect dest)
    {
        Rect target = Target(dest);
        w.Left = target.Left;
        w.Top = target.Top;
        // In compact mode the height becomes 141*Zoom, capped by the target's height. Clamp then
        // keeps the window inside the area before saving.
        if (compact) w.Height = Math.Min(Zoom * 141, target.Height);
        Clamp();
        Save();
    }

    /// <summary>
    /// SystemEvents may call from its own thread, so the work goes through the window's
    /// dispatcher.
    /// </summary>
    void DisplayChanged(object sender, EventArgs e) { w.Dispatcher.BeginInvoke(new Action(Drop)); }

    /// <summary>
    /// Sends the window to the bottom of the z-order (HWND_BOTTOM) without moving, sizing or
    /// activating it.
    /// </summary>
    void Lower() { SetWindowPos(handle, new IntPtr(1), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010); }

    /// <summary>
    /// Drags edge (n, s, e, w or a corner) of bounds by dx/dy and stores the size in s, never
    /// below 316×450 times Zoom.
    /// </summary>
    void Resize(string edge, Rect bounds, double dx, double dy)
    {
        double minWidth = Math.Ceiling(316 * Zoom), minHeight = Math.Ceiling(450 * Zoom);
        double left = bounds.Left, top = bounds.Top, width = bounds.Width, height = bounds.Height;
        if (edge.Contains("e")) width = Math.Max(minWidth, bounds.Width + dx);
        if (edge.Contains("s")) height = Math.Max(minHeight, bounds.Height + dy);
        // West and north keep the opposite edge fixed: with Left 100, Width 300 (Right 400) and dx
        // −50, the width becomes 350 and Left becomes 50. When the minimum wins, Left becomes
        // Right − minimum, so the panel does not slide.
        if (edge.Contains("w")) { width = Math.Max(minWidth, bounds.Width - dx); left = bounds.Right - width; }
        if (edge.Contains("n")) { height = Math.Max(minHeight, bounds.Height - dy); top = bounds.Bottom - height; }
        w.Left = left;
        w.Top = top;
        w.Width = s.Width = width;
        w.Height = s.Height = height;
    }
}
