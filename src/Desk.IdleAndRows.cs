/*
 * Drives the widget's idle behaviour and several list interactions. A fade runs once per rendered
 * frame from sourceLight to targetLight and feeds DrawLight. The waitIdle and waitOpen timers
 * wired in ConfigureIdle move the window between full brightness, a dimmed state and a compact
 * glance card, which Rest builds and Wake tears down. The same partial class builds the popup
 * month picker, swaps a row's title for an inline TextBox until finishLine runs, turns a mouse
 * drag on a row into a drop index for Reorder, and animates rows after a task is ticked by
 * comparing their positions before and after Render. Edits, reorders and toggles are persisted
 * through Save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

partial class Desk
{
    /// <summary>
    /// Records v in light and repaints the three layers. top is the tone's ceiling weight, and t
    /// maps v from IdleAlpha up to 1 onto 0..1; IdleAlpha .4 and v .7 give t .5, so under Tone 1
    /// the shell gets .4 + (.54 - .4) * .5 = .47. An IdleAlpha of 1 or more fixes t at 1 instead of
    /// dividing by zero.
    /// </summary>
    void DrawLight(double v)
    {
        light = v;
        bool hi = s.Tone == 2, act = s.Tone == 1;
        double top = s.Tone == 3 ? .86 : hi ? 1 : act ? .54 : .36;
        double a = Math.Min(top, IdleAlpha);
        double t = IdleAlpha >= 1 ? 1 : Math.Max(0, Math.Min(1, (v - IdleAlpha) / (1 - IdleAlpha)));
        // Tone 3 uses fixed colours and its own weights and skips the shared branch below.
        if (s.Tone == 3)
        {
            Paint(Get<Border>("shell"), a + (.86 - a) * t, Color.FromRgb(20, 21, 24));
            Paint(Get<Border>("editorPanel"), .08 + .05 * t, Colors.White);
            Paint(Get<Border>("paper"), .105 + .04 * t, Color.FromRgb(255, 219, 122));
            return;
        }
        // Under Tone 2 the shell and editor panel follow v directly and the paper runs from .68 to
        // 1; the other tones interpolate between a and top by t.
        Paint(Get<Border>("shell"), hi ? v : a + (top - a) * t, hi ? Colors.White : act ? Color.FromRgb(211, 213, 216) : Color.FromRgb(197, 200, 204));
        Paint(Get<Border>("editorPanel"), hi ? v : .1 + (act ? .54 : .43) * t, hi ? Color.FromRgb(242, 242, 245) : Color.FromRgb(231, 232, 234));
        Paint(Get<Border>("paper"), hi ? .68 + .32 * v : .68 + (act ? .09 : .02) * t,
            hi ? Color.FromArgb(178, 255, 244, 210) : Color.FromArgb(178, 251, 238, 190));
    }

    /// <summary>
    /// Ends a running fade; calling it when none runs does nothing, since removing an unhooked
    /// handler and stopping a stopped Stopwatch have no effect.
    /// </summary>
    void StopFade()
    {
        CompositionTarget.Rendering -= OnFrame;
        fadeWatch.Stop();
    }

    /// <summary>
    /// Runs on every rendered frame while a fade is hooked; Blend turns the elapsed milliseconds
    /// into the current weight between sourceLight and targetLight.
    /// </summary>
    void OnFrame(object sender, EventArgs e)
    {
        // Typing during a fade toward a dimmer level redirects it back to full brightness.
        if (Writing() && targetLight < 1) { Fade(true); return; }
        double now = Blend(sourceLight, targetLight, fadeWatch.Elapsed.TotalMilliseconds);
        // Within 0.00001 of the target the fade snaps to it exactly and unhooks itself.
        if (Math.Abs(now - targetLight) < .00001) { DrawLight(targetLight); StopFade(); }
        else DrawLight(now);
    }

    /// <summary>
    /// Fades to 1 when hovering or while Writing(), otherwise to IdleAlpha; under editingTest the
    /// target is drawn at once with no animation.
    /// </summary>
    void Fade(bool hover)
    {
        double a = Writing() || hover ? 1 : IdleAlpha;
        if (editingTest) { DrawLight(a); return; }
        // A fade already heading to the same target keeps running instead of restarting from its
        // start.
        if (Math.Abs(a - targetLight) < .00001 && fadeWatch.IsRunning) return;
        StopFade();
        sourceLight = light;
        targetLight = a;
        // StopFade has already run, so no old fade keeps drawing; when the current light already
        // equals the target, nothing is hooked.
        if (Math.Abs(sourceLight - a) < .00001) return;
        fadeWatch.Restart();
        CompositionTarget.Rendering += OnFrame;
    }

    /// <summary>
    /// Restarts the idle countdown after the pointer leaves or the window deactivates, dimming now
    /// unless Hold() is true; the waitIdle tick later decides whether to go compact. Nothing
    /// happens while compact, hovered or Writing().
    /// </summary>
    void IdleLater()
    {
        waitIdle.Stop();
        if (compact || w.IsMouseOver || Writing()) return;
        if (!Hold()) Fade(false);
        waitIdle.Start();
    }

    /// <summary>
    /// Leaves compact mode and brightens; both timers stop first so a pending tick cannot
    /// re-compact or reopen during the switch.
    /// </summary>
    void Wake()
    {
        waitOpen.Stop();
        waitIdle.Stop();
        if (compact)
        {
            compact = false;
            var f = Get<Grid>("frame");
            f.Visibility = Visibility.Visible;
            f.IsHitTestVisible = true;
            // The glance stops taking clicks and is collapsed but stays in layers; Rest removes it
            // when it builds the next card.
            glance.IsHitTestVisible = false;
            Layout();
            glance.Visibility = Visibility.Collapsed;
        }
        Fade(true);
    }

    void Rest()
    {
        if (compact) return;
        // The compact card is used only when s.Quiet is on, mini is off and no input field has
        // focus; otherwise the window only dims.
        if (!s.Quiet || mini || InField()) { Fade(false); return; }
        compact = true;
        var f = Get<Grid>("frame");
        var layers = Get<Grid>("layers");
        // Removes the previous card so only one glance sits in layers.
        if (glance != null) layers.Children.Remove(glance);

        // 镜面：前三条未完成 + 今天日期 + 待办计数
        var fore = s.LightInk ? Brushes.White : Brushes.Black;
        var card = new StackPanel();

        var open = Ordered().Where(t => !t.Done).ToList();
        var head = new DockPanel { Height = 31 };
        // Shows the open count before the plus sign, e.g. "4 项  ·  ＋", or the plus sign alone when
        // nothing is open.
        var count = new TextBlock
        {
            Text = open.Count == 0 ? "＋" : open.Count + " 项  ·  ＋",
            FontSize = 12,
            Foreground = fore,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(count, Dock.Right);
        head.Children.Add(count);
        head.Children.Add(new TextBlock
        {
            Text = Get<TextBlock>("date").Text,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = fore,
            VerticalAlignment = VerticalAlignment.Center,
        });
        card.Children.Add(head);

        foreach (Item t in open.Take(3))
        {
            var row = new DockPanel { Height = 28, LastChildFill = true };
            // The date label is added first and docked right, so the title, added last, fills the
            // remaining width.
            var when = new TextBlock
            {
                Text = t.Day == DateTime.Today ? "今天" : t.Day == DateTime.Today.AddDays(1) ? "明天" : t.Day.ToString("MM/dd"),
                Foreground = fore,
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(9, 0, 0, 0),
            };
            DockPanel.SetDock(when, Dock.Right);
            row.Children.Add(when);
            var flag = Flag(t.Priority, fore, false);
            flag.Margin = new Thickness(0, 0, 6, 0);
            row.Children.Add(flag);
            if (!string.IsNullOrEmpty(t.Category))
            {
                var icon = Icon(t.Category, fore, false);
                icon.Margin = new Thickness(0, 0, 6, 0);
                row.Children.Add(icon);
            }
            // A task with an empty title shows its photo count instead; line breaks become double
            // spaces so the row stays on one line.
            row.Children.Add(new TextBlock
            {
                Text = t.Title.Length == 0 ? "图片 (" + t.Photos.Count + ")"
                    : t.Title.Replace("\r", "").Replace("\n", "  "),
                Foreground = fore,
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            });
            card.Children.Add(row);
        }

        glance = new Border
        {
            Background = new SolidColorBrush(s.LightInk ? Colors.Black : Colors.White) { Opacity = IdleAlpha },
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(5),
            Child = card,
            Cursor = Cursors.Hand,
        };
        // 整块都能点开，不必瞄准边框
        glance.MouseLeftButtonDown += (o, e) => { e.Handled = true; Wake(); };
        glance.VerticalAlignment = VerticalAlignment.Top;
        layers.Children.Add(glance);
        // The full frame is collapsed and stops taking hits so clicks reach the glance.
        f.IsHitTestVisible = false;
        f.Visibility = Visibility.Collapsed;
        // Height matches the card: 31 for the header, 16 padding and 10 margin give 57, plus 28
        // per shown row, scaled by Zoom and rounded up; two rows at Zoom 1.25 give ceil(113 *
        // 1.25) = 142.
        w.Height = Math.Ceiling((57 + 28 * Math.Min(3, open.Count)) * Zoom);
    }

    /// <summary>
    /// Wires the idle timers and window events; each call adds another full set of handlers.
    /// </summary>
    void ConfigureIdle()
    {
        // waitOpen delays expansion: the card opens only if the pointer is still over the compact
        // window when the timer fires.
        waitOpen.Tick += (o, e) =>
        {
            waitOpen.Stop();
            if (w.IsMouseOver && compact) Wake();
        };
        // waitIdle re-arms while Hold() is true and Writing() is false, and goes compact through
        // Rest once Hold() is false; hovering or already being compact cancels it.
        waitIdle.Tick += (o, e) =>
        {
            waitIdle.Stop();
            if (w.IsMouseOver || compact) return;
            if (Hold()) { if (!Writing()) waitIdle.Start(); }
            else Rest();
        };
        // Entering a compact window starts the open delay instead of waking at once; entering a
        // full window brightens it.
        w.MouseEnter += (o, e) => { waitIdle.Stop(); if (compact) waitOpen.Start(); else Fade(true); };
        w.MouseLeave += (o, e) => { waitOpen.Stop(); IdleLater(); };
        checkBlur.Tick += (o, e) => EndInput();

        // 焦点在输入框却点了条子的别处：清掉焦点。
        w.PreviewMouseLeftButtonDown += (o, e) =>
        {
            if (InField() && !input.IsMouseOver && !note.IsMouseOver
                && (inline == null || !inline.IsMouseOver)
                && Get<DockPanel>("bar").IsMouseOver)
                Keyboard.ClearFocus();
        };
        // 进入输入状态时整体恢复亮度。非 IME 字符键也要 pin。
        w.PreviewKeyDown += (o, e) => { if (InField()) PinInput(); };
        // One handler serves the start and update of a text composition and plain text input, so
        // IME and direct typing both reach PinInput.
        TextCompositionEventHandler charInput = (o, e) => { if (InField()) PinInput(); };
        TextCompositionManager.AddPreviewTextInputStartHandler(w, charInput);
        TextCompositionManager.AddPreviewTextInputUpdateHandler(w, charInput);
        w.PreviewTextInput += charInput;

        // Losing activation starts the idle countdown and then calls Lower.
        w.Deactivated += (o, e) => { IdleLater(); Lower(); };
        // Closing unhooks the frame handler and stops every timer so none fires against a closed
        // window.
        w.Closed += (o, e) => { StopFade(); checkBlur.Stop(); waitIdle.Stop(); waitOpen.Stop(); };
    }

    /// <summary>月历卡片：可翻月，点选日期。</summary>
    Border Month(DateTime selected, Action<DateTime> pick)
    {
        var panel = new StackPanel();
        var card = new Border
        {
            Width = 300,
            Padding = new Thickness(13, 11, 13, 10),
            CornerRadius = new CornerRadius(21),
            Background = Brushes.White,
            BorderBrush = Ink("#E0E0E4"),
            BorderThickness = new Thickness(1),
            Child = panel,
        };
        // The shown month starts on the first day of selected's month and changes only through the
        // arrow buttons.
        var month = new DateTime(selected.Year, selected.Month, 1);
        // draw is declared as null first so the arrow handlers inside it can call it to rebuild
        // the whole panel for the new month.
        Action draw = null;
        draw = () =>
        {
            panel.Children.Clear();
            var head = new DockPanel { Height = 34 };
            var prev = new Button { Content = "‹", Width = 30 };
            prev.Click += (o, e) => { month = month.AddMonths(-1); draw(); };
            var next = new Button { Content = "›", Width = 30 };
            next.Click += (o, e) => { month = month.AddMonths(1); draw(); };
            DockPanel.SetDock(prev, Dock.Left);
            DockPanel.SetDock(next, Dock.Right);
            head.Children.Add(prev);
            head.Children.Add(next);
            head.Children.Add(new TextBlock
            {
                Text = month.ToString("yyyy年M月"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
            panel.Children.Add(head);

            var grid = new UniformGrid { Columns = 7 };
            foreach (string name in new[] { "日", "一", "二", "三", "四", "五", "六" })
                grid.Children.Add(new TextBlock
                {
                    Text = name,
                    FontSize = 11,
                    Foreground = Ink("#8A8A90"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 4),
                });
            // Columns start on Sunday and DayOfWeek counts Sunday as 0, so the leading blanks
            // place the 1st under its weekday; a month beginning on a Wednesday gets three blanks.
            for (int i = 0; i < (int)month.DayOfWeek; i++) grid.Children.Add(new Border());
            // Runs from the 1st until AddDays crosses into the next month.
            for (var d = month; d.Month == month.Month; d = d.AddDays(1))
            {
                // Copies d so each button's handler keeps its own date rather than the loop
                // variable's final value.
                var date = d;
                // Only the day matching selected's date part is bold; a click hands the date to
                // pick, and the card itself never closes.
                var cell = new Button
                {
                    Content = date.Day.ToString(),
                    Height = 34,
                    FontWeight = date == selected.Date ? FontWeights.Bold : FontWeights.Normal,
                };
                cell.Click += (o, e) => pick(date);
                grid.Children.Add(cell);
            }
            panel.Children.Add(grid);
        };
        draw();
        return card;
    }

    /// <summary>打开日期面板。</summary>
    void OpenMonth(FrameworkElement anchor, DateTime selected, Action<DateTime> pick)
    {
        // StaysOpen false lets a click outside close the popup.
        var pop = new Popup
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            VerticalOffset = 5,
        };
        // The wrapper closes the popup before passing the date on.
        var card = Month(selected, d => { pop.IsOpen = false; pick(d); });
        // The popup is not in the window's tree, so the window's resources, font family and Zoom
        // scale are copied onto the card by hand.
        card.Resources = w.Resources;
        TextElement.SetFontFamily(card, w.FontFamily);
        card.LayoutTransform = new ScaleTransform(Zoom, Zoom);
        pop.Child = card;
        // monthOpen stays true until Closed fires, which also restarts the idle countdown.
        monthOpen = true;
        pop.Closed += (o, e) => { monthOpen = false; IdleLater(); };
        card.PreviewKeyDown += (o, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; pop.IsOpen = false; }
        };
        pop.IsOpen = true;
        // The card is made focusable and focused so Escape reaches its PreviewKeyDown.
        card.Focusable = true;
        card.Focus();
    }

    /// <summary>
    /// 就地编辑：把清单里那一行的标题字段换成语义相同的真文本框。
    /// 不弹小窗 —— 那会从编辑坐标系逃出去，换一套字号、宽度和换行算法。
    /// </summary>
    void EditLine(DockPanel row, TextBlock label, Item t)
    {
        if (finishLine != null) finishLine(true);  // 上一行不丢

        // The font size is fixed at 15 while weight and style follow the label; AcceptsReturn lets
        // Shift+Enter add a line break, which saving turns back into a space.
        var box = new TextBox
        {
            Cursor = Cursors.IBeam,
            ForceCursor = true,
            Text = t.Title,
            FontSize = 15,
            FontWeight = label.FontWeight,
            FontStyle = label.FontStyle,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 110,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(3, 3, 2, 3),
            Margin = new Thickness(1),
            Background = Ink("#12888888"),
            Foreground = mainInk,
            CaretBrush = mainInk,
        };

        // 编辑中新增图片只写入工作副本；Enter 或失焦才保存，Esc 放弃。
        var photos = t.Photos.ToList();
        // Button also derives from ContentControl, so buttons are skipped when looking for an
        // existing photo rack.
        var rack = row.Children.OfType<ContentControl>().FirstOrDefault(r => !(r is Button));
        if (rack == null)
        {
            // A new rack is inserted at index 0 and docked to the bottom, so the DockPanel lays it
            // out first, across the row's full width, under the other children.
            rack = new ContentControl { Margin = new Thickness(31, 0, 3, 3) };
            DockPanel.SetDock(rack, Dock.Bottom);
            row.Children.Insert(0, rack);
        }
        Action reload = null;
        // reload rebuilds the strip from the working list. The add action is offered only while
        // fewer than s.PhotoMax photos are held; removing drops a photo from the working list and
        // returns focus to the box.
        reload = () => rack.Content = PhotoStrip(photos, photos.Count < s.PhotoMax ? () =>
        {
            DraftDialog(image =>
            {
                photos.Add(image);
                reload();
                box.Focus();
            }, canTake: photos.Count < s.PhotoMax, limit: s.PhotoMax);
            // 关闭小窗后立即还焦点。
            w.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => box.Focus()));
        } : (Action)null, file =>
        {
            photos.Remove(file);
            reload();
            box.Focus();
        });
        reload();
        WatchImages(box, photos, reload);
        Block.SetLineHeight(box, 23);   // 与布局线距一致，编辑态字不跳

        // The box is added last so it fills the space the title had; inline lets the window's
        // click handler treat it as an input area.
        row.Children.Remove(label);
        row.Children.Add(box);
        inline = box;

        // finish clears finishLine first, so a focus loss triggered by Render finds a different
        // finishLine and does not save twice. Saving flattens line breaks, so "a\r\nb" becomes "a
        // b", and writes the title and the photos together.
        Action<bool> finish = save =>
        {
            finishLine = null;
            if (save)
            {
                string v = box.Text.Trim().Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");
                string title = t.Title;
                var pics = t.Photos;
                t.Title = v;
                t.Photos = photos;
                if (!Save()) { t.Title = title; t.Photos = pics; }   // 写入失败就回退显示
            }
            // Render runs whether the edit was saved or discarded, so Escape also ends the edit.
            Render(null);
        };
        finishLine = finish;

        // Enter without Shift saves and Escape discards; marking them handled keeps Enter from
        // inserting a line break.
        box.PreviewKeyDown += (o, e) =>
        {
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0) { e.Handled = true; finish(true); }
            else if (e.Key == Key.Escape) { e.Handled = true; finish(false); }
        };
        // 离开焦点 = 修改完成
        box.LostKeyboardFocus += (o, e) => { if (e.NewFocus != rack) w.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => { if ((object)finishLine == finish) finish(true); })); };
        // The caret goes to the end and the box scrolls into view. A later focus loss to anything
        // but the rack is deferred and saves only if this edit is still the one in finishLine.
        box.Focus();
        box.CaretIndex = box.Text.Length;
        box.BringIntoView();
    }

    /// <summary>清空编写区的内容与结构化字段。</summary>
    void Reset()
    {
        // Clears the draft photos and redraws their strip, then resets the date to today and the
        // priority to level 2.
        draftPics.Clear();
        DraftStrip();
        day.SelectedDate = DateTime.Today;
        SelectLevel(2);
        input.Clear();
        Get<Button>("add").ToolTip = "添加待办";
    }

    FontFamily Face(int index)
    {
        // fonts[index] sits between the Segoe faces and Microsoft YaHei UI in the fallback list,
        // so index must be in range.
        return new FontFamily("Segoe UI Variable Text, Segoe UI, " + fonts[index] + ", Microsoft YaHei UI");
    }

    void SetFace(int index)
    {
        // An out-of-range index falls back to 0, and that clamped value is stored.
        s.FaceIndex = index < 0 || index >= fonts.Length ? 0 : index;
        w.FontFamily = Face(s.FaceIndex);
    }

    List<Item> Ordered()
    {
        // OrderBy is a stable sort, so open tasks (Done false) come before finished ones; in
        // manual mode each group keeps its stored order, otherwise ties on Day do.
        return s.ManualOrder
            ? s.Tasks.OrderBy(t => t.Done).ToList()
            : s.Tasks.OrderBy(t => t.Done).ThenBy(t => t.Day).ToList();
    }

    /// <summary>把一条待办放进目标位置。</summary>
    bool Reorder(Item task, int slot)
    {
        // slot is an insertion index into Ordered(): 0 puts the task first and view.Count puts it
        // last.
        var view = Ordered();
        int from = view.IndexOf(task);
        if (from < 0) return false;
        int open = view.Count(t => !t.Done);
        // Open tasks stay within 0..open and finished ones within open..Count, so a drag never
        // crosses into the other group.
        slot = Math.Max(task.Done ? open : 0, Math.Min(task.Done ? view.Count : open, slot));
        // Removing the task shifts later positions back by one; with three open tasks, moving the
        // first to slot 3 becomes index 2, the last open place.
        if (slot > from) slot--;
        if (from == slot) return false;
        view.RemoveAt(from);
        view.Insert(slot, task);
        // The whole reordered view becomes the stored list, and ManualOrder stops Ordered() from
        // sorting by Day.
        s.Tasks = view;
        s.ManualOrder = true;
        return true;
    }

    /// <summary>整行接管鼠标：静止双击改写题目，滑动排序。</summary>
    void SortGesture(DockPanel row, TextBlock label, Item item)
    {
        // The per-row handlers share start, drag and dest through closures. A press captures the
        // mouse, movement of more than 4 pixels vertically starts a drag, and release either
        // reorders or, with no drag, opens the editor on a double click.
        var rows = Get<StackPanel>("rows");
        var view = Get<ScrollViewer>("taskScroll");
        var line = Get<Border>("dropLine");
        Point start = default(Point);
        bool drag = false;

        int dest = -1;
        var auto = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        // locate counts the Item rows whose vertical midpoint lies above the pointer; that count
        // is the drop slot. The line goes to the top of the next row or the bottom of the last row
        // passed, and rows without an Item tag, such as headers, are skipped.
        Action locate = () =>
        {
            double y = Mouse.GetPosition(rows).Y;
            int slot = 0;
            double mark = 0;
            foreach (UIElement child in rows.Children)
            {
                var other = child as DockPanel;
                if (other == null || !(other.Tag is Item)) continue;
                double top = other.TranslatePoint(new Point(), rows).Y;
                if (y < top + other.ActualHeight / 2) { mark = top; break; }
                slot++;
                mark = top + other.ActualHeight;
            }
            dest = slot;
            // 用横线标示插入点，保持卡片行绝不位移
            line.Margin = new Thickness(24, mark, 24, 0);
        };
        // While the pointer stays within 40 pixels of the viewport's top or bottom, each 30 ms
        // tick scrolls 8 pixels and recomputes the slot, because the rows moved under the pointer.
        auto.Tick += (sender, e) =>
        {
            double vy = Mouse.GetPosition(view).Y;
            double step = vy < 40 ? -8 : vy > view.ViewportHeight - 40 ? 8 : 0;
            if (step == 0) { auto.Stop(); return; }
            view.ScrollToVerticalOffset(view.VerticalOffset + step);
            locate();
        };
        label.MouseLeftButtonDown += (sender, e) =>
        {
            start = e.GetPosition(w);
            line.Visibility = Visibility.Hidden;
            drag = false; dest = -1; auto.Stop();
            label.Focus();
            // Capturing keeps MouseMove and MouseLeftButtonUp arriving even when the pointer
            // leaves the label.
            label.CaptureMouse();
        };
        label.MouseMove += (sender, e) =>
        {
            if (!label.IsMouseCaptured) return;
            if (!drag && Math.Abs(e.GetPosition(w).Y - start.Y) > 4)
            {
                // CanContentScroll false makes the scroll offset count pixels instead of whole
                // items, so the 8-pixel steps work.
                drag = true; view.CanContentScroll = false; line.Visibility = Visibility.Visible;
            }
            if (!drag) return;
            locate();
            double vy = e.GetPosition(view).Y;
            if (vy < 40 || vy > view.ViewportHeight - 40)
            {
                if (!auto.IsEnabled) auto.Start();
            }
            else auto.Stop();
        };
        // Runs on any capture loss, including the release in MouseLeftButtonUp, and restores the
        // idle drag state and item scrolling.
        label.LostMouseCapture += (sender, e) =>
        {
            auto.Stop();
            line.Visibility = Visibility.Hidden;
            view.CanContentScroll = true;
            drag = false;
        };
        label.MouseLeftButtonUp += (sender, e) =>
        {
            // drag and dest are read before capture is released, because the release fires
            // LostMouseCapture, which clears drag.
            bool moved = drag;
            int target = dest;
            if (label.IsMouseCaptured) label.ReleaseMouseCapture();
            if (moved)
            {
                // The list is rendered with the moved item and saved only when Reorder actually
                // changed the order.
                if (target >= 0 && Reorder(item, target)) { Render(item); Save(); }
                return;
            }
            // 无拖移释放：双击编辑。
            if (e.ClickCount >= 2) EditLine(row, label, item);
        };
    }

    /// <summary>
    /// Builds the finished-group header: a toggle with the count and a chevron pointing right when
    /// s.DoneClosed and down otherwise, then a faint rule filling the rest of the row.
    /// </summary>
    DockPanel FinishedHeader(int count)
    {
        var d = new DockPanel { Height = 36, Margin = new Thickness(0, 5, 0, 1) };
        var body = new StackPanel { Orientation = Orientation.Horizontal };
        body.Children.Add(new TextBlock { Text = "已完成", FontWeight = FontWeights.Medium, FontSize = 13, Foreground = subInk });
        body.Children.Add(new TextBlock { Text = count.ToString(), FontSize = 12, Foreground = dimInk, Margin = new Thickness(7, 1, 8, 0) });
        body.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(s.DoneClosed ? "M1 1 L5 5 L1 9" : "M1 1 L5 5 L9 1"),
            Stroke = subInk, StrokeThickness = 1.5, StrokeLineJoin = PenLineJoin.Round,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var toggle = new Button
        {
            Content = body, Width = 98, Height = 30,
            ToolTip = s.DoneClosed ? "展开已完成" : "收起已完成",
        };
        // Toggling flips s.DoneClosed, rebuilds the list and persists the setting.
        toggle.Click += (o, e) => { s.DoneClosed = !s.DoneClosed; Render(null); Save(); };
        d.Children.Add(toggle);
        d.Children.Add(new Border
        {
            Height = 1,
            Margin = new Thickness(3, 0, 4, 0),
            Background = dimInk,
            Opacity = .28,
        });
        return d;
    }

    /// <summary>
    /// Replaces element's RenderTransform and animates it from delta to end: it holds at delta for
    /// 250 ms, then eases over 335 ms. With fade it starts invisible and fades in; with disappear
    /// it fades out and is collapsed when done. A row that moved 40 pixels down gets delta -40, so
    /// it first appears where it was.
    /// </summary>
    void ShiftRow(UIElement element, double delta, bool fade, bool disappear, double end = 0)
    {
        var move = new TranslateTransform();
        element.RenderTransform = move;
        TimeSpan hold = TimeSpan.FromMilliseconds(250);
        TimeSpan glide = TimeSpan.FromMilliseconds(335);
        var y = new DoubleAnimationUsingKeyFrames();
        y.KeyFrames.Add(new DiscreteDoubleKeyFrame(delta, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        y.KeyFrames.Add(new DiscreteDoubleKeyFrame(delta, KeyTime.FromTimeSpan(hold)));
        y.KeyFrames.Add(new EasingDoubleKeyFrame(end, KeyTime.FromTimeSpan(hold + glide),
            new CubicEase { EasingMode = EasingMode.EaseInOut }));
        move.BeginAnimation(TranslateTransform.YProperty, y);
        if (fade || disappear)
        {
            var o = new DoubleAnimationUsingKeyFrames();
            o.KeyFrames.Add(new DiscreteDoubleKeyFrame(fade ? 0 : 1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            o.KeyFrames.Add(new DiscreteDoubleKeyFrame(fade ? 0 : 1, KeyTime.FromTimeSpan(hold)));
            o.KeyFrames.Add(new LinearDoubleKeyFrame(disappear ? 0 : 1, KeyTime.FromTimeSpan(hold + glide)));
            if (disappear) o.Completed += (sender, args) => element.Visibility = Visibility.Collapsed;
            element.BeginAnimation(UIElement.OpacityProperty, o);
        }
    }

    /// <summary>完成与撤回：改写并保存，重建清单；遵从系统动画关闭设置。</summary>
    void UpdateDone(Item task, Button check)
    {
        // Toggles task.Done and saves, and on success rebuilds the list. When completing with
        // animation allowed, it records every row's position first and then glides the rows from
        // their old places.
        var frame = Get<Grid>("frame");
        var rows = Get<StackPanel>("rows");
        var wasOpen = !task.Done;
        // animate is true only when completing rather than reopening, outside editingTest, with the
        // system's client-area animation setting on.
        bool animate = wasOpen && !editingTest && SystemParameters.ClientAreaAnimation;
        // The check button's centre, in frame coordinates, is read before Render replaces the
        // rows; Sparks start there.
        Point pt = check.TranslatePoint(new Point(check.ActualWidth / 2, check.ActualHeight / 2), frame);
        var scroll = Get<ScrollViewer>("taskScroll");
        var before = new Dictionary<object, double>();
        // Positions are keyed by row.Tag, with untagged rows stored under "header"; every child of
        // rows is cast to DockPanel.
        if (animate)
            foreach (DockPanel row in rows.Children)
                before[row.Tag ?? "header"] = row.TranslatePoint(new Point(), scroll).Y;

        task.Done = !task.Done;
        // A failed save restores Done and leaves the list as it was.
        if (!Save()) { task.Done = !task.Done; return; }
        if (wasOpen && (animate || editingTest)) new Sparks(frame, pt, editingTest);
        Render(animate && s.DoneClosed ? task : null);
        if (!animate) return;

        // UpdateLayout forces the new rows to be arranged so their positions can be read at once.
        scroll.UpdateLayout();
        double zero = 0;
        foreach (DockPanel row in rows.Children)
        {
            double after = row.TranslatePoint(new Point(), scroll).Y;
            // zero records the untagged header's new position, which is where a collapsing row
            // slides to.
            if (row.Tag == null) zero = after;
            double old;
            // Rows with no earlier position are new and fade in at rest; the others shift by their
            // old minus new position, but only if they moved more than half a pixel.
            bool insert = !before.TryGetValue(row.Tag ?? "header", out old);
            // When the finished group is closed, the ticked task's row stops taking hits and
            // slides from its old place up to the header line while fading out, then collapses.
            bool collapsed = row.Tag == task && s.DoneClosed;
            if (collapsed) row.IsHitTestVisible = false;
            // The ticked row draws above its neighbours while it passes them.
            if (row.Tag == task) Panel.SetZIndex(row, 2);
            if (collapsed) ShiftRow(row, old - after, false, true, zero - after);
            else if (insert || Math.Abs(old - after) > .5) ShiftRow(row, insert ? 0 : old - after, insert, false, 0);
        }
    }

}
