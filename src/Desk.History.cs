/*
 * HistoryScope drives the archive dialog: a selection mode over a set of chosen entries, deletion,
 * and a scroll eased over several frames. Each HistoryCard shows one entry and can expand into an
 * editable text box. Only one card is open at a time: scope.current is its slot and scope.finish
 * is its close routine. Opening another card or entering selection first asks that routine to
 * save, and stops if saving fails. Edits and deletions change desk.s, call desk.Save, and put the
 * old values back when it returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>便签的历史存档查看窗口和删除选择。</summary>
partial class Desk
{
    private sealed partial class HistoryScope
    {
        public void RefreshView()
        {
            // While selecting, the counter shows how many entries are chosen; otherwise it shows
            // the total number of archives.
            counter.Text = selecting ? "已选 " + chosen.Count : desk.s.History.Count + " 条";
            select.Content = selecting ? "取消" : "选择";
            select.Visibility = desk.s.History.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // The Contains check keeps the empty placeholder from being added twice.
            if (desk.s.History.Count == 0 && !panel.Children.Contains(emptyHistory)) panel.Children.Add(emptyHistory);
            footer.Visibility = selecting ? Visibility.Visible : Visibility.Collapsed;
            all.Content = chosen.Count == desk.s.History.Count ? "取消全选" : "全选";
            remove.IsEnabled = chosen.Count > 0;
            remove.Opacity = remove.IsEnabled ? 1 : 0.45;
            remove.Content = chosen.Count == 0 ? "删除" : "删除 (" + chosen.Count + ")";
            // refreshers holds one update action per entry, so every card redraws its selection
            // mark after each state change.
            foreach (Action update in refreshers.Values) update();
        }

        public void LeaveSelection()
        {
            selecting = false;
            // Clearing the set means a later selection always starts empty.
            chosen.Clear();
            refresh();
        }

        public void BeginSelection()
        {
            // An open card is closed with saving first; if that save fails, selection mode is not
            // entered and the card stays open.
            if (finish != null && !finish(true)) return;
            selecting = true;
            refresh();
        }

        public void SelectClicked(object sender, RoutedEventArgs e)
        {
            if (selecting) leave(); else begin();
        }

        public void ToggleAll()
        {
            // A count comparison decides the direction. With 5 entries and 5 chosen it clears the
            // set; with 3 of 5 chosen it adds the rest.
            if (chosen.Count == desk.s.History.Count) chosen.Clear(); else chosen.UnionWith(desk.s.History);
            refresh();
        }

        public void AllClicked(object sender, RoutedEventArgs e)
        {
            toggleAll();
        }

        public void ChooseRecord(Entry record)
        {
            // Add returns false when the entry is already chosen, so a second click removes it.
            if (!chosen.Add(record)) chosen.Remove(record);
            refresh();
        }

        /// <summary>确认后删除选中的存档，保存失败时还原列表。</summary>
        public void Erase()
        {
            if (!selecting || chosen.Count == 0) return;
            // The confirmation is skipped under editingTest, and No is the default answer.
            if (!desk.editingTest && MessageBox.Show(dialog, "确定删除选中的 " + chosen.Count + " 条便签存档吗？删除后无法在应用内恢复。", "删除便签存档", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            List<Entry> previous = desk.s.History;
            // A new list is assigned instead of removing items in place, so previous stays whole
            // for the rollback. Example: History [A, B, C] with B chosen becomes [A, C]; if saving
            // fails it returns to [A, B, C], and the cards and selection are left as they were.
            desk.s.History = previous.Where(record => !chosen.Contains(record)).ToList();
            if (!desk.Save())
            {
                desk.s.History = previous;
            }
            else
            {
                // Cards and their refreshers are dropped only after a successful save, keeping the
                // view in step with the stored list.
                foreach (Entry record in chosen)
                {
                    panel.Children.Remove(cards[record]);
                    cards.Remove(record);
                    refreshers.Remove(record);
                }
                desk.HistoryCount();
                leave();
            }
        }

        public void RemoveClicked(object sender, RoutedEventArgs e)
        {
            erase();
        }

        public void Glide(object sender, EventArgs e)
        {
            // Progress runs from 0 to 1 over 205 ms. The ease-out curve 1 − (1 − p)³ covers 0.875
            // of the distance at p = 0.5.
            double progress = Math.Min(1, glideClock.Elapsed.TotalMilliseconds / 205);
            scroll.ScrollToVerticalOffset(scrollStart + (scrollGoal - scrollStart) * (1 - Math.Pow(1 - progress, 3)));
            if (progress >= 1)
            {
                // The per-frame handler detaches itself once the target is reached.
                CompositionTarget.Rendering -= glide;
                glideClock.Stop();
            }
        }

        public void SmoothTo(double value)
        {
            // The goal is clamped to the range 0 through ScrollableHeight.
            scrollGoal = Math.Max(0, Math.Min(value, scroll.ScrollableHeight));
            // Removing the handler first keeps it attached only once when SmoothTo is called again
            // during a glide.
            CompositionTarget.Rendering -= glide;
            if (!SystemParameters.ClientAreaAnimation)
            {
                // When the system turns client-area animation off, the list jumps straight to the
                // goal.
                scroll.ScrollToVerticalOffset(scrollGoal);
            }
            else
            {
                // The glide restarts from the current offset, so a new goal continues the motion
                // without a jump.
                scrollStart = scroll.VerticalOffset;
                glideClock.Restart();
                CompositionTarget.Rendering += glide;
            }
        }

        public void Wheel(int delta)
        {
            // Stopping settle cancels a pending auto-scroll so it doesn't fight the user's wheel.
            settle.Stop();
            // During a glide the previous goal is the base, so quick notches add up. A notch of
            // 120 moves 54 pixels, and a positive delta lowers the offset.
            smoothTo((glideClock.IsRunning ? scrollGoal : scroll.VerticalOffset) - delta * 0.45);
        }

        public void ScrollWheel(object sender, MouseWheelEventArgs e)
        {
            // The walk goes up the visual tree from the event source to the scroll viewer. A
            // TextBox on the way keeps the event, and FullWheel decides for it.
            for (DependencyObject node = e.OriginalSource as DependencyObject; node is Visual && node != scroll; node = VisualTreeHelper.GetParent(node))
            {
                if (node is TextBox) return;
            }
            wheel(e.Delta);
            e.Handled = true;
        }

        /// <summary>让当前展开的存档完整滚入可见区域。</summary>
        public void SettleTick(object sender, EventArgs e)
        {
            settle.Stop();
            if (current == null || !dialog.IsVisible) return;
            // top is the open card's position inside the scroll viewer's viewport.
            double top = current.TranslatePoint(new Point(0, 0), scroll).Y;
            // Only a card overhanging the bottom is scrolled, by its overhang. Example: top 300,
            // height 200 and viewport 400 move the offset 100 down. One pixel of overhang is
            // tolerated.
            if (top + current.ActualHeight > scroll.ViewportHeight + 1) smoothTo(scroll.VerticalOffset + top + current.ActualHeight - scroll.ViewportHeight);
        }

        public void DialogClosed(object sender, EventArgs e)
        {
            // Stopping the timer and detaching the frame handler keeps them from running after the
            // dialog is gone.
            settle.Stop();
            CompositionTarget.Rendering -= glide;
        }
    }

    private sealed class HistoryRecord
    {
        public HistoryScope scope;
        public Entry entry;

        /// <summary>
        /// A photo count prefix appears only when there are photos, and line breaks become two
        /// spaces. Example: two photos and "a\r\nb" give "[图片 × 2]  a  b".
        /// </summary>
        public string Describe() => (entry.Photos.Count == 0 ? "" : "[图片 × " + entry.Photos.Count + "]  ") + entry.Body.Trim().Replace("\r", "").Replace("\n", "  ");
    }

    private sealed class HistoryCard
    {
        public HistoryRecord record;
        public HistoryScope scope;
        public Grid slot;
        public Border card;
        public Grid grid;
        public Border tint;
        public TextBlock stamp;
        public TextBlock summary;
        public TextBox full;
        public List<string> photos;
        public ContentControl pictures;
        public Func<string> description;
        public StackPanel controls;
        public Action resizeEntry;
        public Action reload;
        public Action<bool> toggle;
        public Func<bool, bool> closeEntry;
        public Action activate;
        public Border circle;
        public System.Windows.Shapes.Path tick;

        public Button AddButton(string title, string hint, double width)
        {
            // Buttons join the controls strip in the order they are added, each 3 pixels from the
            // previous one.
            Button button = new Button { Content = title, ToolTip = hint, Width = width, Height = 22, FontSize = 11, Background = scope.desk.Ink("#BFFFFFFF"), Foreground = scope.desk.Ink("#262624"), Margin = new Thickness(3, 0, 0, 0) };
            controls.Children.Add(button);
            return button;
        }

        public void ResizeEntry()
        {
            // Measuring with unlimited height yields the full text height; 322 stands in for the
            // width before the grid has been laid out.
            full.Measure(new Size(grid.ActualWidth > 0 ? grid.ActualWidth : 322, double.PositiveInfinity));
            // Height is at least 60, plus 55 when photos are shown. Example: text measuring 83.2
            // gives 84 + 10 = 94, or 149 with photos.
            double height = Math.Max(60, Math.Ceiling(full.DesiredSize.Height) + 10) + (photos.Count > 0 ? 55 : 0);
            // The tween starts only when the height changes by more than 0.1, so keystrokes that
            // keep the height don't restart it.
            if (Math.Abs(slot.Height - height) > 0.1) scope.desk.Tween(slot, FrameworkElement.HeightProperty, height, scope.desk.editingTest);
            if (!scope.desk.editingTest)
            {
                scope.settle.Stop();
                // Restarting settle lets SettleTick scroll the resized card into view once the
                // timer fires.
                scope.settle.Start();
            }
        }

        public void Reload()
        {
            // The strip is rebuilt from the working photo list with reload as its callback, and
            // then the card is resized to match.
            scope.desk.Strip(pictures, photos, reload);
            resizeEntry();
        }

        /// <summary>展开或收起存档卡片。</summary>
        public void Toggle(bool on)
        {
            if (on)
            {
                photos.Clear();
                // photos is a working copy, so photo changes reach the entry only when CloseEntry
                // saves them.
                photos.AddRange(record.entry.Photos);
                scope.desk.Strip(pictures, photos, reload);
            }
            else pictures.Visibility = Visibility.Collapsed;
            // Hidden rather than Collapsed keeps the layout of the summary, controls and text box
            // in place.
            summary.Visibility = on ? Visibility.Hidden : Visibility.Visible;
            controls.Visibility = full.Visibility = on ? Visibility.Visible : Visibility.Hidden;
            // A closed card's text box takes no clicks or tab focus.
            full.IsHitTestVisible = full.IsTabStop = on;
            // A closed card is 54 pixels high; an open one is sized by ResizeEntry.
            if (on) resizeEntry(); else scope.desk.Tween(slot, FrameworkElement.HeightProperty, 54, scope.desk.editingTest);
            scope.desk.Tween(tint, UIElement.OpacityProperty, on ? 1 : 0, scope.desk.editingTest);
            // The card's RenderTransform must be a ScaleTransform; closed cards shrink to 0.978.
            ScaleTransform zoom = (ScaleTransform)card.RenderTransform;
            foreach (DependencyProperty axis in new[] { ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty })
                scope.desk.Motion(zoom, axis, on ? 1 : 0.978, scope.desk.editingTest);
        }

        /// <summary>收起卡片，需要时先保存修改；保存失败返回 false。</summary>
        public bool CloseEntry(bool save)
        {
            // Only the open card does any work; any other card reports success at once.
            if (scope.current != slot) return true;
            // Saving happens only when the text or the photo list differs from the entry.
            if (save && (full.Text != record.entry.Body || !photos.SequenceEqual(record.entry.Photos)))
            {
                // Empty content is refused: the card stays open and the stamp shows the message.
                if (string.IsNullOrWhiteSpace(full.Text) && photos.Count == 0)
                {
                    stamp.Text = "内容不能为空";
                    full.Focus();
                    return false;
                }
                string body = record.entry.Body;
                List<string> oldPhotos = record.entry.Photos;
                // The entry is changed before saving and restored from body and oldPhotos if Save
                // fails.
                record.entry.Photos = photos.ToList();
                record.entry.Body = full.Text;
                if (!scope.desk.Save())
                {
                    record.entry.Photos = oldPhotos;
                    record.entry.Body = body;
                    stamp.Text = "保存失败，请重试";
                    full.Focus();
                    return false;
                }
                summary.Text = description();
            }
            scope.current = null;
            scope.finish = null;
            scope.settle.Stop();
            // The stamp goes back to the entry's time, replacing any error message.
            stamp.Text = record.entry.Stamp;
            toggle(false);
            return true;
        }

        public void Activate()
        {
            if (scope.current == slot) return;
            // Another open card must close and save first; opening stops if that fails.
            if (scope.finish != null && !scope.finish(true)) return;
            // This assignment raises FullTextChanged before current points at this slot, so the
            // handler ignores it.
            full.Text = record.entry.Body;
            full.IsUndoEnabled = false;
            // Turning undo off and on again clears the undo stack, so undo cannot go back past the
            // loaded text.
            full.IsUndoEnabled = true;
            scope.current = slot;
            scope.finish = closeEntry;
            toggle(true);
            if (!scope.desk.editingTest)
            {
                full.Focus();
                full.CaretIndex = 0;
                full.ScrollToHome();
            }
        }

        public void FullTextChanged(object sender, TextChangedEventArgs e)
        {
            if (scope.current == slot)
            {
                // The first edit after an error puts the stamp back.
                stamp.Text = record.entry.Stamp;
                resizeEntry();
            }
        }

        public void FullKeyDown(object sender, KeyEventArgs e)
        {
            // Enter saves and closes; Shift+Enter is left to the text box.
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                closeEntry(true);
            }
        }

        public void SaveClicked(object sender, RoutedEventArgs e)
        {
            closeEntry(true);
        }

        public void CancelClicked(object sender, RoutedEventArgs e)
        {
            closeEntry(false);
        }

        /// <summary>把存档内容和图片追加到当前便签。</summary>
        public void InsertClicked(object sender, RoutedEventArgs e)
        {
            // Nothing is inserted if the card cannot be saved and closed.
            if (!closeEntry(true)) return;
            scope.desk.s.Photos.AddRange(record.entry.Photos);
            // The body goes on a new line only when the note already has text; an empty body adds
            // nothing.
            if (record.entry.Body.Length > 0) scope.desk.note.AppendText((scope.desk.note.Text.Length > 0 ? Environment.NewLine : "") + record.entry.Body);
            scope.desk.UpdateNoteStrip();
            scope.dialog.Close();
            scope.desk.note.Focus();
            scope.desk.note.CaretIndex = scope.desk.note.Text.Length;
            scope.desk.note.ScrollToEnd();
        }

        public void RefreshMark()
        {
            bool marked = scope.chosen.Contains(record.entry);
            circle.Visibility = scope.selecting ? Visibility.Visible : Visibility.Collapsed;
            circle.Background = marked ? scope.desk.Ink("#262629") : Brushes.Transparent;
            circle.BorderBrush = marked ? scope.desk.Ink("#262629") : scope.desk.Ink("#AEADB1");
            tick.Visibility = marked ? Visibility.Visible : Visibility.Hidden;
            card.Background = scope.desk.Ink(marked ? "#FFF3CB" : "#F2F2F5");
            // In selection mode the text moves 42 pixels right to make room for the circle.
            stamp.Margin = new Thickness(scope.selecting ? 42 : 12, 6, 0, 0);
            summary.Margin = new Thickness(scope.selecting ? 42 : 12, 23, 12, 0);
        }

        public void CardMouseDown(object sender, MouseButtonEventArgs e)
        {
            // While selecting, a click toggles the entry. A closed card opens. An open card closes
            // with saving when the click misses the text box and buttons.
            if (scope.selecting)
            {
                e.Handled = true;
                scope.chooseRecord(record.entry);
            }
            else if (scope.current != slot)
            {
                e.Handled = true;
                activate();
            }
            else if (!full.IsMouseOver && !controls.IsMouseOver)
            {
                e.Handled = true;
                closeEntry(true);
            }
        }

        /// <summary>文本框到达滚动边界时把滚轮交给外层列表。</summary>
        public void FullWheel(object sender, MouseWheelEventArgs e)
        {
            // The text box scrolls itself only when its content overflows and it isn't at the edge
            // in the wheel's direction. Example: at the bottom, a downward notch goes to the list.
            bool inner = !(full.ExtentHeight <= full.ViewportHeight + 1)
                && (e.Delta >= 0 || !(full.VerticalOffset + full.ViewportHeight >= full.ExtentHeight - 1))
                && (e.Delta <= 0 || !(full.VerticalOffset <= 0));
            if (!inner)
            {
                scope.wheel(e.Delta);
                e.Handled = true;
            }
        }
    }
}
