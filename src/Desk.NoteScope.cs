/*
 * Small handler objects hold references to the widget's controls and route their events back into
 * Desk. NoteScope turns a press on the date label into a window drag once the captured pointer
 * moves more than 5 pixels; otherwise the release opens a month picker. Each note edit restarts a
 * timer, so saving waits until the timer fires after edits stop. CategoryPick carries one category
 * per button and saves at once. DatePickScope raises clicks on rows of a list and compares row
 * tags with a kept item.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

/// <summary>便签输入区的日期标签拖动、优先级和分类选择以及自动保存。</summary>
partial class Desk
{
    private sealed class NoteScope
    {
        public TextBlock dateLabel;
        public Point press;
        public Button priorityBtn;
        public DispatcherTimer timer;
        public Action hints;
        public Desk desk;

        public void DateMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Capturing the mouse sends the later move and up events to the label even if the
            // pointer leaves it. DateMouseUp checks this capture, so a press that turned into a
            // drag is ignored there.
            e.Handled = true;
            // The press point is taken relative to desk.w, the same element DateMouseMove measures
            // against, so the 5 pixel distance compares like coordinates.
            press = e.GetPosition(desk.w);
            dateLabel.CaptureMouse();
        }

        /// <summary>按住日期标签移动超过 5 像素时改为拖动窗口。</summary>
        public void DateMouseMove(object sender, MouseEventArgs e)
        {
            if (dateLabel.IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed && (e.GetPosition(desk.w) - press).Length > 5)
            {
                // Capture is released before DragMove, so the release that ends the drag fails the
                // capture check in DateMouseUp and never opens the calendar.
                dateLabel.ReleaseMouseCapture();
                // moving stays true while DragMove runs and Drop follows it; the finally block
                // clears the flag even if either call throws.
                desk.moving = true;
                try
                {
                    desk.w.DragMove();
                    desk.Drop();
                }
                finally
                {
                    desk.moving = false;
                }
            }
        }

        /// <summary>单击日期标签时打开月历。</summary>
        public void DateMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!dateLabel.IsMouseCaptured) return;
            e.Handled = true;
            dateLabel.ReleaseMouseCapture();
            // day.SelectedDate must hold a value here, since .Value is read without a check.
            desk.OpenMonth(dateLabel, desk.day.SelectedDate.Value, d =>
            {
                desk.day.SelectedDate = d;
                desk.input.Focus();
            });
        }

        public void PriorityClicked(object sender, RoutedEventArgs e)
        {
            desk.Pick(priorityBtn, desk.priority, LevelPicked);
        }

        public void SaveTick(object sender, EventArgs e)
        {
            // Stopping the timer makes each pause in typing produce exactly one save.
            timer.Stop();
            desk.Save();
        }

        public void NoteChanged(object sender, TextChangedEventArgs e)
        {
            // The text is copied into settings and the timer is restarted on every change, so a
            // burst of keystrokes ends in one save.
            desk.s.Note = desk.note.Text;
            desk.dirty = true;
            timer.Stop();
            timer.Start();
            hints();
        }

        public void InputChanged(object sender, TextChangedEventArgs e)
        {
            hints();
        }

        private void LevelPicked(int level)
        {
            desk.SelectLevel(level);
            desk.input.Focus();
        }
    }

    private sealed class CategoryPick
    {
        public NoteScope owner;
        public string pick;

        /// <summary>
        /// A category change is saved at once instead of waiting for the note timer.
        /// </summary>
        public void CategoryClicked(object sender, RoutedEventArgs e)
        {
            owner.desk.Choose(pick);
            owner.desk.Save();
            owner.desk.input.Focus();
        }
    }

    private sealed class DatePickScope
    {
        public NoteScope owner;
        public FrameworkElement root;
        public DateTime picked;
        public StackPanel list;
        public Item keep;

        public void SetPicked(DateTime d) => picked = d;

        public void ClickLast()
        {
            ((Button)((DockPanel)list.Children[list.Children.Count - 1]).Children[0]).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            root.UpdateLayout();
        }

        public void ClickUntagged()
        {
            // Single throws unless exactly one row has a null Tag.
            DockPanel row = list.Children.OfType<DockPanel>().Single(r => r.Tag == null);
            ((Button)row.Children[0]).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            root.UpdateLayout();
        }

        public bool IsKept(DockPanel r) => r.Tag == keep;
    }
}
