/*
 * Holds the entry point and shared fields of the panel class. Main takes a named mutex so only one
 * copy runs, then starts the panel and sends any startup exception to a log file in test mode or
 * to a message box otherwise.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Windows.Documents;
using System.Collections.Generic;

internal partial class Desk {
    [STAThread] static void Main(string[] args) {
        // The test suffix gives test runs their own mutex name, so a test copy can run beside a
        // normal one; the using block keeps the mutex held until Run returns.
        bool test = args.Contains("--test"); bool created; using (new System.Threading.Mutex(true, "QingJianDesk_v1" + (test ? "test" : ""), out created)) {
            if (!created) {MessageBox.Show("轻笺已运行，请返回桌面查看。"); return;}
            try { new Desk().Run(test); }
            catch(Exception ex) { if(test) File.WriteAllText("work/v24.log", ex.ToString()); else MessageBox.Show("启动失败，原有文件已保留。\n"+ex.Message, "轻笺"); }
        }
    }
    readonly SolidColorBrush mainInk = new SolidColorBrush(Colors.Black), subInk = new SolidColorBrush(Colors.Black), memoInk = new SolidColorBrush(Colors.Black); readonly SolidColorBrush dimInk = new SolidColorBrush(), discInk = new SolidColorBrush();
    string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QingJianDesk", "data.xml");
    XmlSerializer xml = new XmlSerializer(typeof(State)); DateTime lastDate = DateTime.Today;
    /// <summary>
    /// s.FontStep indexes levels, so the default step 2 picks factor 1, the middle of five.
    /// </summary>
    readonly double[] levels = {0.86, 0.93, 1, 1.12, 1.25}; int priority = 2;
    readonly HashSet<string> touchedImages = new HashSet<string>(); readonly List<string> draftPics = new List<string>(); DatePicker day = new DatePicker();
    DispatcherTimer waitOpen = new DispatcherTimer{Interval = TimeSpan.FromMilliseconds(360)};
    DispatcherTimer waitIdle = new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(1350)};
    DispatcherTimer checkBlur = new DispatcherTimer{Interval = TimeSpan.FromMilliseconds(4000)};
    readonly Stopwatch fadeWatch=new Stopwatch(); double light=1, sourceLight=1, targetLight=1;
    /// <summary>
    /// fonts and fontLabels are parallel arrays: index i pairs a font family with its label.
    /// </summary>
    readonly string[] fonts = { "Noto Sans SC", "DengXian", "Microsoft YaHei UI" }; readonly string[] fontLabels = { "现代黑体", "轻盈等线", "微软雅黑" };
}
