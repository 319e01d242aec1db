/*
 * Drives Form1 the way a user does, through its buttons, against a virtual tachograph card in a
 * virtual reader, and checks button states, message-box texts, Log.txt and the download file
 * written. Each test gets a new temporary working directory, profile 3 and a shown Window. Tests
 * that need a card start one with Card, from a card file that Ef.Card writes. Window reads Form1's
 * private controls by reflection and, on a timer, closes message boxes and answers the folder
 * dialog, so clicks that block on them return. Ef.Records turns a written file into FID/type/data
 * strings, which the tests compare with Ef.Expected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ObdeZo;
using Xunit;

// One virtual reader and one working directory are shared: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit makes a new instance for each test, so the constructor and Dispose run around every test.
/// </summary>
public class Form1Tests : IDisposable
{
    const string Reader0 = "Virtual PCD 00 00", Reader1 = "Virtual PCD 00 01";
    /// <summary>
    /// Download names must match this pattern: C_, eight digits, four digits, M_, then ROSSI and
    /// I100000123456700, which Ef.Data puts in EF 0520.
    /// </summary>
    const string FileName = @"^C_\d{8}_\d{4}_M_ROSSI_I100000123456700\.DDD$";
    /// <summary>
    /// The EFs each generation holds on the card. Ef.Expected lists the records of a download in
    /// this order. G2 has C101 where G1 has C100, and it adds C109, 0523 and 0524.
    /// </summary>
    static readonly string[] G1 = "0501 C100 C108 0520 050E 0521 0502 0503 0504 0505 0506 0507 0508 0522".Split(' ');
    static readonly string[] G2 = "0501 C101 C108 C109 0520 050E 0521 0502 0503 0504 0505 0506 0507 0508 0522 0523 0524".Split(' ');
    /// <summary>
    /// The card's first contents of EF 050E. After a profile 1 download, the second-generation copy
    /// holds the Unix time in seconds and the first-generation copy still holds these bytes, as the
    /// profile 1 test checks.
    /// </summary>
    static readonly byte[] Stamp = { 0x69, 0x56, 0x29, 0x80 };

    readonly Window window;

    public Form1Tests()
    {
        // The new empty directory keeps Log.txt, TMP.DDD and downloads from earlier tests out of
        // the file checks.
        Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName);
        // Profilo is static and some tests change it, so every test sets it back.
        Program.Profilo = 3;
        window = new Window();
    }

    public void Dispose() => window.Dispose();

    [Fact]
    public void Start_enables_only_Lista_Lettori()
    {
        Assert.True(window.Button("btnGetReaders").Enabled);
        Assert.False(window.Button("btnConnect").Enabled);
        Assert.False(window.Button("btnReadCard").Enabled);
        Assert.False(window.Button("btnDisconnect").Enabled);
    }

    [Fact]
    public void Lista_Lettori_lists_both_readers_and_enables_Connetti()
    {
        window.Click("btnGetReaders");
        // vpcd serves two readers, and both are listed even though no card is inserted here.
        Assert.Equal(new object[] { Reader0, Reader1 }, window.Get<ListBox>("lstvCardReaders").Items.Cast<object>());
        Assert.True(window.Button("btnConnect").Enabled);
    }

    [Fact]
    public void Connetti_without_reader_or_card_says_so()
    {
        // The first Connetti has no reader picked. The second has Reader1 picked, which holds no
        // card. The messages come in that order.
        window.Click("btnGetReaders");
        window.Click("btnConnect");
        window.Pick(Reader1);
        window.Click("btnConnect");
        Assert.Equal(new[] { "Seleziona un reader!", "Controlla inserimento carta!" }, window.Messages);
        Assert.False(window.Button("btnReadCard").Enabled);
    }

    [Fact]
    public void Connetti_with_card_enables_Scarica_and_Disconnetti()
    {
        using (new Card(Ef.Card(true)))
        {
            window.Connect();
            Assert.True(window.Button("btnReadCard").Enabled);
            Assert.True(window.Button("btnDisconnect").Enabled);
            Assert.Contains("Connesso a: " + Reader0, window.Get<RichTextBox>("tbxLog").Text);
        }
    }

    [Fact]
    public void Disconnetti_unpowers_the_card()
    {
        using (var card = new Card(Ef.Card(true)))
        {
            window.Connect();
            // Empties the card's console lines so that WaitFor only sees what the card prints
            // after the click.
            card.Clear();
            window.Click("btnDisconnect");
            // The card stub prints Power off when vpcd sends it the 0 control.
            card.WaitFor("Power off");
            Assert.Contains("Disconnesso da: " + Reader0, window.Get<RichTextBox>("tbxLog").Text);
            Assert.False(window.Button("btnReadCard").Enabled);
        }
    }

    [Fact]
    public void Scarica_profile_1_moves_the_file_named_from_the_card_and_stamps_it()
    {
        // The stamp must fall between before and 60 seconds later.
        Program.Profilo = 1;
        // The stamp is in UTC whatever the machine's time zone.
        long before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // On Unix, .NET takes the local zone from TZ. ClearCachedData makes TimeZoneInfo.Local
        // read it again.
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        TimeZoneInfo.ClearCachedData();
        using (new Card(Ef.Card(true)))
        {
            window.Connect();
            window.Click("btnReadCard");
            // Puts the machine's zone back before the asserts, so a failed assert can't leave
            // Tokyo time set for later tests.
            Environment.SetEnvironmentVariable("TZ", null);
            TimeZoneInfo.ClearCachedData();
            // Single fails unless profile 1 left exactly one file beside Log.txt, so no TMP.DDD
            // may be left behind.
            string file = Directory.GetFiles(".").Select(Path.GetFileName).Single(f => f != "Log.txt");
            Assert.Matches(FileName, file);
            // Framing, patched lengths (510 bytes, and 256 ended by 6B00), the 6700 end and the
            // signature records of both generations.
            Assert.Equal(Ef.Expected(G1, 0).Concat(Ef.Expected(G2, 2)), Ef.Records(file));
            // The message box reads "Creato File:" with no space before the path, while the log
            // line has one.
            Assert.Equal(new[] { @"Creato File:.\" + file }, window.Messages);
            Assert.Contains("Creato File: .\\" + file, File.ReadAllText("Log.txt"));

            // A second download with profile 2 leaves TMP.DDD, so the card contents written by the
            // first download can be read back.
            Program.Profilo = 2;
            window.Click("btnDisconnect");
            window.Click("btnConnect");
            window.Click("btnReadCard");
            var records = Ef.Records("TMP.DDD");
            Assert.Contains("050E/0/" + Ef.Hex(Stamp), records);
            string stamped = records.Single(r => r.StartsWith("050E/2/"));
            // Substring(7) skips "050E/2/". The remaining eight hex digits are read big-endian as
            // seconds.
            Assert.InRange(Convert.ToInt64(stamped.Substring(7), 16), before, before + 60);
        }
    }

    [Fact]
    public void Scarica_profile_3_moves_the_file_into_the_chosen_folder_and_keeps_it_as_PathLog()
    {
        // The timer answers the folder dialog with this path.
        window.Folder = Directory.CreateDirectory("chosen").FullName;
        using (new Card(Ef.Card(true)))
        {
            window.Connect();
            window.Click("btnReadCard");
        }
        // Single fails unless the download is the only file in the chosen folder.
        string file = Directory.GetFiles(window.Folder).Single();
        Assert.Matches(FileName, Path.GetFileName(file));
        // No "Errore aggiornamento carta": the card was stamped.
        Assert.Equal(new[] { "Creato File:" + window.Folder + "\\" + Path.GetFileName(file) }, window.Messages);
        // A new Form1 opens with the chosen folder already selected, so the choice outlives the
        // form.
        using (var next = new Window())
            Assert.Equal(window.Folder, next.Get<FolderBrowserDialog>("folderBrowserDialog1").SelectedPath);
    }

    [Fact]
    public void Scarica_other_profile_leaves_TMP_and_the_card_unstamped()
    {
        Program.Profilo = 2;
        // First generation only, on a card that answers 6Cxx past the end of an EF: 6CFE for 0504.
        using (new Card(Ef.Card(false), "--6c"))
        {
            window.Connect();
            // The second download reads the card again. Because Expected still holds the first
            // 050E bytes, the first download wrote nothing to the card. 6CFE is 0x6C00 | (510 −
            // 256), the answer to a read at offset 256 of the 510-byte EF 0504.
            window.Click("btnReadCard");
            window.Click("btnDisconnect");
            window.Click("btnConnect");
            window.Click("btnReadCard");
            Assert.Equal(new[] { "Log.txt", "TMP.DDD" }, Directory.GetFiles(".").Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal(Ef.Expected(G1, 0), Ef.Records("TMP.DDD"));
            Assert.Empty(window.Messages);
        }
    }

    [Fact]
    public void Scarica_with_a_missing_EF_stops_and_moves_nothing()
    {
        Program.Profilo = 1;
        // Ef.Card drops every line ending in 0521, in both generations. Selecting 0521 then gets
        // 6A82 from the card, the download stops, TMP.DDD stays where it is, and Scarica is
        // disabled.
        using (new Card(Ef.Card(true, "0521")))
        {
            window.Connect();
            window.Click("btnReadCard");
            Assert.Equal(new[] { "Errore scarico EF 9" }, window.Messages);
            Assert.Equal(new[] { "Log.txt", "TMP.DDD" }, Directory.GetFiles(".").Select(Path.GetFileName).OrderBy(f => f));
            Assert.False(window.Button("btnReadCard").Enabled);
        }
    }

    [Fact]
    public void Public_calls()
    {
        // One day plus 1.5 seconds is 86401.5 seconds. The expected 86402 shows that the half
        // second raises the result instead of being dropped.
        Assert.Equal(86402, Form1.ToUnixTime(new DateTime(1970, 1, 2, 0, 0, 1, 500, DateTimeKind.Utc)));
        // The test's own process is found by name, and a name no process has is not.
        Assert.True(window.Form.IsProcessOpen(Process.GetCurrentProcess().ProcessName));
        Assert.False(window.Form.IsProcessOpen("no such process"));
    }

    /// <summary>
    /// Form1 shown as the program shows it. Message boxes are closed and their texts kept; the
    /// folder dialog is answered with Folder.
    /// </summary>
    sealed class Window : IDisposable
    {
        public readonly Form1 Form = new Form1();
        public readonly List<string> Messages = new List<string>();
        public string Folder;
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, inside a modal box's message loop too.
        /// That is how it reaches a box while a click is still blocked.
        /// </summary>
        readonly Timer closer = new Timer { Interval = 50 };

        public Window()
        {
            closer.Tick += (s, e) =>
            {
                // MessageBoxForm and msgbox_text, like DialogForm and okButton below, are private
                // names of the Windows Forms implementation the tests run on. ToList copies
                // OpenForms before Close changes it.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    Messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.Close();
                }
                if (Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "DialogForm"))
                {
                    var dialog = Get<FolderBrowserDialog>("folderBrowserDialog1");
                    // Any open DialogForm is taken to be Form1's folder dialog. It gets Folder as
                    // its path, and then its OK button is clicked.
                    dialog.SelectedPath = Folder;
                    ((Button)typeof(FolderBrowserDialog).GetField("okButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog)).PerformClick();
                }
            };
            closer.Start();
            Form.Show();
            // Lets the form finish showing before a test reads its controls.
            Application.DoEvents();
        }

        /// <summary>
        /// Designer controls are private instance fields, looked up by name. A wrong name makes
        /// GetField return null, and GetValue then throws NullReferenceException.
        /// </summary>
        public T Get<T>(string field) => (T)typeof(Form1).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        public Button Button(string field) => Get<Button>(field);

        public void Click(string button)
        {
            // PerformClick does nothing on a disabled button, so tests click such buttons without
            // error. DoEvents then handles the messages the click posted.
            Button(button).PerformClick();
            Application.DoEvents();
        }

        public void Pick(string reader) => Get<ListBox>("lstvCardReaders").SelectedItem = reader;

        public void Connect()
        {
            Click("btnGetReaders");
            Pick(Reader0);
            Click("btnConnect");
        }

        public void Dispose()
        {
            // The timer stops before the form closes, so no tick runs against a closed form.
            closer.Dispose();
            Form.Close();
        }
    }

    /// <summary>The virtual card (stubs/TachoCard) in "Virtual PCD 00 00" for one test.</summary>
    sealed class Card : IDisposable
    {
        /// <summary>
        /// The TachoCard build output, four folders up from the test binaries. It has to be built
        /// in Debug for net10.0 first.
        /// </summary>
        static readonly string Dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/TachoCard/bin/Debug/net10.0/TachoCard.dll");
        readonly Process process;
        /// <summary>
        /// OutputDataReceived runs on another thread, so every use of events takes the lock.
        /// </summary>
        readonly List<string> events = new List<string>();
        // A download that never ends fails when the card is taken out.
        readonly System.Threading.Timer watchdog;

        public Card(string cardFile, string option = "")
        {
            // No port is passed, so the card takes its default port 35963, which is Reader0.
            // option is empty or --6c.
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Dll}\" \"{cardFile}\" {option}") { UseShellExecute = false, RedirectStandardOutput = true });
            process.OutputDataReceived += (s, e) => { lock (events) events.Add(e.Data); };
            process.BeginOutputReadLine();
            // pcscd powers a card on as soon as it sees it.
            WaitFor("Power on");
            // The 30 seconds count once, from insertion. A period of -1 means the timer never
            // repeats.
            watchdog = new System.Threading.Timer(_ => process.Kill(), null, 30000, -1);
        }

        public void Clear()
        {
            lock (events) events.Clear();
        }

        public void WaitFor(string line)
        {
            // Polls every 50 ms and matches whole lines. The test fails if the line hasn't come
            // after 20 seconds.
            var clock = Stopwatch.StartNew();
            while (true)
            {
                lock (events)
                    if (events.Contains(line))
                        return;
                Assert.True(clock.Elapsed.TotalSeconds < 20, "the card never said " + line);
                System.Threading.Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // The watchdog is disposed first, so it can't fire during teardown. WaitForExit makes
            // sure the process has ended before the pause.
            watchdog.Dispose();
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
            // vpcd notices that the card is gone.
            System.Threading.Thread.Sleep(1000);
        }
    }

    /// <summary>The tests' card: its EFs, and the records a download of it gives.</summary>
    static class Ef
    {
        /// <summary>
        /// FIDs that Expected gives no signature record after: the two MF EFs and the four C1xx
        /// EFs.
        /// </summary>
        static readonly string[] Unsigned = { "0002", "0005", "C100", "C101", "C108", "C109" };

        /// <summary>
        /// Upper-case hex with no separators: the bytes 0A FF give 0AFF.
        /// </summary>
        public static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");

        static byte[] Data(string fid)
        {
            switch (fid)
            {
                case "0520":
                    // 65 + 36 + 42 characters make 143 bytes. The file name takes I100000123456700
                    // and ROSSI from here.
                    var holder = new StringBuilder("\u001aI100000123456700\u0001".PadRight(65)).Append("\u0001ROSSI".PadRight(36)).Append("\u0001MARIO".PadRight(42));
                    return Encoding.ASCII.GetBytes(holder.ToString());
                case "050E": return Stamp;
                // 0504 holds 510 bytes, so one 256-byte read doesn't cover it. A read at offset
                // 256 asks past its end.
                case "0504": return Enumerable.Range(0, 510).Select(i => (byte)i).ToArray();
                // 0505 holds exactly 256 bytes, so a read at offset 256 finds offset >= length and
                // gets 6B00.
                case "0505": return Enumerable.Range(0, 256).Select(i => (byte)~i).ToArray();
                // Any other EF holds its own FID as ASCII: 0501 gives 30353031.
                default: return Encoding.ASCII.GetBytes(fid);
            }
        }

        public static string Card(bool secondGeneration, string missing = null)
        {
            var lines = new[] { "MF 0002", "MF 0005" }.Concat(G1.Select(f => "G1 " + f));
            if (secondGeneration)
                lines = lines.Concat(G2.Select(f => "G2 " + f));
            string file = Path.GetTempFileName();
            // Substring(3) takes the FID after the two-letter DF and its space. missing drops
            // every line ending in it, in both generations.
            File.WriteAllLines(file, lines.Where(l => missing == null || !l.EndsWith(missing)).Select(l => l + " " + Hex(Data(l.Substring(3)))));
            return file;
        }

        public static IEnumerable<string> Expected(string[] fids, int type)
        {
            // 0002 and 0005 come first for each generation, with type 0 for G1 and 2 for G2.
            foreach (string fid in new[] { "0002", "0005" }.Concat(fids))
            {
                yield return fid + "/" + type + "/" + Hex(Data(fid));
                // A signed EF is followed by a record of type + 1, its length alone: 128 for the
                // card's RSA-1024 signature (G1) or 64 for its P-256 ECDSA signature (G2).
                if (!Unsigned.Contains(fid))
                    yield return fid + "/" + (type + 1) + "/" + (type == 0 ? 128 : 64);
            }
        }

        // Each record: FID (2), type (1), big-endian length (2), then the data. Signature records
        // are shown by their length alone.
        public static List<string> Records(string file)
        {
            byte[] ddd = File.ReadAllBytes(file);
            var records = new List<string>();
            for (int i = 0; i < ddd.Length; )
            {
                // Header 05 04 00 01 FE reads as EF 0504, type 0, length 0x01FE = 510, and the
                // next record begins 515 bytes on.
                int type = ddd[i + 2], length = ddd[i + 3] << 8 | ddd[i + 4];
                string data = type % 2 == 1 ? length.ToString() : Hex(ddd.Skip(i + 5).Take(length).ToArray());
                records.Add(Hex(ddd.Skip(i).Take(2).ToArray()) + "/" + type + "/" + data);
                i += 5 + length;
            }
            return records;
        }
    }
}
