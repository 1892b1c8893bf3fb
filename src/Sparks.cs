/*
 * Draws a one-shot sparkle burst over a Grid. The constructor puts the element on top of the host.
 * Unless previewing, a roughly 16 ms timer redraws it until 720 ms pass and then removes it.
 * OnRender turns elapsed time into progress t from 0 to 1 and draws a fading ring plus 22
 * particles from it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

internal class Sparks : FrameworkElement
{
    private readonly Point origin;
    private readonly Brush[] colors;
    private readonly System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch();
    private readonly bool test;

    public Sparks(Grid host, Point center, bool preview)
    {
        origin = center;
        test = preview;
        colors = new Brush[]{ new SolidColorBrush(Color.FromRgb(235,158,24)), new SolidColorBrush(Color.FromRgb(255,201,64)), Brushes.White, Brushes.DimGray };
        // Clicks pass through to the controls under the burst.
        IsHitTestVisible = false;
        ClipToBounds = true;
        Panel.SetZIndex(this, 99);
        host.Children.Add(this);
        // A preview gets no timer, so it stays in the host and always renders at t = .27.
        if (test) return;
        clock.Start();
        var timer = new DispatcherTimer{Interval = TimeSpan.FromMilliseconds(16)};
        timer.Tick += delegate
        {
            if (clock.ElapsedMilliseconds >= 720){ timer.Stop(); host.Children.Remove(this); }
            else InvalidateVisual();
        };
        timer.Start();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double t = test ? .27 : Math.Min(1.0, clock.Elapsed.TotalMilliseconds / 720.0);
        // Cubic ease-out: t = .5 gives ease .875, so particles move fast at first and then slow.
        double ease = 1 - Math.Pow(1 - t, 3);
        if (t < .4)
        {
            // The ring fades from .68 to 0 by t = .4 and grows from radius 8 toward 24.
            dc.PushOpacity(.68 * (1 - t / .4));
            dc.DrawEllipse(null, new Pen(colors[1], 1.6), origin, 8 + 16 * ease, 8 + 16 * ease);
            dc.Pop();
        }
        for (int i = 0; i < 22; i++)
        {
            double angle = i * Math.PI / 11 + .18;
            double cx = Math.Cos(angle), cy = Math.Sin(angle);
            // Evaluates as (i*13)%28; for i = 3 it gives 11, so that particle travels 8 + 29*ease.
            double radius = 8 + (18 + i * 13 % 28) * ease;
            // Adding 23*t*t to y moves particles down over time, since y grows downward.
            Point p = origin + new Vector(cx * radius, cy * radius + 23 * t * t - 5 * ease);
            double alpha = Math.Min(1, (1 - t) * 1.65) * (1 - t * .45);
            dc.PushOpacity(alpha);
            // For i = 5, (5+1)%4 selects white.
            Brush brush = colors[(i + i / 4) % 4];
            var pen = new Pen(brush, 2.1 - t){ StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            if (i % 5 == 0)
            {
                double len = 3.8 * (1 - t);
                dc.DrawLine(pen, p - new Vector(len, 0), p + new Vector(len, 0));
                dc.DrawLine(pen, p - new Vector(0, len), p + new Vector(0, len));
            }
            else if (i % 2 == 0) dc.DrawEllipse(brush, null, p, 1.8, 1.8);
            else dc.DrawLine(pen, p, p + new Vector(cx, cy) * (7 * (1 - t)));
            dc.Pop();
        }
    }
}
