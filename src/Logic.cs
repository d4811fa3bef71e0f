/*
 * Detects a file's encoding from its raw bytes, decodes it, and searches or rewrites the text,
 * writing it back in the same encoding and with the same BOM. Pattern builds the Regex that Find
 * and Replace share. Replace re-encodes with throwing encoders, so a character the target encoding
 * can't represent is reported instead of silently lost. SkipDir, Filter and BackupPath decide
 * which folders and files are walked and where a backup copy goes. Office pulls plain text out of
 * .xlsx, .docx and .pptx archives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace ValdaVo {
public static class Logic
{
  // Shift_JIS は変換できない文字があると「?」に化けるので、できる／できないを自分で見る
  static readonly Encoding STRICT8 = new UTF8Encoding(false, true);
  /// <summary>
  /// Code page 932 with exception fallbacks both ways: invalid bytes throw in Detect, and
  /// unmappable characters throw in Replace.
  /// </summary>
  public static readonly Encoding SJIS = Encoding.GetEncoding(932, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);

  public static Kind Detect(byte[] b)
  {
    int n = b.Length;
    if (n >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return new Kind { Name = "utf-8", Bom = true,  Enc = new UTF8Encoding(true) };
    if (n >= 2 && b[0] == 0xFF && b[1] == 0xFE) return new Kind { Name = "utf-16le", Bom = true,  Enc = new UnicodeEncoding(false, true) };
    if (n >= 2 && b[0] == 0xFE && b[1] == 0xFF) return new Kind { Name = "utf-16be", Bom = true,  Enc = new UnicodeEncoding(true, true) };
    // Only the first 8000 bytes are scanned. Any NUL there marks the file binary, which also
    // catches UTF-16 without a BOM.
    int c = Math.Min(n, 8000), nul = 0;
    for (int i = 0; i < c; i++) if (b[i] == 0) nul++;
    if (nul > 0) return new Kind { Name = "binary", Binary = true };
    // Strict UTF-8 is tried before Shift_JIS, so a pure ASCII file comes out as utf-8.
    try { STRICT8.GetString(b); return new Kind { Name = "utf-8", Enc = new UTF8Encoding(false) }; } catch { }
    try { SJIS.GetString(b); return new Kind { Name = "shift_jis", Enc = Encoding.GetEncoding(932) }; } catch { }
    return new Kind { Name = "binary", Binary = true };
  }

  public static string Text(byte[] b, Kind k)
  {
    string s = k.Enc.GetString(b);
    // GetString keeps a decoded BOM as U+FEFF, so it is dropped here to keep it out of matches and
    // column numbers.
    return s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
  }

  // 改行コードの種類を返す。2種類以上あれば「混在」
  public static string Newline(string s)
  {
    int crlf = Regex.Matches(s, "\r\n").Count;
    // Each CRLF is also counted once as '\n' and once as '\r', so it is subtracted. For example,
    // "a\r\nb\nc" gives crlf 1, lf 1 and cr 0, which is two kinds, so the result is mixed.
    int lf = s.Count(c => c == '\n') - crlf;
    int cr = s.Count(c => c == '\r') - crlf;
    int kinds = (crlf > 0 ? 1 : 0) + (lf > 0 ? 1 : 0) + (cr > 0 ? 1 : 0);
    return kinds > 1 ? "混在" : crlf > 0 ? "CRLF" : lf > 0 ? "LF" : cr > 0 ? "CR" : "";
  }

  public static Regex Pattern(string q, bool regex, bool caseSensitive)
  {
    if (String.IsNullOrEmpty(q)) return null;
    var opt = (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.CultureInvariant;
    // Plain text is escaped so it matches literally. An invalid pattern returns null, as an empty
    // one does. The two-second timeout makes a runaway match throw instead of hanging.
    try { return new Regex(regex ? q : Regex.Escape(q), opt, TimeSpan.FromSeconds(2)); } catch (ArgumentException) { return null; }
  }

  public static List<Hit> Find(string file, string text, Regex re, string enc, int max)
  {
    var res = new List<Hit>();
    var lines = text.Split('\n');
    // Only the first match on each line becomes a Hit, and scanning stops once max hits are
    // collected.
    for (int i = 0; i < lines.Length && res.Count < max; i++)
    {
      string ln = lines[i].TrimEnd('\r');
      var m = re.Match(ln);
      if (!m.Success) continue;
      // A line over 300 chars is cut to a window starting 100 chars before the match. For example,
      // length 1000 and index 500 keep chars 400 to 699, with a leading ellipsis.
      string t = ln.Length > 300 ? (m.Index > 100 ? "…" : "") + ln.Substring(Math.Max(0, m.Index - 100), Math.Min(300, ln.Length - Math.Max(0, m.Index - 100))) : ln;
      res.Add(new Hit { File = file, Line = i + 1, Col = m.Index + 1, Text = t.Replace("\t", "  "), Enc = enc });
    }
    return res;
  }

  // 置換。置換していないなら null、元の文字コードで表せない文字があれば count を -1 にして null
  public static byte[] Replace(byte[] orig, Kind k, Regex re, string to, out int count)
  {
    count = 0;
    if (k.Binary) return null;
    string text = Text(orig, k);
    int c = 0;
    // m.Result expands $1-style references in the replacement, and a null replacement deletes the
    // match.
    string t = re.Replace(text, m => { c++; return m.Result(to ?? ""); });
    count = c;
    if (c == 0) return null;
    // These encoders throw on characters they can't encode. GetBytes writes no preamble, so the
    // original BOM is added separately below.
    Encoding enc = k.Name == "shift_jis" ? SJIS
                   : k.Name == "utf-16le" ? new UnicodeEncoding(false, false, true)
                   : k.Name == "utf-16be" ? (Encoding)new UnicodeEncoding(true, false, true)
                   : new UTF8Encoding(false, true);                  // BOM はもとのものが先頭に付く
    // An encoding failure sets count to -1, so the caller can tell it apart from zero
    // replacements.
    try
    {
      byte[] body = enc.GetBytes(t);
      byte[] pre = k.Bom ? k.Enc.GetPreamble() : new byte[0];
      return pre.Concat(body).ToArray();
    }
    catch (EncoderFallbackException) { count = -1; return null; }
  }

  // 取り除くフォルダ（大文字・小文字は無関係）
  static readonly string[] SKIPDIR = { ".git", "node_modules", ".svn", ".hg", "bin", "obj", ".vs",
                                       "__pycache__", "$recycle.bin", "system volume information" };
  // 中身が人の書いた文章とは限らないので、検索対象から外す拡張子
  static readonly string[] SKIPEXT = { ".exe", ".dll", ".zip", ".7z", ".rar", ".png", ".jpg", ".jpeg", ".gif",
                                       ".webp", ".pdf", ".mp4", ".mp3", ".iso", ".msi", ".ico", ".pdb",
                                       ".xlsx", ".docx", ".pptx", ".woff", ".woff2", ".ttf" };

  public static bool SkipDir(string name) => SKIPDIR.Contains((name ?? "").ToLowerInvariant());

  public static Func<string, bool> Filter(string pattern)
  {
    // Splits on semicolons, commas and half- or full-width spaces. "*.TXT" becomes ".txt", while a
    // bare "*" becomes "." and is dropped.
    var exts = (pattern ?? "").Split(new[] { ';', ',', ' ', '　' }, StringSplitOptions.RemoveEmptyEntries)
      .Select(x => "." + x.Trim().TrimStart('*').TrimStart('.').ToLowerInvariant()).Where(x => x.Length > 1).ToList();
    if (exts.Count == 0) return f => !SKIPEXT.Contains(Path.GetExtension(f).ToLowerInvariant());   // 未指定ならバイナリを除く
    // With a pattern, a file without an extension never matches. Without a pattern it passes,
    // because an empty extension is not in SKIPEXT.
    return f => exts.Contains(Path.GetExtension(f).ToLowerInvariant());
  }

  public static string BackupPath(string root, string backupRoot, string file)
  {
    // A file under root keeps its relative path: root C:\a and file C:\a\sub\x.txt give
    // backupRoot\sub\x.txt. Any other file keeps only its name.
    string rel = file.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? file.Substring(root.Length).TrimStart('\\', '/') : Path.GetFileName(file);
    return Path.Combine(backupRoot, rel);
  }
}

public static class Office
{
  public static bool Is(string f) { var e = Path.GetExtension(f).ToLowerInvariant(); return e == ".xlsx" || e == ".docx" || e == ".pptx"; }

  // 文字だけを並べたもの
  public static string Text(string path)
  {
    var sb = new StringBuilder();
    // Reads the shared strings, the Word body, the slides and the worksheets in ordinal name
    // order, so sheet10 comes before sheet2.
    using (var z = ZipFile.OpenRead(path))
      foreach (var en in z.Entries.Where(e => e.FullName == "xl/sharedStrings.xml" || e.FullName == "word/document.xml" ||
                 Regex.IsMatch(e.FullName, @"^ppt/slides/slide\d+\.xml$") || Regex.IsMatch(e.FullName, @"^xl/worksheets/sheet\d+\.xml$"))
               .OrderBy(e => e.FullName, StringComparer.Ordinal))
      {
        string x; using (var r = new StreamReader(en.Open(), Encoding.UTF8)) x = r.ReadToEnd();
        // Paragraph, shared-string, row and cell closing tags become newlines before all tags are
        // stripped and entities are decoded. Runs of newlines collapse to one at the end.
        x = Regex.Replace(x, @"</w:p>|</a:p>|</si>|</row>|</c>", "\n");
        x = Regex.Replace(x, @"<w:tab/>", "\t");
        x = Regex.Replace(x, @"<[^>]+>", "");
        sb.Append(System.Net.WebUtility.HtmlDecode(x)).Append('\n');
      }
    return Regex.Replace(sb.ToString(), @"\n{2,}", "\n");
  }
}
}
