/*
 * Builds the task list and runs the memo archive with its "saved" confirmation. Render rebuilds
 * every row from the task list on each change; each row's controls change the task, call Save, and
 * call Render again only if Save succeeds. Archive moves the current memo text and pictures into
 * the history and puts them back if Save fails. ArchiveFeedback shows the confirmation through
 * Tween; Tween and Motion (the history cards' scale) skip animation when editingTest is set or the
 * system turns client-area animation off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

partial class Desk {
    /// <summary>
    /// leaving is a finished task that stays drawn while the finished group is collapsed, so its
    /// row can still be shown as it leaves.
    /// </summary>
    void Render(Item leaving = null) {
        if (finishLine != null) finishLine(true);
        var rows = Get<StackPanel>("rows"); rows.Children.Clear();
        Get<StackPanel>("empty").Visibility = s.Tasks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The guard keeps an empty list at "0", because All is true for no tasks; with 2 of 3
        // tasks done it shows "1".
        Get<TextBlock>("count").Text = s.Tasks.Count > 0 && s.Tasks.All(t => t.Done) ? "✓" : s.Tasks.Count(t => !t.Done).ToString();
        var outstanding = s.Tasks.Count(t => !t.Done); bool finishedHeader = false;
        foreach (var t in Ordered()) {
            // The header goes in before the first finished task, and only once. It shows the
            // finished count even when the group is collapsed.
            if (t.Done && !finishedHeader) { rows.Children.Add(FinishedHeader(s.Tasks.Count - outstanding)); finishedHeader = true; }
            if (t.Done && s.DoneClosed && !ReferenceEquals(t, leaving)) continue;
            // Compact rows when the window height divided by Zoom is under 490: a height of 900 at
            // zoom 2 gives 450, so 40.
            var row = new DockPanel { Tag = t, Background = Brushes.Transparent, MinHeight = s.Height / Zoom < 490 ? 40 : 47, Margin = new Thickness(0, 0, 0, 0) };
            if (t.Photos.Count > 0) {
                var thumbs = new ContentControl { Margin = new Thickness(31, 0, 3, 3) };
                // Docked bottom and added first, so the thumbnails span the full row width under
                // everything else.
                DockPanel.SetDock(thumbs, Dock.Bottom); row.Children.Add(thumbs); Strip(thumbs, t.Photos, null);
            }
            var mark = new Grid { Width = 21, Height = 21 };
            mark.Children.Add(new Ellipse { Stroke = t.Done ? discInk : subInk, StrokeThickness = 1.45, Fill = t.Done ? discInk : Brushes.Transparent });
            if (t.Done) mark.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse("M5.5 10 L9 14 L15.5 7"), Stroke = Brushes.White, StrokeLineJoin = PenLineJoin.Round, StrokeThickness = 1.8 });
            var check = new Button { Content = mark, Width = 28, Height = 30, VerticalAlignment = VerticalAlignment.Center, FontSize = 19, ToolTip = t.Done ? "恢复待办" : "标为完成", FontFamily = new FontFamily("Segoe UI Symbol"), Foreground = Brushes.DimGray };
            check.Click += delegate { UpdateDone(t, check); };
            row.Children.Add(check);
            // Children.Count is the row's position, header included, before it is added. With 3
            // outstanding tasks listed first, positions 0 and 1 get a separator and 2 does not.
            // Finished rows compare against the total task count because the header takes one
            // extra slot, so the last finished row also gets none.
            if (rows.Children.Count < (t.Done ? s.Tasks.Count : outstanding - 1)) {
                var sep = new Border { Height = 1, Background = Ink("#15000000"), Margin = new Thickness(7, 0, 0, 0) };
                DockPanel.SetDock(sep, Dock.Bottom); row.Children.Add(sep);
            }
            var del = new Button { Content = StrokeIcon("M1 1 L9 9 M1 9 L9 1", 1.4), MinWidth = 18, Width = 20, Visibility = Visibility.Hidden, FontSize = 17, ToolTip = "删除，可从菜单撤销" };
            DockPanel.SetDock(del, Dock.Right);
            // Only finished rows show the delete button, and only while the pointer is over them.
            row.MouseEnter += delegate { if (t.Done) del.Visibility = Visibility.Visible; };
            row.MouseLeave += delegate { if (t.Done) del.Visibility = Visibility.Collapsed; };
            // If Save fails, the task goes back at its old index, clamped to the list's bounds; an
            // index of -1 becomes 0. A saved delete is kept with its index for the menu's undo.
            del.Click += delegate { var index = s.Tasks.IndexOf(t); s.Tasks.Remove(t); if (!Save()) { s.Tasks.Insert(Math.Min(Math.Max(index, 0), s.Tasks.Count), t); return; } removed = t; removedIndex = index; Render(); };
            // Picture-only tasks with an empty title show their picture count instead.
            var title = new TextBlock { Foreground = mainInk, FontSize = 15, LineHeight = 23, Text = t.Title.Length == 0 ? "图片 (" + t.Photos.Count + ")" : t.Title, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 5, 2, 5), Cursor = Cursors.Hand, ToolTip = "点击编辑，按住上下拖动排序" };
            if (t.Done) { title.Foreground = dimInk; title.TextDecorations = TextDecorations.Strikethrough; }
            SortGesture(row, title, t);
            var due = new TextBlock { Text = t.Day == DateTime.Today ? "今天" : t.Day == DateTime.Today.AddDays(1) ? "明天" : t.Day.ToString(t.Day.Year == DateTime.Today.Year ? "MM/dd" : "yyyy/MM/dd"), ToolTip = t.Day.ToString("yyyy-MM-dd"), FontSize = 11, MinWidth = 33, TextAlignment = TextAlignment.Right, Margin = new Thickness(3, 0, 3, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = t.Done ? dimInk : subInk };
            // Handled stops the press from bubbling to the row's mouse handlers.
            due.Cursor = Cursors.Hand; due.ToolTip = "修改日期"; due.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs args) { args.Handled = true; OpenMonth(due, t.Day, pick => { t.Day = pick; if (!Save()) return; Render(); }); };
            DockPanel.SetDock(due, Dock.Right); row.Children.Add(due);
            // Category and urgency buttons are only built for open tasks; finished rows show only
            // the date.
            if (!t.Done) {
                var cat = new Button { MinWidth = 22, Width = 23, Content = Icon(t.Category, subInk, false), ToolTip = Kind(t.Category) + " · 点击改分类" };
                DockPanel.SetDock(cat, Dock.Right); row.Children.Add(cat);
                cat.Click += delegate { t.Category = t.Category == "work" ? "life" : "work"; if (!Save()) return; Render(); };
                var urgency = new Button { MinWidth = 22, Width = 23 }; LevelButton(urgency, t);
                DockPanel.SetDock(urgency, Dock.Right);
                row.Children.Add(urgency);
                urgency.Click += delegate { Pick(urgency, t.Priority, pick => { t.Priority = pick; if (!Save()) return; Render(); }); };
            }
            // Added last, the title fills the space left between the check button and the
            // right-docked controls.
            row.Children.Add(del); row.Children.Add(title);
            rows.Children.Add(row);
        }
    }
    void Archive() {
        if (string.IsNullOrWhiteSpace(note.Text) && s.Photos.Count == 0) return;
        // ToList copies the photo list, so the Clear below does not empty the entry's pictures.
        var e = new Entry { Stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), Body = note.Text, Photos = s.Photos.ToList() };
        s.History.Insert(0, e); s.Note = ""; s.Photos.Clear();
        // On a failed save the entry is removed and the memo text and pictures are restored, so
        // nothing is lost.
        if (!Save()) { s.History.RemoveAt(0); s.Note = e.Body; s.Photos.AddRange(e.Photos); return; }
        note.Clear(); NoteStrip(); HistoryCount(); note.Focus(); ArchiveFeedback();
    }
    void ArchiveFeedback() {
        var btn = Get<Button>("archive"); var hint = Get<TextBlock>("savedHint");
        // The timer and the button's original content are set up once, on the first archive.
        if (savedTimer == null) {
            archiveSymbol = btn.Content;
            savedTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1350) };
            savedTimer.Tick += delegate { savedTimer.Stop(); Tween(btn, Button.MinHeightProperty, 30, editingTest); btn.Content = archiveSymbol; Tween(hint, UIElement.OpacityProperty, 0, editingTest); };
            w.Closed += delegate { savedTimer.Stop(); };
        }
        // Stopping first restarts the 1350 ms wait when the user archives again quickly.
        savedTimer.Stop();
        var mark = new System.Windows.Shapes.Path { Data = Geometry.Parse("M1 8 L6 13 L16 2"), Stroke = memoInk, StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        btn.Content = mark;
        PopIcon(mark);
        // Removing the running animation lets the local Opacity value of 0 take effect before the
        // fade back in.
        hint.BeginAnimation(UIElement.OpacityProperty, null);
        hint.Opacity = 0; Tween(hint, UIElement.OpacityProperty, 1, editingTest);
        if (!editingTest) savedTimer.Start();
        else { if (hint.Opacity != 1) throw new Exception("feedback"); hint.Opacity = 0; btn.Content = archiveSymbol; }
    }
    /// <summary>
    /// Path data drawn as a stroke in the rows' secondary ink, as for the delete cross.
    /// </summary>
    FrameworkElement StrokeIcon(string data, double thickness) { return new System.Windows.Shapes.Path { Data = Geometry.Parse(data), Stroke = subInk, StrokeThickness = thickness, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, VerticalAlignment = VerticalAlignment.Center }; }
    void HistoryCount() { Get<Button>("history").ToolTip = "便签历史 (" + s.History.Count + ")"; }
    /// <summary>
    /// Accepts any string that BrushConverter parses, such as an ARGB hex code, and throws on one
    /// it cannot parse.
    /// </summary>
    Brush Ink(string hex) { return (Brush)new BrushConverter().ConvertFromString(hex); }
    void Motion(Animatable obj, DependencyProperty prop, double target, bool instant) {
        // The start value is read from the property's current value, so an animation that is cut
        // short carries on from where it stopped.
        if (instant || !SystemParameters.ClientAreaAnimation) obj.SetValue(prop, target);
        else { double start = (double)obj.GetValue(prop);
            obj.BeginAnimation(prop, new DoubleAnimation(start, target, TimeSpan.FromMilliseconds(285)) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } }); }
    }
    void Tween(UIElement obj, DependencyProperty prop, double target, bool instant) {
        if (instant || !SystemParameters.ClientAreaAnimation) obj.SetValue(prop, target);
        else { double start = (double)obj.GetValue(prop);
            obj.BeginAnimation(prop, new DoubleAnimation(start, target, TimeSpan.FromMilliseconds(285)) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } }); }
    }
}
