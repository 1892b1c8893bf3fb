/*
 * Each menu item gets a small handler object that holds its value and, on click, writes the option
 * into desk.s and saves. Tone and transparency changes also redraw the theme or light. MenuScope
 * reads the checked state of the mode and ink items. Screen and scale picks hand their values to
 * MoveTo and ApplyScale without saving here.
 */
using System.Windows;
using System.Windows.Controls;

/// <summary>菜单中的模式、墨色、屏幕、外观、缩放、色调和透明度选项。</summary>
partial class Desk
{
    private sealed class MenuScope
    {
        public MenuItem mode;
        public MenuItem ink;
        public Desk desk;

        public void QuietClicked(object sender, RoutedEventArgs e)
        {
            // IsChecked is read as it stands when Click arrives and stored directly.
            desk.s.Quiet = mode.IsChecked;
            desk.Save();
        }

        public void InkClicked(object sender, RoutedEventArgs e)
        {
            desk.s.LightInk = ink.IsChecked;
            desk.Save();
        }
    }

    private sealed class ScreenPick
    {
        public MenuScope menu;
        public Rect dest;

        public void MoveClicked(object sender, RoutedEventArgs e)
        {
            menu.desk.MoveTo(dest);
        }
    }

    private sealed class FacePick
    {
        public MenuScope menu;
        public int chosen;

        public void FaceClicked(object sender, RoutedEventArgs e)
        {
            menu.desk.SetFace(chosen);
            menu.desk.Save();
        }
    }

    private sealed class ScalePick
    {
        public MenuScope menu;
        public int step;

        public void ScaleClicked(object sender, RoutedEventArgs e)
        {
            menu.desk.ApplyScale(step);
        }
    }

    private sealed class TonePick
    {
        public MenuScope menu;
        public int tone;

        public void ToneClicked(object sender, RoutedEventArgs e)
        {
            menu.desk.s.Tone = tone;
            // The theme is reapplied first. Then the last category is chosen again so its colours
            // follow the new tone, and the light is redrawn.
            menu.desk.Theme();
            menu.desk.Choose(menu.desk.s.LastCategory);
            menu.desk.DrawLight(menu.desk.light);
            menu.desk.Save();
        }
    }

    private sealed class AlphaPick
    {
        public MenuScope menu;
        public int percent;

        public void AlphaClicked(object sender, RoutedEventArgs e)
        {
            // Tone 3 keeps its own transparency in NightAlpha; other tones use QuietAlpha. percent
            // is a percentage, so 80 stores 0.8.
            if (menu.desk.s.Tone == 3) menu.desk.s.NightAlpha = percent / 100d; else menu.desk.s.QuietAlpha = percent / 100d;
            menu.desk.DrawLight(menu.desk.light);
            menu.desk.Save();
        }
    }
}
