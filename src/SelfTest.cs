/*
 * Builds a throwaway folder holding a Shift_JIS CRLF file, a UTF-8 LF file with a BOM, a file
 * under node_modules and a minimal .xlsx. It then drives an off-screen App through search, replace
 * and undo. Done advances a step counter after each operation, and each check prints OK or NG.
 * With --sample, it instead saves a picture of the first result screen to args[2].
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using System.Linq;
using System.Drawing;

namespace ValdaVo {
// 検証用コード。--sample は画面の画像を args[2] に保存し、それ以外は確認項目を順に回す
static class SelfTest
{
  public static int Run(string[] args)
  {
    string root = Path.Combine(args[1], "valdavo-test");
    // A folder left over from an earlier run is removed first, so stale files can't change the
    // counts.
    if (Directory.Exists(root)) Directory.Delete(root, true);
    Directory.CreateDirectory(Path.Combine(root, "sub")); Directory.CreateDirectory(Path.Combine(root, "node_modules"));
    File.WriteAllBytes(Path.Combine(root, "見積_sjis.txt"), Encoding.GetEncoding(932).GetBytes("株式会社ネコ 御中\r\n合計 1,200円\r\n"));
    File.WriteAllBytes(Path.Combine(root, "sub", "memo_utf8bom.md"), new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes("株式会社ネコ との打合せ\n")).ToArray());
    File.WriteAllText(Path.Combine(root, "node_modules", "x.js"), "株式会社ネコ");
    using (var z = ZipFile.Open(Path.Combine(root, "表.xlsx"), ZipArchiveMode.Create))
      using (var w = new StreamWriter(z.CreateEntry("xl/sharedStrings.xml").Open()))
        w.Write("<sst><si><t>株式会社ネコ</t></si><si><t>請求</t></si></sst>");
    // Points backups under args[1], set before any replace runs.
    BackupBaseTemp(args[1]);

    var a = new App(root) { Confirm = false, StartPosition = FormStartPosition.Manual, Location = new Point(-5000, -5000), ShowInTaskbar = false };
    a.Set(root, "株式会社ネコ", "ネコ商事株式会社");
    int step = 0, ng = 0;
    Action<bool, string> ok = (c, w) => { Console.WriteLine((c ? "OK " : "NG ") + w); if (!c) ng++; };
    a.Done = () =>
    {
      step++;
      if (step == 1)
      {
        if (args[0] == "--sample") { Application.DoEvents(); var b = new Bitmap(a.Width, a.Height); a.DrawToBitmap(b, new Rectangle(0, 0, a.Width, a.Height)); b.Save(args[2]); Environment.Exit(0); }
        // Three groups are expected, one for each matching file, because the node_modules file is
        // skipped.
        ok(a.lv.Groups.Count == 3, "Shift_JIS・BOM つき UTF-8・Excel の3ファイルで見つかる（node_modules は除く）: " + a.lv.Groups.Count);
        ok(a.lv.Items.Cast<ListViewItem>().Any(i => i.SubItems[2].Text == "shift_jis" && i.SubItems[3].Text == "CRLF"), "文字コードと改行を見分けた");
        a.ReplaceChecked();
      }
      else if (step == 2)
      {
        var g = File.ReadAllBytes(Path.Combine(root, "見積_sjis.txt"));
        ok(Encoding.GetEncoding(932).GetString(g) == "ネコ商事株式会社 御中\r\n合計 1,200円\r\n", "Shift_JIS・CRLF のまま置換");
        var u = File.ReadAllBytes(Path.Combine(root, "sub", "memo_utf8bom.md"));
        // The first byte confirms the BOM survived, and decoding from byte 3 skips it.
        ok(u[0] == 0xEF && Encoding.UTF8.GetString(u, 3, u.Length - 3) == "ネコ商事株式会社 との打合せ\n", "BOM つき UTF-8・LF のまま置換");
        ok(File.ReadAllText(Path.Combine(root, "node_modules", "x.js")) == "株式会社ネコ", "node_modules は触らない");
        a.UndoLast();
        ok(Encoding.GetEncoding(932).GetString(File.ReadAllBytes(Path.Combine(root, "見積_sjis.txt"))).StartsWith("株式会社ネコ"), "元に戻す");
        var pr = Process.GetCurrentProcess(); pr.Refresh(); Console.WriteLine("mem_mb=" + (pr.WorkingSet64 / 1048576.0).ToString("0.0"));
        Directory.Delete(root, true);
        Console.WriteLine(ng == 0 ? "OK selftest" : "NG selftest " + ng);
        // The exit code is the number of failed checks, so 0 means every check passed.
        Environment.Exit(ng);
      }
    };
    // The search starts once the form is shown. Application.Run blocks until one of the Exit calls
    // ends the process.
    a.Shown += (s, e) => a.Search();
    Application.Run(a);
    return 0;
  }
  static void BackupBaseTemp(string tmp) { App.BackupBase = Path.Combine(tmp, "valdavo-backup"); }
}
}
