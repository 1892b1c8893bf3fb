/*
 * Run loads the saved state, upgrades a few old settings once, and builds the note window from the
 * XAML string in ui. It then hooks every control to handlers that edit the shared state s, and
 * those handlers save through Save or Flush. The window must be parsed into w before any Get
 * lookup, and the state must be read before the controls are filled from it. Run then takes one of
 * two paths. In normal mode it starts the timers and display hooks and runs the WPF Application
 * until the window closes. In test mode it runs a script that drives the real handlers, checks the
 * results (many through Save and Read round trips), throws on the first failure and writes
 * screenshots.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using System.Xml.Serialization;

internal partial class Desk
{
    private void Run(bool test)
    {
        editingTest = test;
        if (test)
            path = Path.GetFullPath("work/test-" + Guid.NewGuid() + ".xml");
        s = Read();
        // Records the picture ids referenced by the loaded state.
        touchedImages.UnionWith(PhotoIds(s));
        // One-time upgrade: NewTheme starts false on older state, so Tone is forced to 3 once.
        // After that the flag stays true and later changes to Tone are kept.
        if (!s.NewTheme)
        {
            s.NewTheme = true;
            s.Tone = 3;
        }
        // Any priority outside 1..3 becomes 2. For example, both 0 and 4 become 2.
        foreach (Item i in s.Tasks)
            if (i.Priority < 1 || i.Priority > 3)
                i.Priority = 2;
        // Another one-time upgrade, guarded by BackgroundOnly: Quiet is switched off once, and the
        // flag keeps this from happening again.
        if (!s.BackgroundOnly)
        {
            s.Quiet = false;
            s.BackgroundOnly = true;
        }
        w = (Window)System.Windows.Markup.XamlReader.Parse(ui);
        Theme();
        SetFace(s.FaceIndex);
        // Escape while a TextBlock other than the date label holds mouse capture only releases
        // that capture. Marking the key handled stops it from also reaching the focused box, where
        // Escape in input would call Reset.
        w.PreviewKeyDown += delegate(object o, KeyEventArgs e)
        {
            if (e.Key == Key.Escape
                && Mouse.Captured is TextBlock
                && Mouse.Captured != Get<TextBlock>("date"))
            {
                Mouse.Capture(null);
                e.Handled = true;
            }
        };
        input = Get<TextBox>("input");
        note = Get<TextBox>("note");
        note.Text = s.Note;
        // Each box is paired with its own picture list and refresh callback. PasteImages below
        // takes the same pairs.
        WatchImages(input, draftPics, DraftStrip);
        WatchImages(note, s.Photos, UpdateNoteStrip);
        NoteStrip();
        // Only a stored Alpha of exactly 0.78 is replaced with 0.35. Every other value is kept.
        if (s.Alpha == 0.78)
            s.Alpha = 0.35;
        // The handler is attached before the date is set, so assigning Today can run Date().
        day.SelectedDateChanged += delegate { Date(); };
        day.SelectedDate = DateTime.Today;
        // A task whose Day is still DateTime.MinValue gets today's date.
        foreach (Item i in s.Tasks)
            if (i.Day == DateTime.MinValue)
                i.Day = DateTime.Today;
        Choose(s.LastCategory);
        HistoryCount();
        Get<Button>("archive").Click+=delegate{Archive();};
        Get<Button>("history").Click+=delegate{ShowHistory();};
        Get<Button>("today").Click+=delegate{day.SelectedDate=DateTime.Today;};
        // New tasks start at level 2.
        SelectLevel(2);
        DrawLight(1);
        ConfigureIdle();
        // An X of -99999 means no saved position, so the first area from Areas() is used.
        // Otherwise the saved rectangle is passed through Target.
        Rect area=s.X==-99999?Areas()[0]:Target(new Rect(s.X,s.Y,s.Width,s.Height));
        Get<Grid>("layers").LayoutTransform=new ScaleTransform(Zoom,Zoom);
        // Width is capped by the area but never drops below ceil(316*Zoom), because Max is applied
        // last. With Zoom 1.25 the floor is 395, so a saved 500 in a 1920-wide area stays 500.
        // Height works the same way with a floor of ceil(450*Zoom).
        w.Width=s.Width=Math.Max(Math.Ceiling(316*Zoom),Math.Min(s.Width,area.Width));
        s.Height=Math.Max(Math.Ceiling(450*Zoom),Math.Min(s.Height,area.Height));
        Handles();
        // Without a saved position, the window goes 20 px in from the area's right edge and 28 px
        // below its top.
        w.Left=s.X==-99999?area.Right-w.Width-20:s.X;
        w.Top=s.X==-99999?area.Top+28:s.Y;
        var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(400)};
        timer.Tick+=delegate{Flush();};
        // Each placeholder shows only while its box is empty. Hidden, unlike Collapsed, keeps its
        // layout space.
        Action hints=delegate
        {
            Get<TextBlock>("hint").Visibility=input.Text.Length>0?Visibility.Hidden:Visibility.Visible;
            Get<TextBlock>("nh").Visibility=note.Text.Length>0?Visibility.Hidden:Visibility.Visible;
        };
        // In the note, Enter without Shift archives the note instead of adding a newline, and
        // Shift+Enter still breaks the line. Input uses the same test to commit a task.
        note.PreviewKeyDown+=delegate(object o,KeyEventArgs e)
        {
            if(e.Key==Key.Return&&(Keyboard.Modifiers&ModifierKeys.Shift)==0)
            {
                e.Handled=true;
                Archive();
            }
        };
        // Note edits go into s.Note and restart the 400 ms timer, whose Flush saves once typing
        // pauses. Input edits only update the placeholders, because a task is stored only on
        // Commit. The same scope drags the window or opens the month picker from the date label,
        // and opens the urgency popup from the priority button.
        var dateLabel=Get<TextBlock>("date");
        var scope=new NoteScope{dateLabel=dateLabel,priorityBtn=Get<Button>("priority"),timer=timer,hints=hints,desk=this};
        note.TextChanged+=scope.NoteChanged;
        input.TextChanged+=scope.InputChanged;
        dateLabel.MouseLeftButtonDown+=scope.DateMouseDown;
        dateLabel.MouseMove+=scope.DateMouseMove;
        dateLabel.MouseLeftButtonUp+=scope.DateMouseUp;
        scope.priorityBtn.Click+=scope.PriorityClicked;
        foreach (string pick in new[]{"work","life"})
        {
            // Each button gets its own CategoryPick, which chooses that category and saves.
            Get<Button>(pick).Click+=new CategoryPick{owner=scope,pick=pick}.CategoryClicked;
        }
        input.PreviewKeyDown+=delegate(object o,KeyEventArgs e)
        {
            if(e.Key==Key.Return&&(Keyboard.Modifiers&ModifierKeys.Shift)==0)
            {
                Commit();
                e.Handled=true;
            }
            if(e.Key==Key.Escape)Reset();
        };
        Get<Button>("add").Click += delegate{Commit();};
        // Folding and expanding relayout and save at once. Opening the large view also moves focus
        // to the note.
        Get<Button>("fold").Click += delegate{mini=!mini;Layout();Save();};
        Get<Button>("expand").Click+=delegate{large=!large;Layout();Save();if(large)note.Focus();};
        // DragMove returns when the button is released, so Drop runs after the move ends. The
        // finally clears moving even if DragMove throws.
        Get<DockPanel>("bar").MouseLeftButtonDown+=delegate{moving=true;try{w.DragMove();Drop();}finally{moving=false;}};
        Get<Button>("more").Click+=delegate
        {
            // The menu is rebuilt on every click, so its check marks always reflect the current
            // state. menuOpen stays true until Closed, which then calls IdleLater.
            menuOpen=true;
            var menu=new ContextMenu();
            StyleMenu(menu);
            menu.Closed+=delegate{menuOpen=false;IdleLater();};
            Rect[] screens=Areas();
            // The display submenu appears only with more than one area. The first area is labelled
            // as the main screen, and the rest are numbered from 1. An entry is checked when
            // Target of the window's current rectangle equals that area.
            if(screens.Length>1)
            {
                var move=new MenuItem{Header="移动到显示器"};
                int n=0;
                Rect now=Target(Current());
                foreach(Rect dest in screens)
                {
                    n++;
                    string text=n==1?"主屏幕":"副屏 "+(n-1);
                    var item=new MenuItem{Header=text,IsChecked=now==dest};
                    item.Click+=delegate{MoveTo(dest);};
                    move.Items.Add(item);
                }
                menu.Items.Add(move);
            }
            var undo=new MenuItem{Header="撤销上次删除",IsEnabled=removed!=null};
            // The task is reinserted at removedIndex, capped to the list length: index 5 with 3
            // tasks appends at position 3. Clearing removed disables undo until another delete.
            undo.Click+=delegate{s.Tasks.Insert(Math.Min(removedIndex,s.Tasks.Count),removed);removed=null;Render(null);Save();};
            menu.FontSize=13.0*Zoom;
            var f=new MenuItem{Header="字体样式"};
            for(int i=0;i<fonts.Length;i++)
            {
                int chosen=i;
                // One entry per fonts element, each shown in its own face. fontLabels must have
                // at least fonts.Length labels.
                var item=new MenuItem{Header=fontLabels[i],FontFamily=Face(i),IsChecked=i==s.FaceIndex};
                item.Click+=delegate{SetFace(chosen);Save();};
                f.Items.Add(item);
            }
            menu.Items.Add(f);
            if(s.ManualOrder)
            {
                var date=new MenuItem{Header="恢复按日期排序"};
                date.Click+=delegate{s.ManualOrder=false;Render(null);Save();};
                menu.Items.Add(date);
            }
            var sizes=new MenuItem{Header="字体大小"};
            string[] labels={"小","较小","标准","较大","大"};
            for(int i=0;i<5;i++)
            {
                int step=i;
                // Five size steps, each previewed at 13 times levels[step]. The step number is
                // what s.FontStep stores.
                var item=new MenuItem{Header=labels[i],IsChecked=s.FontStep==step,FontSize=13.0*levels[step]};
                item.Click+=delegate{ApplyScale(step);Save();};
                sizes.Items.Add(item);
            }
            menu.Items.Add(sizes);
            var mode=new MenuItem{Header="空闲时收起为轻览",IsCheckable=true,IsChecked=s.Quiet};
            // Toggling Quiet also forces BackgroundOnly on before the mode is applied and the
            // compact state recomputed.
            mode.Click+=delegate{s.BackgroundOnly=true;s.Quiet=!s.Quiet;ApplyQuiet();CommitCompact();Save();};
            menu.Items.Add(mode);
            var ink=new MenuItem{Header="轻览使用白字（深色壁纸）",IsCheckable=true,IsChecked=s.LightInk};
            ink.Click+=delegate{s.LightInk=!s.LightInk;ApplyColor();Save();};
            menu.Items.Add(ink);
            var toneMenu=new MenuItem{Header="背景明暗"};
            string[] tones={"轻透","雾灰","纯白","夜幕 · 白字"};
            for(int i=0;i<tones.Length;i++)
            {
                int k=i;
                var item=new MenuItem{Header=tones[k],IsChecked=s.Tone==k};
                // After the colours change, the image's visibility is set again from
                // NoteImageOpen.
                item.Click+=delegate{s.Tone=k;ApplyColor();Save();image.Visibility=s.NoteImageOpen?Visibility.Visible:Visibility.Collapsed;};
                toneMenu.Items.Add(item);
            }
            menu.Items.Add(toneMenu);
            var idleAlpha=new MenuItem{Header="空闲背景不透明度"};
            foreach(int percent in new[]{2,5,8,15,25,35,55,60,75,100})
            {
                // percent/100.0 is a double, so the check mark uses a 0.001 tolerance: 35 maps to
                // 0.35.
                var item=new MenuItem{Header=percent+"%",IsChecked=Math.Abs(IdleAlpha-percent/100.0)<0.001};
                item.Click+=delegate{s.IdleAlpha=percent/100.0;DrawLight(1);Save();};
                idleAlpha.Items.Add(item);
            }
            menu.Items.Add(idleAlpha);
            menu.Items.Add(undo);
            var quit=new MenuItem{Header="退出轻笺"};
            quit.Click+=delegate{w.Close();};
            menu.Items.Add(quit);
            menu.IsOpen=true;
        };
        w.Closing+=delegate(object o,CancelEventArgs e)
        {
            // An open inline edit is confirmed first so it is included in the save. If Save
            // reports failure, any answer but Yes cancels the close.
            if(finishLine!=null)finishLine(true);
            if(!Save()&&MessageBox.Show("未能保存最新内容，仍要退出吗？","轻笺",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)e.Cancel=true;
        };
        // SourceInitialized is the earliest point at which the native window handle exists.
        w.SourceInitialized+=delegate{handle=new System.Windows.Interop.WindowInteropHelper(w).Handle;};
        var cadence=new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};
        // Every 2 seconds Date() runs, and a minimized window is set back to Normal and then
        // Lower() is called. This timer starts only in normal mode.
        cadence.Tick += delegate{Date();if(w.WindowState==WindowState.Minimized){w.WindowState=WindowState.Normal;Lower();}};
        Layout();
        Date();
        hints();
        Render(null);
        // Test script: each check throws an Exception tagged with the step that failed, ending the
        // run. Only a full pass reaches the OK log at the end.
        if(test)
        {
            s.Tasks.Add(new Item{Title="确认会议时间",Priority=3,Category="work",Day=DateTime.Today});
            s.Tasks.Add(new Item{Title="下班取快递",Priority=1,Category="life",Day=DateTime.Today.AddDays(1)});
            s.Tasks.Add(new Item{Title="提交下周工作计划",Day=DateTime.Today.AddDays(4)});
            Render(null);
            var root=(FrameworkElement)w.Content;
            // Measure and Arrange at 350×578 lay the root out so it can be checked and captured
            // without showing the window.
            root.Measure(new Size(350,578));
            root.Arrange(new Rect(0,0,350,578));
            root.UpdateLayout();
            if(s.Quiet||Get<Grid>("frame").Opacity!=1)throw new Exception("default mode");
            // A legacy item with no Priority element must deserialize with priority 2.
            using(var r=new StringReader("<State><Tasks><Item><Title>旧待办</Title></Item></Tasks></State>"))if(((State)xml.Deserialize(r)).Tasks[0].Priority!=2)throw new Exception("legacy priority");
            // The native popup renders lazily; force a first template pass so this test
            // exercises the actual visual tree instead of only its item list.
            var probe=new ContextMenu();
            StyleMenu(probe);
            probe.Items.Add(new MenuItem{Header="字体大小"});
            probe.ApplyTemplate();
            // The picker starts at level 2. Clicking its children 1, 2 and 3 must set priority 3,
            // 2 and 1 (4-i), so the buttons run from high to low.
            Border picker=MakePicker(2,SelectLevel);
            Shot(picker,150,136,"Picker14");
            for(int i=1;i<=3;i++)
            {
                ((Button)((StackPanel)picker.Child).Children[i]).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                if(priority!=4-i)throw new Exception("picker");
            }
            SelectLevel(2);
            // .54 is the midpoint of .08 and 1. Blend must reach it at 276 going up and at 414
            // going down, and at 0 it must return its start value.
            if(Math.Abs(Blend(.08,1,276)-.54)>.001||Math.Abs(Blend(1,.08,414)-.54)>.001||Math.Abs(Blend(.54,1,0)-.54)>.001)throw new Exception("fade curve");
            if(input.Cursor!=Cursors.IBeam||note.Cursor!=Cursors.IBeam||!input.ForceCursor||!note.ForceCursor)throw new Exception("cursor");
            // While input is pinned, Fade(false) must keep light at 1 with checkBlur on. After
            // EndInput, the same call must drop light to IdleAlpha and turn checkBlur off.
            PinInput();
            Fade(false);
            if(light!=1||!checkBlur.IsEnabled)throw new Exception("editing");
            EndInput();
            Fade(false);
            if(Writing()||light!=IdleAlpha||checkBlur.IsEnabled)throw new Exception("idle after typing");
            // With Quiet off, Rest must not go compact. Content stays fully opaque with white ink,
            // and only the shell background takes IdleAlpha.
            Wake();
            s.Quiet=false;
            Rest();
            if(Get<TextBox>("note").Opacity!=1||Get<Grid>("frame").Opacity!=1||Get<Border>("shell").Opacity!=1||mainInk.Color!=Colors.White||Get<TextBox>("input").Foreground!=mainInk)throw new Exception("ink");
            if(compact||Math.Abs(Get<Border>("shell").Background.Opacity-IdleAlpha)>.001)throw new Exception("quiet off");
            note.Text="周五前确认交付时间";
            Shot(root,350,578,"Idle12");
            note.Clear();
            s.Quiet=true;
            Wake();
            DateTime picked=DateTime.MinValue;
            // Clicking the header's › (its second button) and then the 22nd cell must pick a date
            // in the following month; its ‹ (first button) then goes back for the capture.
            var pop=Month(DateTime.Today,d=>picked=d);
            var page=(StackPanel)pop.Child;
            var chrome=(DockPanel)page.Children[0];
            ((Button)chrome.Children[1]).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            var grid=(UniformGrid)page.Children[1];
            ((Button)grid.Children[21]).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if(picked.Month!=DateTime.Today.AddMonths(1).Month)throw new Exception("next month");
            ((Button)chrome.Children[0]).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // The popup is not inside the window, so it gets the window's resources and font
            // before it is captured.
            pop.Resources=w.Resources;
            TextElement.SetFontFamily(pop,w.FontFamily);
            Shot(pop,300,344,"Month10");
            // With Quiet on, Rest must shrink to the 141 px compact height, and Wake must restore
            // 578.
            Rest();
            if(!compact||w.Height!=141)throw new Exception("compact");
            Shot(root,350,141,"Quiet10");
            Wake();
            if(compact||w.Height!=578)throw new Exception("wake");
            Shot(root,350,578,"Full10");
            s.Tasks.Last().Done=true;
            Render(null);
            Demo(root);
            s.Tasks.Last().Done=false;
            Render(null);
            // Each face index must survive a Save and Read.
            for(int i=0;i<3;i++)
            {
                SetFace(i);
                Shot(root,350,578,"TestFont"+i);
                Save();
                if(Read().FaceIndex!=i)throw new Exception("font save");
            }
            SetFace(0);
            // Moving the third task to position 0 must put it first, keep the done task last and
            // turn on ManualOrder. The order must survive a reload. Moving it to 3 then places it
            // right after the first task.
            var original=s.Tasks.ToList();
            var first=s.Tasks[0];
            var moved=s.Tasks[2];
            var shut=s.Tasks[1];
            // A manual move must survive a save-and-reload round trip too.
            shut.Done=true;
            if(!Reorder(moved,0)||Ordered()[0]!=moved||Ordered()[2]!=shut||!s.ManualOrder)throw new Exception("up");
            Save();
            var manual=Read();
            if(!manual.ManualOrder||manual.Tasks[0].Title!=moved.Title)throw new Exception("restore manual");
            if(!Reorder(moved,3)||Ordered()[0]!=first||Ordered()[1]!=moved||Ordered()[2]!=shut)throw new Exception("down");
            s.Tasks=original;
            s.ManualOrder=false;
            shut.Done=false;
            Render(null);
            root.UpdateLayout();
            var list=Get<StackPanel>("rows");
            var editable=(DockPanel)list.Children[0];
            var editText=(TextBlock)editable.Children[editable.Children.Count-1];
            // The inline edit must leave the draft in input alone. finishLine(false) discards the
            // new title, and finishLine(true) applies it.
            input.Text="draft";
            EditLine(editable,editText,s.Tasks[0]);
            inline.Text="修改内容";
            finishLine(false);
            if(s.Tasks[0].Title=="修改内容")throw new Exception("cancel");
            EditLine(editable,editText,s.Tasks[0]);
            inline.Text="修改内容";
            finishLine(true);
            if(input.Text!="draft"||s.Tasks[0].Title!="修改内容")throw new Exception("inline");
            input.Clear();
            root.UpdateLayout();
            // Clicking the first row's leading button must mark that task, the first by date, done
            // and add exactly one Sparks to the frame.
            var celebrate=new Action(delegate{var box=(DockPanel)list.Children[0];((Button)box.Children[0]).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));});
            celebrate();
            if(!s.Tasks[0].Done||Get<Grid>("frame").Children.OfType<Sparks>().Count()!=1)throw new Exception("celebrate");
            // Collapse the 已完成 group through its real header click.
            var collapse=new Action(delegate
            {
                // The group header is the only row whose Tag is not an Item, and its first button
                // collapses or expands the done group.
                var head=list.Children.OfType<DockPanel>().Single(x=>!(x.Tag is Item));
                ((Button)head.Children[0]).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            });
            // Before collapsing there are 4 rows, and the fourth has 4 children. Collapsing must
            // persist DoneClosed and leave 3 rows.
            if(list.Children.Count!=4||((DockPanel)list.Children[3]).Children.Count!=4)throw new Exception("group layout");
            collapse();
            if(!Read().DoneClosed||list.Children.Count!=3) throw new Exception("collapse");
            var keepRow=(DockPanel)list.Children[0];
            var keep=(Item)keepRow.Tag;
            string keptCategory=keep.Category;
            int keptPriority=keep.Priority;
            // Completing a task while the done group is collapsed hides its row. Reopening and
            // un-completing it must keep its priority and category and clear DoneClosed.
            var doneFrom=new Action<DockPanel>(row=>((Button)row.Children[0]).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)));
            doneFrom(keepRow);
            root.UpdateLayout();
            if(list.Children.Count!=2||!keep.Done) throw new Exception("hidden completion");
            collapse();
            doneFrom(list.Children.OfType<DockPanel>().Single(row=>row.Tag==keep));
            root.UpdateLayout();
            if(keep.Done||keep.Priority!=keptPriority||keep.Category!=keptCategory||Read().DoneClosed) throw new Exception("restore");
            // This capture is also reused below as the pasted bitmap.
            var shot = new RenderTargetBitmap(350,578, 96, 96, PixelFormats.Pbgra32);
            shot.Render(root);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(shot));
            using(var outs = File.Create("work/v24.png")) enc.Save(outs);
            celebrate();
            // The first row is now the task that restore reopened, so the click completes it again
            // and adds a third Sparks.
            if(!keep.Done||Get<Grid>("frame").Children.OfType<Sparks>().Count()!=3)throw new Exception("undo spark");
            // From 350×578, each edge is dragged 20 px outward. West and east edges must give
            // width 370, and north and south edges height 598. Shrinking by 300 must stop at the
            // 316×450 minimum, and growing by 120,80 must save 470×658.
            var bounds=new Rect(40,40,350,578);
            foreach(string edge in new[]{"n","s","e","w","nw","se","ne","sw"})
            {
                Resize(edge,bounds,edge.Contains("w")?-20:20,edge.Contains("n")?-20:20);
                if(s.Width!=(edge.Contains("w")||edge.Contains("e")?370:350)||s.Height!=(edge.Contains("s")||edge.Contains("n")?598:578))throw new Exception("resize "+edge);
            }
            Resize("se",bounds,-300,-300);
            if(w.Width!=316||w.Height!=450)throw new Exception("min");
            root.Measure(new Size(316,450));
            root.Arrange(new Rect(0,0,316,450));
            root.UpdateLayout();
            Resize("se",bounds,120,80);Save();var big=Read();
            if(big.Width!=470||big.Height!=658)throw new Exception("save size");
            mini=true;Layout();mini=false;
            // Folding and unfolding must bring the height back to 658.
            Layout();if(w.Height!=658)throw new Exception("fold");
            TestDisplays();
            s.Tasks.Clear();
            foreach(Sparks spark in Get<Grid>("frame").Children.OfType<Sparks>().ToList())Get<Grid>("frame").Children.Remove(spark);
            var pasted=new DataObject();pasted.SetData(DataFormats.Bitmap,shot);
            // Text-only data and a picture file that is missing must not count as a paste. A
            // Bitmap entry and a PNG stream must both be accepted.
            if(PasteImages(new DataObject(DataFormats.UnicodeText,"纯文本"),draftPics,DraftStrip))throw new Exception("paste text");
            if(PasteImages(new DataObject(DataFormats.FileDrop,new[]{Path.ChangeExtension(path,".png")}),draftPics,DraftStrip))throw new Exception("paste missing file");
            if(!PasteImages(pasted,draftPics,DraftStrip))throw new Exception("bitmap");
            var second=new DataObject();var memory=new MemoryStream();
            var portable=new PngBitmapEncoder();
            var rendered=new RenderTargetBitmap(300,344,96,96,PixelFormats.Pbgra32);
            rendered.Render(pop);portable.Frames.Add(BitmapFrame.Create(rendered));portable.Save(memory);
            memory.Position=0;second.SetData("PNG",memory);
            PasteImages(second,draftPics,DraftStrip);
            // Committing with empty text must still create a task holding both pictures, the first
            // 350 px wide, and must empty draftPics.
            input.Clear();Commit();var withPictures=Read();
            if(withPictures.Tasks.Single().Photos.Count!=2||Picture(withPictures.Tasks[0].Photos[0],0).PixelWidth!=350||draftPics.Count>0)throw new Exception("pictures task");
            var pictured=(DockPanel)list.Children[0];
            var pictureText=(TextBlock)pictured.Children[pictured.Children.Count-1];
            EditLine(pictured,pictureText,s.Tasks[0]);
            inline.Text="放弃";finishLine(false);
            // Cancelling an inline edit on that task must keep its empty title and both pictures.
            if(s.Tasks[0].Title!=""||s.Tasks[0].Photos.Count!=2)throw new Exception("photo cancel");
            // A picture pasted into the note must be saved at once. Archive must move it into
            // History[0] and empty Photos.
            note.Clear();PasteImages(second,s.Photos,UpdateNoteStrip);
            if(Read().Photos.Count!=1)throw new Exception("draft note");
            Archive();if(Read().History[0].Photos.Count!=1||Read().Photos.Count!=0)throw new Exception("photo archive");
            note.Text="保留会议截图";PasteImages(pasted,s.Photos,UpdateNoteStrip);
            input.Text="整理界面反馈";PasteImages(second,draftPics,DraftStrip);
            Shot(root,470,658,"Photos23");
            // Shrinking by 154,208 from 470×658 lands exactly on the 316×450 minimum, and the next
            // call grows it back.
            Resize("se",new Rect(0,0,470,658),-154,-208);
            Shot(root,316,450,"Small23");
            Resize("se",new Rect(0,0,316,450),154,208);
            s.History.AddRange(new[]{new Entry{Stamp="测试",Body="第二条"},new Entry{Stamp="测试",Body="第三条"}});
            ShowHistory();
            Reset();
            s.Photos.Clear();
            NoteStrip();
            note.Clear();
            s.History.Clear();
            s.Tasks.Clear();
            // A task committed with category life and level 1 must save both values, and
            // LastCategory must become life.
            Choose("life");
            SelectLevel(1);
            input.Text="买牛奶";
            Commit();
            var chosenCategory=Read();
            if(chosenCategory.Tasks[0].Priority!=1||chosenCategory.LastCategory!="life"||chosenCategory.Tasks[0].Category!="life")throw new Exception("category");
            Choose("work");
            s.Tasks.Clear();
            // A selected date other than today must show the today button.
            day.SelectedDate=DateTime.Today.AddDays(7);
            if(Get<Button>("today").Visibility!=Visibility.Visible)throw new Exception("selected day");
            // A two-line title, a day three days ahead and level 3 must all round-trip. The level
            // control must be back at 2 after Commit. History[1] holding the first archived note
            // means each Archive puts the newer entry first.
            day.SelectedDate=DateTime.Today.AddDays(3);
            SelectLevel(3);
            input.Text="明天开会\r\n准备材料";
            Commit();
            note.Text="记录一";
            Archive();
            note.Text="记录二";
            Archive();
            s.Alpha=0.55;
            note.Text="便签\r\n第二行";
            s.Tasks[0].Done=true;
            Save();
            var back=Read();
            if(back.Tasks[0].Category!="work"||back.Note!=note.Text||!back.Tasks[0].Done||back.Tasks[0].Title!="明天开会\r\n准备材料"||back.Tasks[0].Day!=DateTime.Today.AddDays(3)||back.Tasks[0].Priority!=3||priority!=2||back.Alpha!=0.55||back.History.Count!=2||back.History[1].Body!="记录一")throw new Exception("roundtrip");
            mini=true;Layout();mini=false;
            large=true;Layout();
            s.History.Clear();
            int hour=0;
            foreach(string body in new[]{"让","下午开会前，把新版原型发给同事。\r\n重点看一下日期选择和便签存档。",string.Join("\r\n",Enumerable.Repeat("下周会议材料整理",18)),"下周的选题，周一再一起过一遍","整理会议记录","买咖啡豆"})
                s.History.Add(new Entry{Stamp=DateTime.Today.AddHours(16-hour++).AddMinutes(12).ToString("yyyy-MM-dd HH:mm"),Body=body});
            mini=false;
            large=false;
            foreach(Sparks spark in Get<Grid>("frame").Children.OfType<Sparks>().ToList())Get<Grid>("frame").Children.Remove(spark);
            s.Tasks.Clear();
            s.Tasks.Add(new Item{Title="确认会议时间",Priority=3,Category="work",Day=DateTime.Today});
            s.Tasks.Add(new Item{Title="下班取快递",Priority=1,Category="life",Day=DateTime.Today.AddDays(1)});
            s.Tasks.Add(new Item{Title="提交下周工作计划",Day=DateTime.Today.AddDays(4)});
            note.Clear();
            Render(null);
            // For each font step the size is reset to 350×578 times Zoom before scaling, and the
            // saved FontStep must match. Step 2 also captures the minimum size and a scrolling
            // list of 12 extra tasks. RemoveRange(3,12) relies on the three sample tasks staying
            // at the front.
            for(int step=0;step<5;step++)
            {
                s.Width=350*Zoom;
                s.Height=578*Zoom;
                ApplyScale(step);
                if(Read().FontStep!=step)throw new Exception("font");
                Shot(root,(int)w.Width,(int)w.Height,"MainStep"+step);
                if(step==2)
                {
                    day.SelectedDate=DateTime.Today.AddDays(4);
                    Resize("se",new Rect(0,0,350,578),-34,-128);
                    Shot(root,316,450,"Min15");
                    for(int j=0;j<12;j++)
                        s.Tasks.Add(new Item{Title="整理本周客户反馈，确认下一版的修改范围",Day=DateTime.Today.AddDays(8+j)});
                    Render(null);
                    Shot(root,316,450,"Scroll15");
                    s.Tasks.RemoveRange(3,12);
                    Render(null);
                    day.SelectedDate=DateTime.Today;
                    Resize("se",new Rect(0,0,316,450),34,128);
                }
                ShowHistory();
            }
            File.WriteAllText("work/v24.log","OK");
        }
        else
        {
            timer.Start();
            cadence.Start();
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged+=DisplayChanged;
            // SystemEvents is static and keeps its subscribers, so the handler is removed when the
            // window closes.
            w.Closed+=delegate{Microsoft.Win32.SystemEvents.DisplaySettingsChanged-=DisplayChanged;};
            w.Loaded+=delegate{Clamp();Lower();IdleLater();};
            // Application.Run blocks until the window closes, so ReleaseUnused runs only after
            // exit.
            new Application().Run(w);
            ReleaseUnused();
        }
    }
}
