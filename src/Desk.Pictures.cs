/*
 * The picture strip of a task being edited and the file dialog that adds pictures to it. The
 * thumbnails are drawn by Strip as everywhere else; chosen files are stored through StorePicture
 * as a paste is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

partial class Desk
{
    /// <summary>
    /// The thumbnails of photos, each × handing its id to remove, and an add cell when add is set.
    /// </summary>
    object PhotoStrip(List<string> photos, Action add, Action<string> remove)
    {
        var row = new DockPanel();
        if (add != null)
        {
            // Not focusable, so the edit box keeps focus and its edit stays open.
            var plus = new Button { Content = "＋", Width = 49, Height = 45, FontSize = 18, Focusable = false, ToolTip = "添加图片", Background = Ink("#12888888") };
            plus.Click += delegate { add(); };
            DockPanel.SetDock(plus, Dock.Right);
            row.Children.Add(plus);
        }
        var rack = new ContentControl();
        // Strip removes from its own copy; the id that left the copy goes to remove.
        var shown = photos.ToList();
        Strip(rack, shown, delegate { remove(photos.Except(shown).First()); });
        row.Children.Add(rack);
        return row;
    }

    /// <summary>
    /// Lets the user pick picture files and hands the id of each stored one to take, at most limit.
    /// </summary>
    void DraftDialog(Action<string> take, bool canTake, int limit)
    {
        if (!canTake) return;
        var dialog = new OpenFileDialog { Title = "添加图片", Multiselect = true, Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp" };
        if (dialog.ShowDialog(w) != true) return;
        foreach (string file in dialog.FileNames.Take(limit))
        {
            try { using (FileStream stream = File.OpenRead(file)) take(StorePicture(LoadPicture(stream, 0))); }
            catch (Exception e) { MessageBox.Show("无法打开图片。\n" + e.Message, "轻笺"); }
        }
    }
}
