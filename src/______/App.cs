/*
 * A Windows Forms tool that searches the text files under a folder, and optionally Office
 * documents, for a plain or regular-expression pattern. It lists the matching lines grouped by
 * file and rewrites the files the user has checked with a replacement. Search walks the folder
 * tree on a background thread, collects every hit, and posts a single batch back to the UI thread
 * to fill the list. The shared cancellation source also serves as the "search running" flag.
 * Replacement copies each changed file into a timestamped backup folder and records
 * original/backup pairs, which undo reads later to copy the newest set back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace ValdaVo {

internal class App : Form {
    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr v);

    [DllImport("kernel32.dll")] static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr a, IntPtr b);
    /// <summary>
    /// Forces a collection, then passing -1 for both sizes asks Windows to trim the process working
    /// set. Any failure is swallowed, because this only affects memory footprint.
    /// </summary>
    static void Trim() {
        try { GC.Collect();
              SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle,
                  new IntPtr(-1), new IntPtr(-1)); } catch { }   // finished work gives its memory back
    }

    readonly TextBox dir = new TextBox(), q = new TextBox(), to = new TextBox(), ext = new TextBox();
    readonly CheckBox rx = new CheckBox { Text = "正規表現", AutoSize = true };
    readonly CheckBox cs = new CheckBox { Text = "大文字小文字を区別", AutoSize = true };
    readonly CheckBox office = new CheckBox { Text = "Excel・Word の中も", AutoSize = true, Checked = true };
    readonly Button find = new Button { Text = "探す", Width = 80, Height = 28 };
    readonly Button rep = new Button { Text = "チェックしたファイルを置換", AutoSize = true, Height = 28, Enabled = false };
    readonly Button undo = new Button { Text = "↶ 前の置換を元に戻す", AutoSize = true, Height = 28 };
    public readonly ListView lv = new ListView { View = View.Details, FullRowSelect = true, CheckBoxes = true, ShowGroups = true, HideSelection = false, Dock = DockStyle.Fill };
    public readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(8, 4, 0, 0), ForeColor = Color.DimGray };

    /// <summary>
    /// Non-null only while a search runs. Search uses it both to cancel the worker and to decide
    /// whether a click means start or stop, and the worker's final UI callback sets it back to
    /// null.
    /// </summary>
    CancellationTokenSource cts;
    public Action Done;          // test harness hook
    public bool Confirm = true;  // tests flip this off

    public App(string start) {
        Text = "ネコgrep"; Font = new Font("Yu Gothic UI", 9.5f);
        ClientSize = new Size(900, 600); StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;   // resize on different monitors
        AllowDrop = true; BackColor = Color.White;
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // Four fixed 30-pixel rows hold, in order: folder with picker, pattern with file-type
        // filter, replacement text, then the option boxes. The button panel spans columns 2–3 over
        // rows 2–3.
        var g = new TableLayoutPanel { Dock = DockStyle.Top, Height = 132, ColumnCount = 4, Padding = new Padding(8, 6, 8, 0) };
        g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
        g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
        g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
        // The label is one control that takes only the space it needs.
        Func<string,Label> L = t => new Label { Text = t, AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
        foreach (var tb in new[] { dir, q, to, ext }) tb.Dock = DockStyle.Fill;
        var pick = new Button { Text = "選ぶ…", Width = 64 };
        g.Controls.Add(L("フォルダ"), 0, 0); g.Controls.Add(dir, 1, 0); g.Controls.Add(pick, 2, 0);
        g.Controls.Add(L("探す文字"), 0, 1); g.Controls.Add(q, 1, 1); g.Controls.Add(L("種類"), 2, 1); g.Controls.Add(ext, 3, 1);
        g.Controls.Add(L("置換後"), 0, 2); g.Controls.Add(to, 1, 2);
        var opts = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        opts.Controls.AddRange(new Control[] { rx, cs, office });
        g.Controls.Add(opts, 1, 3);
        var btns = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
        btns.Controls.AddRange(new Control[] { find, rep, undo });
        g.SetColumnSpan(btns, 2);
        g.Controls.Add(btns, 2, 2); g.SetRowSpan(btns, 2);
        for (int i = 0; i < 4; i++) g.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        new ToolTip().SetToolTip(ext, "空なら文字のファイル全部。例: *.txt;*.csv;*.html");

        lv.Columns.Add("行", 60, HorizontalAlignment.Right);
        lv.Columns.Add("内容", 560);
        lv.Columns.Add("文字コード", 90);
        lv.Columns.Add("改行", 60);

        // The list is added first so the top panel and status bar claim their edges before the
        // Fill-docked list takes what is left.
        Controls.Add(lv); Controls.Add(g); Controls.Add(status);
        dir.Text = start ?? "";
        status.Text = "フォルダと探す文字を入れて「探す」。置換は、結果を見てチェックしたファイルだけ。置換の前に元のファイルを控えるので、1回で元に戻せます";

        pick.Click += (s, e) => { using (var d = new FolderBrowserDialog()) if (d.ShowDialog(this) == DialogResult.OK) dir.Text = d.SelectedPath; };
        DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        // Only the first dropped path is used, and a dropped file sets the folder to its parent
        // directory.
        DragDrop += (s, e) => { var f = ((string[])e.Data.GetData(DataFormats.FileDrop))[0];
                                dir.Text = Directory.Exists(f) ? f : Path.GetDirectoryName(f); };
        find.Click += (s, e) => Search();
        q.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Search(); } };
        rep.Click += (s, e) => ReplaceChecked();
        undo.Click += (s, e) => UndoLast();
        // Editing the replacement re-enables the replace button whenever results are listed.
        to.TextChanged += (s, e) => rep.Enabled = lv.Items.Count > 0;
        lv.DoubleClick += (s, e) => OpenAt(lv.SelectedItems.Count == 1 ? lv.SelectedItems[0] : null);
        // Checking one row sets every row of the same file group, and each of those changes fires
        // ItemChecked again. The flag stops that cascade from re-entering the loop.
        bool busyCheck = false;   // only guard the tick storm
        lv.ItemChecked += (s, e) => { if (busyCheck) return; if (e.Item.Group != null) { busyCheck = true;
            foreach (ListViewItem x in e.Item.Group.Items) x.Checked = e.Item.Checked; busyCheck = false; } };
        // At startup, undo is offered if any backup folder survives from an earlier run.
        undo.Enabled = Directory.Exists(BackupBase) && Directory.GetDirectories(BackupBase).Length > 0;
    }

    /// <summary>
    /// Each replacement run creates a timestamped subfolder here holding copies of the originals
    /// plus a _list.txt.
    /// </summary>
    public static string BackupBase = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolsavikTools", "grep-backup");

    public void Set(string folder, string find, string replace) {
        dir.Text = folder; q.Text = find; to.Text = replace;   // TextChanged then updates 置換 on its own
    }

    public void Search() {
        // A click during a search only requests cancellation. The worker still posts its partial
        // results and restores the button label.
        if (cts != null) { cts.Cancel(); return; }
        string root = dir.Text.Trim();
        // A null pattern means an empty or invalid query, and the status message below tells the
        // two apart.
        var re = Logic.Pattern(q.Text, rx.Checked, cs.Checked);
        if (!Directory.Exists(root)) { status.Text = "フォルダが見つかりません"; return; }
        if (re == null) { status.Text = q.Text == "" ? "探す文字を入れてください" : "正規表現が正しくありません"; return; }
        cts = new CancellationTokenSource(); var ct = cts.Token;
        find.Text = "やめる"; lv.Items.Clear(); lv.Groups.Clear();
        // The filter and the Office option are read here on the UI thread because the worker
        // thread must not touch controls.
        var filter = Logic.Filter(ext.Text);
        bool inOffice = office.Checked;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        new Thread(() => {
            var hits = new List<Tuple<Hit, string>>();   // newline per file, off-screen
            int files = 0, unread = 0;
            // Depth-first walk with an explicit stack, checking for cancellation per directory and
            // per file.
            var todo = new Stack<string>(); todo.Push(root);
            while (todo.Count > 0 && !ct.IsCancellationRequested) {
                string dirp = todo.Pop();
                try {
                    // If a directory's subfolders can't be listed, it counts as unread, but its
                    // own files are still tried. If its files can't be listed, it is skipped
                    // without counting.
                    foreach (var sub in Directory.GetDirectories(dirp))
                        if (!Logic.SkipDir(Path.GetFileName(sub)) && (new DirectoryInfo(sub).Attributes & FileAttributes.ReparsePoint) == 0)
                            todo.Push(sub);          // never follow links back up
                } catch { unread++; }
                string[] fileList;
                try { fileList = Directory.GetFiles(dirp); } catch { continue; }
                foreach (var f in fileList) {
                    if (ct.IsCancellationRequested) break;
                    try {
                        // Office files bypass the type filter and size limit. Their hits carry
                        // "Office" as the encoding and a blank newline column.
                        if (Office.Is(f)) { if (!inOffice) continue;
                            files++; foreach (var h in Logic.Find(f, Office.Text(f), re, "Office", 200))
                                hits.Add(Tuple.Create(h, "")); continue; }
                        // 50 << 20 is 52,428,800 bytes, so larger files are skipped, as are files
                        // the filter rejects. Neither is counted.
                        if (!filter(f) || new FileInfo(f).Length > 50 << 20) continue;
                        var b = File.ReadAllBytes(f); var k = Logic.Detect(b);
                        // Files detected as binary are dropped before being counted, so the file
                        // total covers only readable text.
                        if (k.Binary) continue;
                        files++;
                        var text = Logic.Text(b, k);
                        foreach (var h in Logic.Find(f, text, re, k.Name + (k.Bom ? "(BOM)" : ""), 500))
                            hits.Add(Tuple.Create(h, Logic.Newline(text)));
                    } catch { unread++; }
                    // Progress is posted asynchronously whenever the counter sits on a multiple of
                    // 200.
                    if (files % 200 == 0) BeginInvoke(new Action(() =>
                        status.Text = "探しています… " + files + " ファイル"));
                }
            }
            BeginInvoke(new Action(() => {
                cts = null; find.Text = "探す";
                lv.BeginUpdate();
                // One group per file, with its header made relative to the root. For example, root
                // C:\work and file C:\work\a\b.txt give "a\b.txt（n件）".
                foreach (var grp in hits.GroupBy(h => h.Item1.File)) {
                    var g = new ListViewGroup(grp.Key,
                        (grp.Key.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                            ? grp.Key.Substring(root.Length).TrimStart('\\') : grp.Key)
                        + "（" + grp.Count() + "件）");
                    lv.Groups.Add(g);
                    // At most 1000 rows per file are shown, but the header count and the status
                    // line use all hits.
                    foreach (var h in grp.Take(1000)) {
                        // Office rows start unchecked because replacement never touches them.
                        lv.Items.Add(new ListViewItem(new[] { h.Item1.Line.ToString(), h.Item1.Text, h.Item1.Enc, h.Item2 }, g)
                            { Tag = h.Item1, Checked = h.Item1.Enc != "Office" });
                    }
                }
                lv.EndUpdate();
                rep.Enabled = hits.Count > 0;
                status.Text = files + " ファイルを見て、"
                    + hits.Select(h => h.Item1.File).Distinct().Count() + " ファイル・" + hits.Count + " か所"
                    + (unread > 0 ? "（読めなかったもの " + unread + " 件）" : "")
                    + "（" + (sw.ElapsedMilliseconds / 1000.0).ToString("0.0") + "秒）";
                Trim();
                if (Done != null) Done();
            }));
        }) { IsBackground = true }.Start();
    }

    public void ReplaceChecked() {
        // The pattern is rebuilt from the current boxes, so edits made after searching change what
        // is replaced.
        var re = Logic.Pattern(q.Text, rx.Checked, cs.Checked);
        if (re == null) return;
        // Several checked lines in one file collapse to a single entry, so replacement works per
        // whole file.
        var files = lv.CheckedItems.Cast<ListViewItem>().Select(i => (Hit)i.Tag)
            .Where(h => h.Enc != "Office").Select(h => h.File).Distinct().ToList();
        if (files.Count == 0) { status.Text = "置換するファイルにチェックを付けてください"; return; }
        if (Confirm && MessageBox.Show(this, files.Count + " ファイルの「" + q.Text + "」を「" + to.Text
                + "」に置換します。元のファイルは控えておくので、あとで戻せます。", "ネコgrep",
                MessageBoxButtons.OKCancel) != DialogResult.OK) return;

        // The yyyyMMdd_HHmmss stamp sorts lexically in time order, which UndoLast relies on to
        // find the newest run.
        string root = dir.Text.Trim(), outDir = Path.Combine(BackupBase, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        int ok = 0, total = 0;
        var skip = new List<string>();
        var done = new List<string>();
        foreach (var f in files) {
            try {
                var b = File.ReadAllBytes(f); var k = Logic.Detect(b);
                // In plain mode each $ is doubled so the regex replacement writes it literally.
                // For example, "a$1" becomes "a$$1" and is written as "a$1".
                int n; var outb = Logic.Replace(b, k, re, rx.Checked ? to.Text : to.Text.Replace("$", "$$"), out n);
                // A negative count marks a file whose new text can't be encoded in its detected
                // encoding. A null result means nothing changed, so there is no backup and no
                // write.
                if (n < 0) { skip.Add(Path.GetFileName(f) + "（" + k.Name + " で書けない文字）"); continue; }
                if (outb == null) continue;
                var back = Logic.BackupPath(root, outDir, f);
                Directory.CreateDirectory(Path.GetDirectoryName(back));
                // The backup is written before the original. The pair is recorded before
                // overwriting, so even a failed overwrite is listed for undo.
                File.WriteAllBytes(back, b);
                done.Add(f + "\t" + back);
                File.WriteAllBytes(f, outb); ok++; total += n;
            } catch { skip.Add(Path.GetFileName(f)); }
        }
        // Each line is original path, tab, backup path. No list is written when nothing was
        // replaced.
        if (done.Count > 0) File.WriteAllLines(Path.Combine(outDir, "_list.txt"), done);
        // Undo stays enabled if it already was, even when this run replaced nothing.
        undo.Enabled = done.Count > 0 || undo.Enabled;
        status.Text = ok + " ファイル・" + total + " か所を置換しました（元のファイルは控えてあります）"
            + (skip.Count > 0 ? "。置換しなかったもの: " + string.Join("、", skip.Take(5)) : "");
        if (Done != null) Done();
    }

    public void UndoLast() {
        if (!Directory.Exists(BackupBase)) return;
        // The lexically largest folder name is the newest run.
        var last = Directory.GetDirectories(BackupBase).OrderByDescending(x => x).FirstOrDefault();
        if (last == null) return;
        string list = Path.Combine(last, "_list.txt"); int n = 0; bool kept = false;
        if (File.Exists(list)) foreach (var line in File.ReadAllLines(list)) {
            var p = line.Split('\t');
            // Lines that don't split into exactly two parts, or whose backup file is gone, are
            // skipped. A failed copy keeps the folder.
            if (p.Length == 2 && File.Exists(p[1])) { try { File.Copy(p[1], p[0], true); n++; } catch { kept = true; } }
        }
        if (!kept) try { Directory.Delete(last, true); } catch { }   // a backup not put back stays for the next undo
        status.Text = n + " ファイルを置換の前に戻しました";
        // Further undos remain possible while older run folders exist.
        undo.Enabled = Directory.GetDirectories(BackupBase).Length > 0;
    }

    void OpenAt(ListViewItem it) {
        if (it == null) return;
        var h = (Hit)it.Tag;
        if (h.File.IndexOf('%') < 0)   // cmd expands %...% even inside quotes
        try { var si = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c code -g \"" + h.File + "\":" + h.Line)
              { CreateNoWindow = true, UseShellExecute = false };
              // If the process hasn't exited within three seconds, reading ExitCode throws, and
              // the catch falls through to the shell fallbacks.
              var pr = System.Diagnostics.Process.Start(si); pr.WaitForExit(3000);
              if (pr.ExitCode == 0) return; } catch { }
        // Opens the file with its associated program, or failing that shows it selected in
        // Explorer.
        try { System.Diagnostics.Process.Start(h.File); }
        catch { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + h.File + "\""); }
    }

    [STAThread]
    static int Main(string[] args) {
        // Called before any window is created, and any failure is ignored.
        try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
        Application.EnableVisualStyles();
        // Test modes need a second argument and return the test's exit code without showing the
        // form. Otherwise the first argument prefills the folder.
        if (args.Length >= 2 && (args[0] == "--selftest" || args[0] == "--sample")) return SelfTest.Run(args);
        Application.Run(new App(args.Length > 0 ? args[0] : ""));
        return 0;
    }
}

/// <summary>
/// Detection result as used here. Binary files are skipped, and Name with the Bom flag fills the
/// encoding column. Defaults are UTF-8 without BOM.
/// </summary>
public class Kind {
    public bool Bom, Binary;
    public string Name = "utf-8";
    public Encoding Enc = new UTF8Encoding(false);
}

/// <summary>
/// One matching line. Enc is the label shown in the list, and the value "Office" marks hits that
/// replacement excludes.
/// </summary>
public class Hit { public int Line, Col; public string File = "", Text = "", Enc = ""; }

}
