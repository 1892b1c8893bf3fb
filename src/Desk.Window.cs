/*
 * The window itself: the XAML layout parsed in Run, the shared fields of the panel class, reading
 * and writing data.xml, folding and enlarging, the date label with its midnight rollover, and the
 * theme, scale and Quiet changes the 更多 menu makes. Save writes a temporary file and swaps it in,
 * so data.xml is never left half written; the previous copy stays as data.xml.bak.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;

partial class Desk
{
    /// <summary>
    /// Every element the code finds by name. layers takes the Zoom scale and, when compact, the
    /// glance card; frame takes the resize handles and the sparkles. The ink brushes come from the
    /// resources Theme sets.
    /// </summary>
    const string ui = @"<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
  Title='轻笺' WindowStyle='None' AllowsTransparency='True' Background='Transparent' ShowInTaskbar='False' ResizeMode='NoResize' UseLayoutRounding='True'>
  <Window.Resources>
    <Style TargetType='Button'>
      <Setter Property='Background' Value='Transparent'/>
      <Setter Property='Foreground' Value='{DynamicResource subInk}'/>
      <Setter Property='Cursor' Value='Hand'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='Button'>
            <Border Background='{TemplateBinding Background}' CornerRadius='7'>
              <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
            </Border>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
  </Window.Resources>
  <Grid x:Name='layers'>
    <Grid x:Name='frame'>
      <Border x:Name='shell' Background='#D3D5D8' CornerRadius='16' Margin='5'>
        <Grid Margin='14,4,14,12'>
          <Grid.RowDefinitions>
            <RowDefinition Height='Auto'/>
            <RowDefinition Height='Auto'/>
            <RowDefinition Height='*'/>
            <RowDefinition Height='Auto'/>
          </Grid.RowDefinitions>
          <DockPanel x:Name='bar' Height='42' Background='Transparent'>
            <Button x:Name='more' DockPanel.Dock='Right' Width='28' Height='28' Content='⋯' FontSize='16' ToolTip='更多'/>
            <Button x:Name='expand' DockPanel.Dock='Right' Width='28' Height='28' Content='⤢' FontSize='14' ToolTip='放大便签'/>
            <Button x:Name='fold' DockPanel.Dock='Right' Width='28' Height='28' Content='—' FontSize='12' ToolTip='折叠'/>
            <TextBlock x:Name='date' DockPanel.Dock='Left' FontSize='17' FontWeight='SemiBold' Foreground='{DynamicResource mainInk}' VerticalAlignment='Center' Cursor='Hand' ToolTip='点击选日期，按住拖动窗口'/>
            <Button x:Name='today' DockPanel.Dock='Left' Content='回到今天' FontSize='11' Height='24' Width='58' Margin='6,0,0,0'/>
            <TextBlock x:Name='count' FontSize='12' Foreground='{DynamicResource subInk}' VerticalAlignment='Center' Margin='8,1,0,0' ToolTip='未完成'/>
          </DockPanel>
          <Border x:Name='editorPanel' Grid.Row='1' Background='#E7E8EA' CornerRadius='12' Padding='8,6,8,6'>
            <StackPanel>
              <Grid>
                <TextBox x:Name='input' FontSize='15' Background='Transparent' BorderThickness='0' Foreground='{DynamicResource mainInk}' CaretBrush='{DynamicResource mainInk}' Cursor='IBeam' ForceCursor='True' AcceptsReturn='True' TextWrapping='Wrap' MaxHeight='80' VerticalScrollBarVisibility='Auto'/>
                <TextBlock x:Name='hint' Text='添加待办，Enter 保存' FontSize='15' Foreground='{DynamicResource dimInk}' Margin='3,0,0,0' IsHitTestVisible='False'/>
              </Grid>
              <ContentControl x:Name='draftPics' Visibility='Collapsed'/>
              <DockPanel Margin='0,4,0,0'>
                <Button x:Name='add' DockPanel.Dock='Right' Content='添加' FontSize='12' Width='44' Height='28' ToolTip='添加待办'/>
                <Grid DockPanel.Dock='Left' Width='68' Height='28'>
                  <Border x:Name='slider' Width='34' HorizontalAlignment='Left' CornerRadius='8' Background='#F7F7F8'>
                    <Border.RenderTransform><TranslateTransform/></Border.RenderTransform>
                  </Border>
                  <StackPanel Orientation='Horizontal'>
                    <Button x:Name='work' Width='34'/>
                    <Button x:Name='life' Width='34'/>
                  </StackPanel>
                </Grid>
                <Button x:Name='priority' Height='28' Margin='6,0,0,0' HorizontalAlignment='Left'/>
              </DockPanel>
            </StackPanel>
          </Border>
          <Grid Grid.Row='2' Margin='0,6,0,0'>
            <ScrollViewer x:Name='taskScroll' VerticalScrollBarVisibility='Auto'>
              <Grid>
                <StackPanel x:Name='rows'/>
                <Border x:Name='dropLine' Height='2' VerticalAlignment='Top' Background='{DynamicResource mainInk}' Visibility='Hidden' IsHitTestVisible='False'/>
              </Grid>
            </ScrollViewer>
            <StackPanel x:Name='empty' VerticalAlignment='Center' IsHitTestVisible='False'>
              <TextBlock Text='暂无待办' FontSize='13' HorizontalAlignment='Center' Foreground='{DynamicResource dimInk}'/>
            </StackPanel>
          </Grid>
          <Border x:Name='paper' Grid.Row='3' Height='180' Background='#B2FBEEBE' CornerRadius='12' Margin='0,8,0,0' Padding='10,6,8,4'>
            <DockPanel>
              <DockPanel DockPanel.Dock='Bottom' Height='28'>
                <Button x:Name='history' DockPanel.Dock='Right' Width='30' Content='☰' FontSize='13'/>
                <Button x:Name='archive' DockPanel.Dock='Right' Width='30' Content='⤓' FontSize='14' ToolTip='存入历史'/>
                <TextBlock x:Name='savedHint' Text='已存入历史' FontSize='11' Opacity='0' VerticalAlignment='Center' Foreground='{DynamicResource memoInk}'/>
              </DockPanel>
              <ContentControl x:Name='notePics' DockPanel.Dock='Bottom' Visibility='Collapsed'/>
              <Grid>
                <TextBox x:Name='note' FontSize='14' Background='Transparent' BorderThickness='0' Foreground='{DynamicResource memoInk}' CaretBrush='{DynamicResource memoInk}' Cursor='IBeam' ForceCursor='True' AcceptsReturn='True' TextWrapping='Wrap' VerticalScrollBarVisibility='Auto'/>
                <TextBlock x:Name='nh' Text='便签：随手记，Enter 存入历史' FontSize='14' Foreground='{DynamicResource dimInk}' Margin='3,0,0,0' IsHitTestVisible='False'/>
              </Grid>
            </DockPanel>
          </Border>
        </Grid>
      </Border>
    </Grid>
  </Grid>
</Window>";
    /// <summary>
    /// Fade speeds in milliseconds per unit of opacity: from .08 to 1 brightening takes 552 ms and
    /// dimming 828 ms, so the midpoint .54 is reached at 276 and 414 ms.
    /// </summary>
    const int BrightMs = 600, DimMs = 900;
    Window w;
    State s;
    TextBox input, note, inline;
    bool editingTest, editingLock, readyChoice, compact, moving, monthOpen, menuOpen, mini, large, dirty;
    Border glance;
    Action<bool> finishLine;
    DispatcherTimer savedTimer;
    object archiveSymbol;
    /// <summary>
    /// The last deleted task and its place in s.Tasks, for the menu's 撤销上次删除.
    /// </summary>
    Item removed;
    int removedIndex;
    IntPtr handle;
    double Zoom { get { return levels[s.FontStep]; } }
    double IdleAlpha { get { return s.IdleAlpha; } }
    /// <summary>
    /// The note's picture strip, shown exactly while the note holds pictures.
    /// </summary>
    ContentControl image { get { return Get<ContentControl>("notePics"); } }

    T Get<T>(string name) { return (T)w.FindName(name); }

    /// <summary>
    /// A missing file gives a new State; a file that cannot be read throws and is left as it is.
    /// </summary>
    State Read()
    {
        if (!File.Exists(path)) return new State();
        using (FileStream stream = File.OpenRead(path)) return (State)xml.Deserialize(stream);
    }

    bool Save()
    {
        try
        {
            // The folded and compact heights are passing states, so only the full height is kept.
            s.X = w.Left; s.Y = w.Top; s.Width = w.Width;
            if (!mini && !compact) s.Height = w.Height;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            using (XmlWriter writer = XmlWriter.Create(temp, State.Writing)) xml.Serialize(writer, s);
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak"); else File.Move(temp, path);
            dirty = false;
            return true;
        }
        catch (Exception) { return false; }
    }

    void Flush() { if (dirty) Save(); }

    /// <summary>
    /// Folded (mini) shows the bar and the new-task editor only; large gives the note the list's
    /// room. Otherwise the window takes the saved height, never under 316×450 times Zoom.
    /// </summary>
    void Layout()
    {
        var list = (UIElement)Get<ScrollViewer>("taskScroll").Parent;
        var paper = Get<Border>("paper");
        list.Visibility = mini || large ? Visibility.Collapsed : Visibility.Visible;
        Get<Border>("editorPanel").Visibility = large && !mini ? Visibility.Collapsed : Visibility.Visible;
        paper.Visibility = mini ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetRow(paper, large ? 2 : 3);
        paper.Height = large ? double.NaN : 180;
        Get<Button>("expand").ToolTip = large ? "恢复待办" : "放大便签";
        Get<Button>("fold").ToolTip = mini ? "展开" : "折叠";
        w.Width = Math.Max(Math.Ceiling(316 * Zoom), w.Width);
        if (mini) Fit();
        else if (!compact) w.Height = Math.Max(Math.Ceiling(450 * Zoom), s.Height);
    }

    /// <summary>
    /// A folded window follows its content's height, which a picture strip changes.
    /// </summary>
    void Fit()
    {
        if (!mini || compact) return;
        var root = (FrameworkElement)w.Content;
        root.Measure(new Size(w.Width, double.PositiveInfinity));
        w.Height = Math.Ceiling(root.DesiredSize.Height);
    }

    /// <summary>
    /// Shows the draft's day. After midnight a draft still on the old today moves to the new one,
    /// and the rows are drawn again so 今天 and 明天 stay true.
    /// </summary>
    void Date()
    {
        if (lastDate != DateTime.Today)
        {
            DateTime old = lastDate;
            lastDate = DateTime.Today;
            if (day.SelectedDate == old) day.SelectedDate = DateTime.Today;
            Render(null);
        }
        DateTime shown = day.SelectedDate ?? DateTime.Today;
        Get<TextBlock>("date").Text = shown.ToString("M月d日") + "  周" + "日一二三四五六"[(int)shown.DayOfWeek];
        Get<Button>("today").Visibility = shown == DateTime.Today ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Sets the shared ink brushes in place, so every element using them follows: white ink under
    /// tone 3 (夜幕 · 白字) or with LightInk, dark ink otherwise.
    /// </summary>
    void Theme()
    {
        bool white = s.Tone == 3 || s.LightInk;
        mainInk.Color = white ? Colors.White : Color.FromRgb(17, 17, 21);
        subInk.Color = white ? Color.FromRgb(204, 205, 210) : Color.FromRgb(84, 85, 92);
        memoInk.Color = white ? Color.FromRgb(255, 238, 196) : Color.FromRgb(52, 46, 34);
        dimInk.Color = white ? Color.FromRgb(150, 151, 158) : Color.FromRgb(146, 147, 154);
        discInk.Color = white ? Color.FromRgb(120, 121, 128) : Color.FromRgb(64, 65, 72);
        w.Resources["mainInk"] = mainInk; w.Resources["subInk"] = subInk; w.Resources["memoInk"] = memoInk; w.Resources["dimInk"] = dimInk;
    }

    void ApplyColor()
    {
        Theme();
        Choose(s.LastCategory);
        DrawLight(light);
    }

    /// <summary>
    /// Stores the step and scales the content and the window by the ratio of the new factor to the
    /// old one, keeping the 316×450 minimum at the new Zoom.
    /// </summary>
    void ApplyScale(int step)
    {
        double ratio = levels[step] / Zoom;
        s.FontStep = step;
        Get<Grid>("layers").LayoutTransform = new ScaleTransform(Zoom, Zoom);
        w.Width = s.Width = Math.Max(Math.Ceiling(316 * Zoom), Math.Round(s.Width * ratio));
        s.Height = Math.Max(Math.Ceiling(450 * Zoom), Math.Round(s.Height * ratio));
        Layout();
        Render(null);
        Save();
    }

    void StyleMenu(ContextMenu menu)
    {
        bool dark = s.Tone == 3;
        menu.Background = dark ? Ink("#26272B") : Brushes.White;
        menu.Foreground = dark ? Brushes.White : Ink("#111115");
        TextElement.SetFontFamily(menu, w.FontFamily);
    }

    /// <summary>
    /// Quiet switched off leaves the glance card at once.
    /// </summary>
    void ApplyQuiet() { if (!s.Quiet && compact) Wake(); }

    /// <summary>
    /// Quiet switched on folds an idle window into the glance card now instead of at the next
    /// idle tick; Rest itself declines while typing or folded.
    /// </summary>
    void CommitCompact() { if (s.Quiet && !w.IsMouseOver) Rest(); }
}
