/*
 * Holds the widget's saved data: Item describes one task, Entry one journal history entry, and
 * State the window geometry, transparency levels, theme flags, note text, photos, history and task
 * list.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

public class Item
{
    public string Title, Category;
    public bool Done, Bold, Italic;
    public int Priority = 2;
    /// <summary>
    /// Until set, Day keeps DateTime's default, DateTime.MinValue.
    /// </summary>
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
    /// <summary>
    /// The idle opacity the menu shows and sets: NightAlpha under tone 3, QuietAlpha otherwise.
    /// Not saved itself, since it stands for one of those two.
    /// </summary>
    [XmlIgnore] public double IdleAlpha { get { return Tone == 3 ? NightAlpha : QuietAlpha; } set { if (Tone == 3) NightAlpha = value; else QuietAlpha = value; } }
    /// <summary>
    /// The most pictures one task holds; fixed, not a setting.
    /// </summary>
    [XmlIgnore] public int PhotoMax = 9;
    /// <summary>
    /// The note's picture strip is open exactly while the note holds pictures.
    /// </summary>
    [XmlIgnore] public bool NoteImageOpen { get { return Photos.Count > 0; } }
    /// <summary>
    /// How data.xml is written: line breaks as character references, so a reader's line-end
    /// normalization cannot turn "\r\n" in a title or the note into "\n".
    /// </summary>
    public static readonly XmlWriterSettings Writing = new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize };
}
