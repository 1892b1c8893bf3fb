/*
 * Holds the widget's saved data: Item describes one task, Entry one journal history entry, and
 * State the window geometry, transparency levels, theme flags, note text, photos, history and task
 * list.
 */
using System;
using System.Collections.Generic;

public class Item
{
    public string Title, Category;
    public bool Done, Bold, Italic;
    /// <summary>
    /// Until set, Day keeps DateTime's default, DateTime.MinValue.
    /// </summary>
    public int Priority = 2;
    public DateTime Day;
    public List<string> Photos = new List<string>();
}

public class Entry { public string Stamp, Body; public List<string> Photos = new List<string>(); }

public class State
{
    /// <summary>
    /// Width, Height and the three alpha levels start at these values whenever a field is not
    /// otherwise set.
    /// </summary>
    public double X = -99999, Y, Width = 350, Height = 578, Alpha = .35, QuietAlpha = .08, NightAlpha = .6;
    public bool Quiet, BackgroundOnly, LightInk, NewTheme, DoneClosed, ManualOrder;
    public string Note = "";
    public string LastCategory = "work";
    public int Tone = 1, FontStep = 2, FaceIndex;
    public List<string> Photos = new List<string>();
    public List<Entry> History = new List<Entry>();
    public List<Item> Tasks = new List<Item>();
}
