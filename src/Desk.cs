/*
 * Builds the panel's interactive pieces: resize handles, category and urgency controls drawn from
 * vector paths, an urgency popup menu, and thumbnail strips for pictures. Pictures arrive by
 * paste, drop or clipboard, are written as PNG files under a fresh GUID name, and only their ids
 * are kept in lists held by s (s.Photos, each task's Photos, each history entry's Photos).
 * ReleaseUnused later deletes files recorded in touchedImages that no saved or in-memory state
 * still names. Commit turns the draft into an Item at the front of s.Tasks and removes it again if
 * Save fails. Blend, Paint and Hold support the idle fade.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Serialization;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

partial class Desk
{
    /// <summary>
    /// Adds eight nearly invisible hit areas to the "frame" grid, one per edge and corner; the
    /// brush has alpha 1, so each border receives mouse input without being seen.
    /// </summary>
    void Handles()
    {
        foreach (var dir in new[] { "n", "s", "e", "w", "nw", "se", "ne", "sw" })
        {
            // Two-letter names are the corners; they are 20×20, while edges are 10 thick and
            // stretch along their side (NaN size plus Stretch alignment).
            bool corner = dir.Length == 2;
            Border h = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
                Width = corner ? 20 : ((dir == "n" || dir == "s") ? double.NaN : 10),
                Height = corner ? 20 : ((dir == "e" || dir == "w") ? double.NaN : 10),
                HorizontalAlignment = dir.Contains("w") ? HorizontalAlignment.Left : dir.Contains("e") ? HorizontalAlignment.Right : HorizontalAlignment.Stretch,
                VerticalAlignment = dir.Contains("n") ? VerticalAlignment.Top : dir.Contains("s") ? VerticalAlignment.Bottom : VerticalAlignment.Stretch,
                Cursor = corner ? ((dir == "nw" || dir == "se") ? Cursors.SizeNWSE : Cursors.SizeNESW) : ((dir == "n" || dir == "s") ? Cursors.SizeNS : Cursors.SizeWE)
            };
            Get<Grid>("frame").Children.Add(h);
            // Per-handle drag state, shared by the three handlers below: set on press, read on
            // every move.
            Point start = new Point(); Rect original = new Rect(); Matrix transform = Matrix.Identity;
            h.MouseLeftButtonDown += (x, y) =>
            {
                start = w.PointToScreen(y.GetPosition(w));
                original = new Rect(w.Left, w.Top, w.Width, w.Height);
                // Read on each press, so a move to a monitor with a different scale uses the
                // current factors.
                transform = PresentationSource.FromVisual(w).CompositionTarget.TransformToDevice;
                // Capture keeps MouseMove arriving after the pointer leaves the thin border during
                // a fast drag.
                h.CaptureMouse();
                y.Handled = true;
            };
            h.MouseMove += (x, y) =>
            {
                if (!h.IsMouseCaptured)
                    return;
                // Example at 150% scale: a 15-pixel pointer move gives M11 = 1.5 and dx = 10.
                Point now = w.PointToScreen(y.GetPosition(w));
                // Screen points do not shift when a west or north drag moves the window; they are
                // device pixels, while w.Left/w.Top are device-independent units.
                double dx = (now.X - start.X) / transform.M11, dy = (now.Y - start.Y) / transform.M22;
                // Every move starts again from the rectangle saved on press, so the deltas never
                // accumulate.
                Resize(dir, original, dx, dy);
                y.Handled = true;
            };
            h.MouseLeftButtonUp += (x, y) => { if (h.IsMouseCaptured) h.ReleaseMouseCapture(); };
            // LostMouseCapture fires both after the release above and when capture is taken away
            // some other way, so either ending saves.
            h.LostMouseCapture += (x, y) => Save();            // end of interaction: save once
        }
    }
    /// <summary>
    /// Re-runs Place at w's present Left and Top, with the target from Target(Current()).
    /// </summary>
    void Clamp() { Place(Target(Current()), w.Left, w.Top); }
    /// <summary>
    /// Only "work" and "life" have their own labels; any other value, null included, gets the third
    /// label.
    /// </summary>
    string Kind(string kind) { return kind == "work" ? "工作" : kind == "life" ? "生活" : "未分类"; }
    FrameworkElement Icon(string kind, Brush ink, bool caption)
    {
        // Path data on a 24×24 grid; any kind other than work or life gets the third shape.
        string data = kind == "work" ? "M4 16 V5 Q4 4 5 4 H19 Q20 4 20 5 V16 Z M4 16 L1 19 Q1 20 3 20 H21 Q23 20 23 19 L20 16 M10 18 H14"
            : kind == "life" ? "M12 4 C2 4 2 16 12 16 C22 16 22 4 12 4 Z M12 4 Q11 1 14 1 M9 9 V9.6 M15 9 V9.6 M10 12 Q12 14 14 12 M4 22 Q5 16 12 16 Q19 16 20 22 Z"
            : "M3 3 H12 L22 13 L13 22 L3 12 Z M7 7 L8 8";
        var icon = new System.Windows.Shapes.Path { Data = Geometry.Parse(data), Stroke = ink, StrokeThickness = kind == "life" ? 1.7 : 1.8, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(icon);
        var box = new Viewbox { Width = 16, Height = 16, Child = canvas, VerticalAlignment = VerticalAlignment.Center };
        // Without a caption only the 16×16 glyph is returned, as Choose uses for the toggle
        // buttons.
        if (!caption) return box;
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(box);
        row.Children.Add(new TextBlock { Text = Kind(kind), Foreground = ink, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 0, 0) });
        return row;
    }
    void PopIcon(FrameworkElement icon)
    {
        // Skipped in editingTest and when Windows turns off client-area animation.
        if (editingTest || !SystemParameters.ClientAreaAnimation) return;
        icon.RenderTransformOrigin = new Point(.5, .5);
        var scale = new ScaleTransform();
        icon.RenderTransform = scale;
        // Scales from .68 to 1 over 255 ms; BackEase overshoots, so the icon briefly grows past
        // full size before settling.
        var ease = new DoubleAnimation(.68, 1, TimeSpan.FromMilliseconds(255)) { EasingFunction = new BackEase { Amplitude = .45, EasingMode = EasingMode.EaseOut } };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, ease);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, ease);
    }
    void Choose(string kind)
    {
        // readyChoice is set only after this check, so the first call snaps into place; later
        // calls animate only when the kind actually changes.
        bool animate = readyChoice && kind != s.LastCategory && !editingTest && SystemParameters.ClientAreaAnimation;
        readyChoice = true;
        var move = (TranslateTransform)Get<Border>("slider").RenderTransform;
        double target = kind == "life" ? 34 : 0;
        // In the snapping branch, an animation left running would override a plain X assignment,
        // so it is cleared (null) before X is set.
        if (animate) move.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(move.X, target, TimeSpan.FromMilliseconds(235)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } });
        else { move.BeginAnimation(TranslateTransform.XProperty, null); move.X = target; }
        // Any kind other than "life" is stored as "work".
        s.LastCategory = kind == "life" ? "life" : "work";
        foreach (var name in new[] { "work", "life" })
        {
            Button b = Get<Button>(name); bool active = s.LastCategory == name;
            // The brush is created at its final color; when animating, the ColorAnimation runs
            // from the opposite color toward it.
            SolidColorBrush brush = new SolidColorBrush(active ? Color.FromRgb(17, 17, 21) : subInk.Color);
            if (animate) brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(active ? subInk.Color : Color.FromRgb(17, 17, 21), brush.Color, TimeSpan.FromMilliseconds(215)));
            // A resting, inactive button uses the shared subInk brush; an active or animating
            // button gets its own fresh brush.
            b.Content = Icon(name, animate || active ? brush : subInk, false); b.Background = Brushes.Transparent;
            if (animate && active) PopIcon((FrameworkElement)b.Content);
            // The swatch is the selected/recessed button; expose the semantic state in addition to the
            // physical tray position so keyboard users and screen readers are not color-only.
            AutomationProperties.SetName(b, Kind(name) + (active ? " 已选" : ""));
        }
    }
    /// <summary>
    /// 3 is high and 1 is low; every other value reads as medium.
    /// </summary>
    string LevelName(int level) { return level == 3 ? "高" : level == 1 ? "低" : "中"; }
    FrameworkElement Flag(int level, Brush ink, bool arrow)
    {
        var flag = new Canvas { Width = 24, Height = 24 };
        // Level 3 fills the whole flag, level 2 adds a filled lower band below, and level 1 stays
        // an outline.
        flag.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse("M5 21 V4 Q9 1 14 4 Q17 6 21 4 V15 Q17 17 13 15 Q9 12 5 15"), Stroke = ink, StrokeThickness = 1.8, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, Fill = level == 3 ? ink : Brushes.Transparent });
        if (level == 2) flag.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse("M5 9 Q9 6 14 9 Q17 11 21 9 V15 Q17 17 13 15 Q9 12 5 15 Z"), Fill = ink });
        var box = new Viewbox { Width = 16, Height = 16, Child = flag, VerticalAlignment = VerticalAlignment.Center };
        if (!arrow) return box;
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(box);
        // The small chevron shows that the button opens a menu.
        row.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse("M0 0 L3 3 L6 0"), Stroke = ink, StrokeThickness = 1.2, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 1, 0, 0) });
        return row;
    }
    void SetFlag(Button btn, int level, bool arrow)
    {
        // Only high urgency uses mainInk; every other level uses subInk.
        btn.Content = Flag(level, level == 3 ? mainInk : subInk, arrow);
        btn.ToolTip = "紧急度：" + LevelName(level) + " · 点击调整";
        AutomationProperties.SetName(btn, "紧急度" + LevelName(level));
    }
    /// <summary>
    /// priority holds the level that the next Commit gives to a new task.
    /// </summary>
    void SelectLevel(int level) { priority = level; SetFlag(Get<Button>("priority"), level, true); }
    void LevelButton(Button btn, Item task) { SetFlag(btn, task.Priority, false); }
    Border MakePicker(int selected, Action<int> pick)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "紧急度", FontSize = 11, Foreground = Brushes.DimGray, Margin = new Thickness(10, 4, 0, 5) });
        // Listed from high to low; the current level gets a check mark and a grey background.
        foreach (int value in new[] { 3, 2, 1 })
        {
            var row = new DockPanel { Width = 116, Margin = new Thickness(10, 0, 10, 0) };
            row.Children.Add(Flag(value, Brushes.Black, false));
            row.Children.Add(new TextBlock { Text = LevelName(value), FontSize = 13, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            if (selected == value) row.Children.Add(new TextBlock { Text = "✓", HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center });
            var item = new Button { Content = row, Height = 33, Foreground = Brushes.Black, Background = selected == value ? Ink("#EFEFEF") : Brushes.Transparent };
            item.Click += delegate { pick(value); };
            panel.Children.Add(item);
        }
        // The popup is outside w's visual tree, so w's resource dictionary is assigned here to
        // make the same resources resolve.
        return new Border { Child = panel, Background = Brushes.White, BorderBrush = Ink("#DFDFE3"), CornerRadius = new CornerRadius(17), BorderThickness = new Thickness(1), Padding = new Thickness(6), Resources = w.Resources };
    }
    void Pick(Button anchor, int selected, Action<int> apply)
    {
        // The menu is 150 units wide (rows 116, row margins 10+10, padding 6+6, border 1+1), so
        // this offset lines its right edge up with the anchor's right edge at any Zoom.
        Popup pop = new Popup { PlacementTarget = anchor, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, VerticalOffset = 3, HorizontalOffset = anchor.ActualWidth - 150 * Zoom };
        var content = MakePicker(selected, delegate(int level) { apply(level); pop.IsOpen = false; });
        content.LayoutTransform = new ScaleTransform(Zoom, Zoom);
        TextElement.SetFontFamily(content, w.FontFamily);   // root lookup does not inherit for popups
        content.PreviewKeyDown += delegate(object x, KeyEventArgs y)
        {
            if (y.Key == Key.Escape) { pop.IsOpen = false; y.Handled = true; return; }
            if (y.Key == Key.Tab)
            {
                // Tab leaves the menu for the neighbour of the anchor in this fixed order. Shift
                // adds Length − 1, which wraps backwards: from "priority" (index 2), (2 + 5) % 6 =
                // 1 gives "life".
                var order = new Control[] { Get<Button>("work"), Get<Button>("life"), Get<Button>("priority"), input, day, Get<Button>("add") };
                int at = Array.IndexOf(order, anchor);
                pop.IsOpen = false;
                // An anchor missing from the order only closes the menu.
                if (at >= 0) order[(at + (Keyboard.Modifiers == ModifierKeys.Shift ? order.Length - 1 : 1)) % order.Length].Focus();
                y.Handled = true;
            }
        };
        // menuOpen makes Hold report busy while the menu is open; closing clears it and schedules
        // the idle fade again.
        pop.Child = content; menuOpen = true; pop.Closed += delegate { menuOpen = false; IdleLater(); }; pop.IsOpen = true; content.Focusable = true; content.Focus();
    }
    /// <summary>
    /// Every picture id a state refers to: the note's pictures, those of each task, and those of
    /// each history entry.
    /// </summary>
    IEnumerable<string> PhotoIds(State state) { return state.Photos.Concat(state.Tasks.SelectMany(t => t.Photos)).Concat(state.History.SelectMany(e => e.Photos)); }
    /// <summary>
    /// Deletes only ids in touchedImages that appear in none of the saved file, its .bak copy and
    /// the in-memory s. If either file fails to read, the outer catch is reached before the delete
    /// loop, so nothing is deleted.
    /// </summary>
    void ReleaseUnused()
    {
        try
        {
            var keep = new HashSet<string>();
            foreach (string file in new[] { path, path + ".bak" })
                if (File.Exists(file))
                    using (FileStream stream = File.OpenRead(file)) keep.UnionWith(PhotoIds((State)xml.Deserialize(stream)));
            keep.UnionWith(PhotoIds(s));
            foreach (string id in touchedImages.Where(i => !keep.Contains(i)))
                try { File.Delete(PicturePath(id)); } catch (IOException) { }
        }
        catch { }
    }
    string PicturePath(string id)
    {
        Guid storageId;
        // Only a 32-hex-digit "N" GUID is accepted, and the file name is rebuilt from the parsed
        // value, so no other form of id reaches Path.Combine.
        if (!Guid.TryParseExact(id, "N", out storageId)) throw new IOException("图片编号无效");
        // In editingTest pictures go to a "<datafile>-images" folder; otherwise they go to
        // "Images" beside the data file.
        return Path.Combine(Path.GetDirectoryName(path), editingTest ? Path.GetFileNameWithoutExtension(path) + "-images" : "Images", storageId.ToString("N") + ".png");
    }
    string StorePicture(BitmapSource source)
    {
        // Each call makes a new GUID, so storing the same image twice gives two files.
        string id = Guid.NewGuid().ToString("N"), file = PicturePath(id);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        touchedImages.Add(id);
        using (FileStream stream = File.Create(file)) encoder.Save(stream);
        return id;
    }
    BitmapImage LoadPicture(Stream stream, int width)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole image during EndInit, so the caller may close the stream right
        // after. Freeze makes the bitmap immutable and usable from any thread.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        // A width of 0 decodes at full size; a positive width decodes smaller and keeps the aspect
        // ratio.
        if (width > 0) bitmap.DecodePixelWidth = width;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
    BitmapImage Picture(string id, int width)
    {
        using (FileStream stream = File.OpenRead(PicturePath(id))) return LoadPicture(stream, width);
    }
    List<BitmapSource> ReadPictures(IDataObject data)
    {
        var pictures = new List<BitmapSource>();
        if (data == null) return pictures;
        // The PNG formats come first; the first one that decodes returns at once, and a decode
        // failure falls through to the next source.
        foreach (string format in new[] { "PNG", "image/png" })
        {
            Stream stream = data.GetData(format, false) as Stream;
            if (stream != null)
            {
                try { if (stream.CanSeek) stream.Position = 0; pictures.Add(LoadPicture(stream, 0)); return pictures; }
                catch { }
            }
        }
        string[] files = data.GetData(DataFormats.FileDrop) as string[];
        if (files != null)
            foreach (string file in files)
            {
                // DataObject file lists can come from another process and contain a server name.
                // Only plain local drive paths are accepted; avoid touching UNC/network resources.
                if (!System.Text.RegularExpressions.Regex.IsMatch(file, "^[A-Za-z]:\\\\.*\\.(png|jpe?g|bmp|gif|tiff?|webp)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) continue;
                // As in the PNG branch, a file that cannot be opened or decoded is skipped.
                try { using (FileStream stream = File.OpenRead(file)) pictures.Add(LoadPicture(stream, 0)); }
                catch { }
            }
        // Bitmap data is tried only when nothing else gave a picture; Clipboard.GetImage fills in
        // when the object has no BitmapSource. The conversion to Bgr32 drops alpha.
        if (pictures.Count == 0 && data.GetDataPresent(DataFormats.Bitmap))
        {
            var direct = data.GetData(DataFormats.Bitmap) as BitmapSource;
            if (direct == null && !editingTest) direct = Clipboard.GetImage();
            if (direct != null) pictures.Add(new FormatConvertedBitmap(direct, PixelFormats.Bgr32, null, 0));
        }
        return pictures;
    }
    bool PasteImages(IDataObject data, List<string> pictures, Action change)
    {
        List<BitmapSource> sources = ReadPictures(data);
        if (sources.Count == 0) return false;
        // All pictures are stored first, then the ids are appended and change runs once; with no
        // pictures the list is left untouched and false is returned.
        List<string> ids = sources.Select(StorePicture).ToList();
        pictures.AddRange(ids);
        change();
        return true;
    }
    void WatchImages(TextBox box, List<string> pictures, Action change)
    {
        // Removes the picture at the given position from this box's list, as a strip's × does.
        void RemovePicture(int at) { pictures.RemoveAt(at); change(); }
        box.PreviewKeyDown += delegate(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.V && (e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0) ||
                (e.Key == Key.Insert && (e.KeyboardDevice.Modifiers & ModifierKeys.Shift) != 0))
            {
                e.Handled = PasteImages(Clipboard.GetDataObject(), pictures, change);
            }
            else if (e.Key == Key.Back && box.CaretIndex == 0 && box.SelectionLength == 0 && pictures.Count > 0)
            {
                // Backspace at the start of an empty selection removes the last picture.
                e.Handled = true; RemovePicture(pictures.Count - 1);
                box.CaretIndex = 0; Keyboard.Focus(box);
            }
        };
        // Covers the other paste routes, and the two shortcuts above when they took no picture;
        // the text paste is cancelled only when pictures were taken.
        DataObject.AddPastingHandler(box, delegate(object sender, DataObjectPastingEventArgs e)
        {
            if (PasteImages(e.SourceDataObject, pictures, change)) e.CancelCommand();
        });
    }
    void ViewPicture(FrameworkElement source, string id)
    {
        try
        {
            var bitmap = Picture(id, 0); // decode the original; PNG sizes are naturally small here
            Rect area = SystemParameters.WorkArea;
            // The window fits the picture plus room for chrome, at least 370×270 and at most
            // 79%×80% of the work area. A 1000×600 image in a 1920×1040 area gives 1032×664.
            var viewer = new Window { Owner = Window.GetWindow(source), Title = "图片预览", ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Ink("#19191C"), Width = Math.Min(area.Width * .79, Math.Max(370, bitmap.PixelWidth + 32)), Height = Math.Min(area.Height * .8, Math.Max(270, bitmap.PixelHeight + 64)) };
            var image = new Image { Source = bitmap, Stretch = Stretch.Uniform, Cursor = Cursors.Hand };
            var scroll = new ScrollViewer { Content = image, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
            image.MouseLeftButtonDown += delegate(object x, MouseButtonEventArgs y) { viewer.Close(); y.Handled = true; };
            viewer.PreviewKeyDown += delegate(object x, KeyEventArgs y) { if (y.Key == Key.Escape) { viewer.Close(); y.Handled = true; } };
            viewer.Content = scroll;
            viewer.ShowDialog();   // modal also suppresses the main frame's auto-hide Closing guard
        }
        catch (System.Exception e) { MessageBox.Show("无法打开图片。\n" + e.Message, "轻笺"); }
    }
    void Strip(ContentControl rack, List<string> pictures, Action change)
    {
        // The strip is rebuilt from scratch each call and collapses when the list is empty.
        rack.Content = null;
        rack.Visibility = pictures.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (pictures.Count == 0) return;
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var scroll = new ScrollViewer
        {
            Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Height = 53, Focusable = false
        };
        scroll.PreviewMouseWheel += delegate(object x, MouseWheelEventArgs y)
        {
            // Clamp, and stop the wheel at the row's ends. Without this, a row scrolled to its
            // end keeps swallowing the wheel and the whole panel refuses to scroll any further.
            double target = scroll.HorizontalOffset - y.Delta * 62 / 349.0;
            // One notch (Delta 120) moves about 21.3 units. At offset 0, a positive delta yields
            // −21.3, clamps back to 0, equals the current offset, and returns unhandled so the
            // wheel bubbles up.
            double to = Math.Max(0, Math.Min(scroll.ScrollableWidth, target));
            if (to == scroll.HorizontalOffset) return;         // nothing more to show this way
            scroll.ScrollToHorizontalOffset(to); y.Handled = true;
        };
        rack.Content = scroll;
        for (int i = 0; i < pictures.Count; i++)
        {
            // A for loop shares one i across iterations, so the closures need these per-iteration
            // copies to open and delete the right picture.
            int pos = i; string id = pictures[i];
            var cell = new Grid { Width = 68, Height = 49, Margin = new Thickness(2, 0, 3, 0) };
            var thumb = new Border { CornerRadius = new CornerRadius(7), Margin = new Thickness(0, 4, 5, 1), Cursor = Cursors.Hand, ToolTip = "查看大图" };
            // Decoded at 146 pixels wide for a 68-unit cell; a missing file or bad id shows a grey
            // placeholder instead.
            try { thumb.Background = new ImageBrush(Picture(id, 146)) { Stretch = Stretch.UniformToFill }; }
            catch { thumb.Background = Brushes.Gray; thumb.Child = new TextBlock { Text = "图片丢失", FontSize = 11, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center }; }
            thumb.MouseLeftButtonDown += delegate(object x, MouseButtonEventArgs y) { ViewPicture((FrameworkElement)x, id); y.Handled = true; };
            cell.Children.Add(thumb);
            // A null change makes the strip read-only: no delete badges and no scroll to the end.
            if (change != null)
            {
                var del = new Border { Height = 17, Width = 17, Background = Ink("#E52C2C2E"), CornerRadius = new CornerRadius(9), Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, ToolTip = "移除图片", Child = new TextBlock { Text = "×", FontSize = 13, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
                // Removal is by position, and change rebuilds the strip, so positions are
                // renumbered after each delete.
                del.MouseLeftButtonDown += delegate(object x, MouseButtonEventArgs y) { pictures.RemoveAt(pos); change(); y.Handled = true; };
                cell.Children.Add(del);
            }
            panel.Children.Add(cell);
        }
        // Editable strips open scrolled to the right, where new pictures are appended.
        if (change != null) scroll.ScrollToRightEnd();
    }
    /// <summary>
    /// DraftStrip passes itself as change, so removing a draft picture only redraws; NoteStrip
    /// passes UpdateNoteStrip, which also saves.
    /// </summary>
    void DraftStrip() { Strip(Get<ContentControl>("draftPics"), draftPics, DraftStrip); Fit(); }
    void NoteStrip() { Strip(Get<ContentControl>("notePics"), s.Photos, UpdateNoteStrip); Fit(); }
    void UpdateNoteStrip() { NoteStrip(); Save(); }
    void Commit()
    {
        string title = input.Text.Trim();
        // A task may have pictures and an empty title; with neither, the input just gets focus
        // back.
        if (title == "" && draftPics.Count == 0) { input.Focus(); return; }
        // ToList copies the ids into a new list, so later changes to draftPics do not reach the
        // task. Without a date the task is due today.
        var item = new Item { Category = s.LastCategory, Title = title, Day = day.SelectedDate ?? DateTime.Today, Priority = priority, Photos = draftPics.ToList() };
        s.Tasks.Insert(0, item);
        // Newest tasks go first; if Save fails the item is removed again and the draft is kept.
        if (!Save()) { s.Tasks.Remove(item); return; }
        Reset(); Render(null);
        input.Focus();
    }
    /// <summary>
    /// True when focus is in the input, the note, or the inline editor if one exists.
    /// </summary>
    bool InField() { return input.IsKeyboardFocusWithin || note.IsKeyboardFocusWithin || (inline != null && inline.IsKeyboardFocusWithin); }
    bool Writing() { return editingLock; }
    void PinInput()
    {
        // Stopping waitIdle prevents the idle fade during typing; checkBlur is restarted from zero
        // on each call.
        checkBlur.Stop(); waitIdle.Stop(); editingLock = true; checkBlur.Start();
        if (compact) Wake(); else Fade(true);
    }
    void EndInput() { checkBlur.Stop(); editingLock = false; IdleLater(); }
    bool Hold()
    {
        // Any one condition is enough to hold off the fade: typing, a drag, the month picker or
        // menu, w disabled, or any element holding mouse capture (a resize drag included).
        return Writing() || moving || monthOpen || menuOpen || !w.IsEnabled || Mouse.Captured != null;
    }
    static double Blend(double from, double to, double elapsed)
    {
        // Duration scales with distance: BrightMs per unit when brightening, DimMs when dimming.
        var duration = (to > from ? BrightMs : DimMs) * Math.Abs(to - from);
        // Linear and clamped, so it never overshoots. From .3 to 1 takes BrightMs × .7; halfway
        // through it returns .65. Equal values give a near-zero duration and return to at once.
        return duration < .001 ? to : from + (to - from) * Math.Min(1, Math.Max(0, elapsed / duration));
    }
    void Paint(Border panel, double opacity, Color color)
    {
        var panelBrush = (SolidColorBrush)panel.Background;
        // A frozen brush cannot change, so it is cloned once and assigned; later calls change that
        // clone in place.
        if (panelBrush.IsFrozen) { panelBrush = panelBrush.Clone(); panel.Background = panelBrush; }
        if (panelBrush.Color != color) panelBrush.Color = color;
        panelBrush.Opacity = opacity;
    }
}
