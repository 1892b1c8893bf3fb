/*
 * Builds the note history dialog: a header with the counter and 选择, the list of archived notes
 * as cards, newest first, and the footer of selection mode. HistoryScope holds the dialog's state
 * and its delegates; each card is a HistoryCard joined to its entry by a HistoryRecord. The
 * handlers themselves live in Desk.History.cs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

partial class Desk
{
    private sealed partial class HistoryScope
    {
        /// <summary>
        /// The dialog's own Desk, whose fields and helpers the card handlers reach through this
        /// scope.
        /// </summary>
        public Desk desk;
        public Window dialog;
        public StackPanel panel;
        public ScrollViewer scroll;
        public TextBlock counter, emptyHistory;
        public Button select, all, remove;
        public DockPanel footer;
        public bool selecting;
        /// <summary>
        /// A set, so an entry is held at most once however often it is chosen; it starts empty for
        /// each opening because ShowHistory builds a new scope.
        /// </summary>
        public readonly HashSet<Entry> chosen = new HashSet<Entry>();
        /// <summary>
        /// Filled by AddHistoryCard with each entry's slot; keyed by the Entry object, so a second
        /// card for the same entry replaces the first here while both slots stay in the panel.
        /// </summary>
        public readonly Dictionary<Entry, Grid> cards = new Dictionary<Entry, Grid>();
        /// <summary>
        /// Each entry's RefreshMark, stored beside its slot in cards so a mark can be redrawn for a
        /// single entry.
        /// </summary>
        public readonly Dictionary<Entry, Action> refreshers = new Dictionary<Entry, Action>();
        /// <summary>
        /// The open card's slot and its close routine; both null while every card is closed.
        /// </summary>
        public Grid current;
        /// <summary>
        /// Takes a flag and returns a bool; the dialog's Closing handler passes true and cancels
        /// the close when it gets false.
        /// </summary>
        public Func<bool, bool> finish;
        /// <summary>
        /// Only its interval is set here, not started; its Tick handler is attached once in the
        /// constructor.
        /// </summary>
        public readonly DispatcherTimer settle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(320) };
        public readonly Stopwatch glideClock = new Stopwatch();
        public double scrollStart, scrollGoal;
        /// <summary>
        /// These delegates are bound to this scope's methods once in the constructor and are
        /// readonly, so each field keeps one delegate for the dialog's whole life.
        /// </summary>
        public readonly Action refresh, leave, begin, toggleAll, erase;
        public readonly EventHandler glide;
        public readonly Action<double> smoothTo;
        public readonly Action<int> wheel;
        public readonly Action<Entry> chooseRecord;

        /// <summary>
        /// Binds every delegate field and hooks settle.Tick exactly once, so starting and stopping
        /// the timer later never adds a second handler.
        /// </summary>
        public HistoryScope(Desk desk)
        {
            this.desk = desk;
            refresh = RefreshView; leave = LeaveSelection; begin = BeginSelection; toggleAll = ToggleAll; erase = Erase;
            glide = Glide; smoothTo = SmoothTo; wheel = Wheel; chooseRecord = ChooseRecord;
            settle.Tick += SettleTick;
        }
    }

    /// <summary>
    /// Builds a fresh scope and window on each call, so the selection, the open card and the timers
    /// never carry over from an earlier opening.
    /// </summary>
    void ShowHistory()
    {
        var scope = new HistoryScope(this);
        // An unshown window cannot own another, so under the self-test the dialog has no owner.
        var dialog = scope.dialog = new Window { Owner = editingTest ? null : w, Title = "便签历史", Width = Math.Ceiling(380 * Zoom), Height = Math.Ceiling(540 * Zoom), WindowStartupLocation = editingTest ? WindowStartupLocation.Manual : WindowStartupLocation.CenterOwner, ShowInTaskbar = false, ResizeMode = ResizeMode.CanResize, FontFamily = w.FontFamily, Resources = w.Resources, Background = Ink("#FAFAFB") };
        // The window size at 121 is already multiplied by Zoom, and this transform scales the
        // content by the same factor, so a 380×540 layout fills it; at Zoom 1.25 the window is
        // 475×675.
        var root = new DockPanel { LayoutTransform = new ScaleTransform(Zoom, Zoom), Margin = new Thickness(12, 8, 12, 10) };
        var header = new DockPanel { Height = 36 };
        // Docked right and added before the title and counter, so it keeps the right end of the
        // header.
        scope.select = new Button { Content = "选择", Width = 48, Height = 26, FontSize = 12, Foreground = Ink("#262624"), Background = Ink("#EDEDF0") };
        DockPanel.SetDock(scope.select, Dock.Right);
        header.Children.Add(scope.select);
        header.Children.Add(new TextBlock { Text = "便签历史", FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        // Added last to the header, so it fills the space left beside the title.
        scope.counter = new TextBlock { FontSize = 12, Foreground = Ink("#8A8A90"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 2, 0, 0) };
        header.Children.Add(scope.counter);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        // The remove button is docked right and added first; all is added last and so gets the
        // leftover width, which is why it is set to the left at 138 instead of sitting centred
        // there.
        scope.footer = new DockPanel { Height = 38 };
        scope.all = new Button { Width = 72, Height = 28, FontSize = 12, Foreground = Ink("#262624"), Background = Ink("#EDEDF0") };
        scope.remove = new Button { Width = 80, Height = 28, FontSize = 12, Foreground = Brushes.White, Background = Ink("#D64541") };
        DockPanel.SetDock(scope.remove, Dock.Right);
        scope.footer.Children.Add(scope.remove);
        scope.footer.Children.Add(scope.all);
        scope.all.HorizontalAlignment = HorizontalAlignment.Left;
        // Header and footer are added before the scroll viewer, so the viewer, as the root's last
        // child, fills the height between them.
        DockPanel.SetDock(scope.footer, Dock.Bottom);
        root.Children.Add(scope.footer);
        scope.panel = new StackPanel();
        scope.scroll = new ScrollViewer { Content = scope.panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(scope.scroll);
        scope.emptyHistory = new TextBlock { Text = "还没有存档的便签", FontSize = 13, Foreground = Ink("#8A8A90"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 60, 0, 0) };
        // s.History is kept newest first, so the cards follow its order.
        foreach (Entry entry in s.History) AddHistoryCard(scope, entry);
        scope.select.Click += scope.SelectClicked;
        scope.all.Click += scope.AllClicked;
        scope.remove.Click += scope.RemoveClicked;
        scope.scroll.PreviewMouseWheel += scope.ScrollWheel;
        // Closing first saves an open card; a card that cannot be saved keeps the dialog open.
        dialog.Closing += delegate(object o, System.ComponentModel.CancelEventArgs e) { if (scope.finish != null && !scope.finish(true)) e.Cancel = true; };
        dialog.Closed += scope.DialogClosed;
        dialog.Content = root;
        // Runs once with the cards and handlers in place and before the window shows, so the
        // header and footer start in their right state.
        scope.refresh();
        // The self-test calls this several times and must go on, so there the dialog opens and
        // closes without waiting.
        if (editingTest) { dialog.Show(); dialog.Close(); }
        else dialog.ShowDialog();
    }

    /// <summary>
    /// One card: a slot whose height opens and closes, holding the card with its stamp, one-line
    /// summary, full text box, pictures, buttons and selection mark.
    /// </summary>
    void AddHistoryCard(HistoryScope scope, Entry entry)
    {
        // The record pairs the entry with the scope; the card starts with an empty photos list.
        var c = new HistoryCard { scope = scope, record = new HistoryRecord { scope = scope, entry = entry }, photos = new List<string>() };
        // 54 is the closed height; ClipToBounds hides whatever of the card lies below it, such as
        // the full text and pictures, until the slot grows.
        c.slot = new Grid { Height = 54, Margin = new Thickness(0, 0, 0, 6), ClipToBounds = true };
        c.grid = new Grid();
        // Drawn at 97.8% of its laid-out size around its centre; the transform affects only
        // rendering, so the slot height is unchanged.
        c.card = new Border { CornerRadius = new CornerRadius(12), Child = c.grid, RenderTransform = new ScaleTransform(.978, .978), RenderTransformOrigin = new Point(.5, .5), Cursor = System.Windows.Input.Cursors.Hand };
        // Starts fully transparent and ignores hits, so clicks on it reach the card beneath.
        c.tint = new Border { CornerRadius = new CornerRadius(12), Background = Ink("#FFFFFF"), Opacity = 0, IsHitTestVisible = false };
        c.stamp = new TextBlock { Text = entry.Stamp, FontSize = 11, Foreground = Ink("#8A8A90"), VerticalAlignment = VerticalAlignment.Top };
        c.summary = new TextBlock { FontSize = 13, Foreground = Ink("#262624"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Top };
        // Hidden, unhittable and out of the tab order while closed, so neither a click nor Tab can
        // reach it; the top margin of 24 puts it below the stamp line, and past 320 units it
        // scrolls.
        c.full = new TextBox { FontSize = 13, Foreground = Ink("#262624"), Background = Brushes.Transparent, BorderThickness = new Thickness(0), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 24, 8, 0), MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Visibility = Visibility.Hidden, IsHitTestVisible = false, IsTabStop = false, Cursor = System.Windows.Input.Cursors.IBeam };
        // Collapsed rather than hidden, so it takes no room until there are pictures to show.
        c.pictures = new ContentControl { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(10, 0, 10, 2), Visibility = Visibility.Collapsed };
        c.controls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 6, 0), Visibility = Visibility.Hidden };
        c.AddButton("保存", "保存修改", 40).Click += c.SaveClicked;
        c.AddButton("取消", "放弃修改", 40).Click += c.CancelClicked;
        c.AddButton("插入", "插入到便签", 40).Click += c.InsertClicked;
        // A check mark drawn in white inside the 20×20 circle below.
        c.tick = new System.Windows.Shapes.Path { Data = Geometry.Parse("M4 9 L8 13 L15 5"), Stroke = Brushes.White, StrokeThickness = 1.8, Visibility = Visibility.Hidden };
        c.circle = new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1.5), Margin = new Thickness(12, 17, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Child = c.tick, Visibility = Visibility.Collapsed };
        // A Grid draws later children on top, so the tint lies under the text and the selection
        // circle is drawn over everything.
        foreach (UIElement part in new UIElement[] { c.tint, c.stamp, c.summary, c.full, c.pictures, c.controls, c.circle }) c.grid.Children.Add(part);
        c.slot.Children.Add(c.card);
        c.resizeEntry = c.ResizeEntry;
        c.reload = c.Reload;
        c.toggle = c.Toggle;
        c.closeEntry = c.CloseEntry;
        c.activate = c.Activate;
        c.description = c.record.Describe;
        // The summary is filled once here from the record; later changes go through the stored
        // description delegate.
        c.summary.Text = c.description();
        c.card.MouseLeftButtonDown += c.CardMouseDown;
        c.full.TextChanged += c.FullTextChanged;
        c.full.PreviewKeyDown += c.FullKeyDown;
        c.full.PreviewMouseWheel += c.FullWheel;
        scope.cards[entry] = c.slot;
        scope.refreshers[entry] = c.RefreshMark;
        // Slots join the panel in call order, so the list follows the order of s.History.
        scope.panel.Children.Add(c.slot);
    }
}
