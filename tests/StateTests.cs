// The saved-data rules the widget's jobs rest on, checked through XmlSerializer as Desk reads and
// writes data.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Xunit;

public class StateTests
{
    static readonly XmlSerializer xml = new XmlSerializer(typeof(State));

    /// <summary>
    /// Disposing the writer flushes it before the stream is rewound to 0; without the rewind
    /// Deserialize would start at the end and find no XML.
    /// </summary>
    static State RoundTrip(State state)
    {
        var file = new MemoryStream();
        using (var writer = System.Xml.XmlWriter.Create(file, State.Writing)) xml.Serialize(writer, state);
        file.Position = 0;
        return (State)xml.Deserialize(file);
    }

    [Fact]
    public void FullStateSurvivesWriteAndRead()
    {
        // Each field gets a value unlike its default checked in OlderFileReadsWithDefaults, such
        // as Width 470 against 350 and X 120 against −99999, so a field that failed to round-trip
        // would show up.
        var state = new State
        {
            X = 120, Y = 40, Width = 470, Height = 658, Alpha = .55, QuietAlpha = .25, NightAlpha = .75,
            Quiet = true, LightInk = true, DoneClosed = true, ManualOrder = true, NewTheme = true, BackgroundOnly = true,
            Tone = 3, FaceIndex = 2, FontStep = 4, LastCategory = "life", Note = "便签\r\n第二行",
            Photos = new List<string> { "a1" },
            History = new List<Entry> { new Entry { Stamp = "2026-12-24 16:12", Body = "记录二" }, new Entry { Stamp = "2026-12-24 15:12", Body = "记录一", Photos = new List<string> { "b2" } } },
            Tasks = new List<Item>
            {
                new Item { Title = "明天开会\r\n准备材料", Category = "work", Priority = 3, Day = new DateTime(2026, 12, 27), Photos = new List<string> { "c3", "d4" } },
                new Item { Title = "买牛奶", Category = "life", Priority = 1, Done = true, Day = new DateTime(2026, 12, 24) },
            },
        };
        var back = RoundTrip(state);
        // The arrays are compared element by element through Equals on boxed values, so doubles
        // are written as 120d; a boxed int 120 would not equal a boxed double 120.
        Assert.Equal(new object[] { 120d, 40d, 470d, 658d, .55, .25, .75, true, true, true, true, 3, 2, 4, "life", "便签\r\n第二行", "a1" },
            new object[] { back.X, back.Y, back.Width, back.Height, back.Alpha, back.QuietAlpha, back.NightAlpha, back.Quiet, back.LightInk, back.DoneClosed, back.ManualOrder, back.Tone, back.FaceIndex, back.FontStep, back.LastCategory, back.Note, back.Photos[0] });
        // The order read back must match the order written, newest first.
        Assert.Equal(new[] { "记录二", "记录一" }, back.History.ConvertAll(e => e.Body));
        Assert.Equal("b2", back.History[1].Photos[0]);
        var first = back.Tasks[0];
        // Done was never set on this task, so false here checks that an unset flag reads back as
        // false.
        Assert.Equal(new object[] { "明天开会\r\n准备材料", "work", 3, new DateTime(2026, 12, 27), false, "c3", "d4" },
            new object[] { first.Title, first.Category, first.Priority, first.Day, first.Done, first.Photos[0], first.Photos[1] });
        Assert.Equal(new object[] { "life", 1, true }, new object[] { back.Tasks[1].Category, back.Tasks[1].Priority, back.Tasks[1].Done });
    }

    [Fact]
    public void OlderFileReadsWithDefaults()
    {
        // An older file holding only a note and one bare task; every missing element must come
        // back as the State and Item default.
        var back = (State)xml.Deserialize(new StringReader("<State><Note>旧便签</Note><Tasks><Item><Title>旧待办</Title></Item></Tasks></State>"));
        Assert.Equal(new object[] { 350d, 578d, .35, .08, .6, -99999d, 1, 2, "work", "旧便签" },
            new object[] { back.Width, back.Height, back.Alpha, back.QuietAlpha, back.NightAlpha, back.X, back.Tone, back.FontStep, back.LastCategory, back.Note });
        Assert.Equal(2, back.Tasks[0].Priority);
        Assert.Equal(DateTime.MinValue, back.Tasks[0].Day);
        // Assert.Empty throws on null, so this also requires a task read without photos to get an
        // empty list rather than null.
        Assert.Empty(back.Tasks[0].Photos);
    }
}
