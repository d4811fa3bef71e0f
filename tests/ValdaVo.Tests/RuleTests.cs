/*
 * Calls Logic, Office and App in process. It covers input checks and pattern building, encoding
 * and newline detection, and byte-level replace that keeps the file's encoding and BOM. It also
 * covers the extension filter, skipped folders, Office text extraction and hit listing. One test
 * runs an App form on its own STA thread and drives search, replace and two undos from the Done
 * callback, each step starting when the previous one reports completion.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ValdaVo.Tests {
public class RuleTests
{
    /// <summary>
    /// B gathers byte literals into an array so BOM prefixes read inline; Cat puts such a prefix
    /// before encoded text.
    /// </summary>
    static byte[] B(params byte[] pre) => pre;
    static byte[] Cat(byte[] a, byte[] b) => a.Concat(b).ToArray();

    [Fact]
    public void SearchAndReplaceRefuseBadInput() {
        string tmp = Path.GetTempPath();
        // The three checks run in order: a missing folder, then empty search text, then replace
        // with no file checked, each read back from the status text.
        using (var a = new App("")) {
            a.Set(Path.Combine(tmp, Path.GetRandomFileName()), "ネコ", "");
            a.Search();
            Assert.Equal("フォルダが見つかりません", a.status.Text);
            a.Set(tmp, "", "");
            a.Search();
            Assert.Equal("探す文字を入れてください", a.status.Text);
            a.Set(tmp, "ネコ", "猫");
            a.ReplaceChecked();
            Assert.Equal("置換するファイルにチェックを付けてください", a.status.Text);
        }
        // Pattern's second argument selects regex mode, where an invalid expression yields null;
        // literal mode escapes the text, and a false third argument ignores case.
        Assert.Null(Logic.Pattern("(", true, false));
        Assert.Matches(Logic.Pattern("(", false, false), "a(b");
        Assert.Matches(Logic.Pattern("neko", false, false), "NEKO");
        Assert.DoesNotMatch(Logic.Pattern("neko", false, true), "NEKO");
    }

    [Fact]
    public void DetectTellsEncodingAndNewline() {
        var u8 = Cat(B(0xEF, 0xBB, 0xBF), Encoding.UTF8.GetBytes("ネコ"));
        var k = Logic.Detect(u8);
        Assert.Equal("utf-8", k.Name); Assert.True(k.Bom);
        Assert.Equal("ネコ", Logic.Text(u8, k));
        var le = Cat(B(0xFF, 0xFE), Encoding.Unicode.GetBytes("ネコ"));
        k = Logic.Detect(le);
        Assert.Equal("utf-16le", k.Name); Assert.True(k.Bom);
        Assert.Equal("ネコ", Logic.Text(le, k));
        k = Logic.Detect(Cat(B(0xFE, 0xFF), Encoding.BigEndianUnicode.GetBytes("ネコ")));
        Assert.Equal("utf-16be", k.Name); Assert.True(k.Bom);
        // A zero byte marks the data as binary.
        Assert.True(Logic.Detect(B(0x41, 0x00, 0x42)).Binary);
        k = Logic.Detect(Encoding.UTF8.GetBytes("ネコ"));
        Assert.Equal("utf-8", k.Name); Assert.False(k.Bom);
        // Text without a BOM that is not UTF-8 is reported as shift_jis; 932 is that code page.
        Assert.Equal("shift_jis", Logic.Detect(Encoding.GetEncoding(932).GetBytes("株式会社ネコ")).Name);
        Assert.Equal("CRLF", Logic.Newline("a\r\nb"));
        Assert.Equal("LF", Logic.Newline("a\nb"));
        Assert.Equal("CR", Logic.Newline("a\rb"));
        // Both CRLF and a lone LF in one text give the mixed result; text with no line break gives
        // an empty string.
        Assert.Equal("混在", Logic.Newline("a\r\nb\n"));
        Assert.Equal("", Logic.Newline("ab"));
    }

    [Fact]
    public void ReplaceKeepsTheFilesForm() {
        int n;
        var be = Cat(B(0xFE, 0xFF), Encoding.BigEndianUnicode.GetBytes("ネコ abc"));
        // The match is replaced in decoded text, then re-encoded as UTF-16BE with the FE FF BOM
        // kept in front; n counts one replacement.
        var outb = Logic.Replace(be, Logic.Detect(be), Logic.Pattern("ネコ", false, false), "猫", out n);
        Assert.Equal(Cat(B(0xFE, 0xFF), Encoding.BigEndianUnicode.GetBytes("猫 abc")), outb);
        Assert.Equal(1, n);
        var u8 = Encoding.UTF8.GetBytes("合計 1200円");
        // In regex mode $1 expands to the captured digits, so 1200円 becomes 1200 yen.
        outb = Logic.Replace(u8, Logic.Detect(u8), Logic.Pattern(@"(\d+)円", true, false), "$1 yen", out n);
        Assert.Equal("合計 1200 yen", Encoding.UTF8.GetString(outb));
        // No match returns null with n = 0, and a binary kind returns null whatever the pattern.
        Assert.Null(Logic.Replace(u8, Logic.Detect(u8), Logic.Pattern("ネコ", false, false), "猫", out n));
        Assert.Equal(0, n);
        Assert.Null(Logic.Replace(u8, new Kind { Binary = true }, Logic.Pattern("合計", false, false), "x", out n));
        var sj = Encoding.GetEncoding(932).GetBytes("株式会社ネコ");
        // A replacement Shift_JIS cannot encode returns null with n = -1, set apart from the 0 of
        // no match.
        Assert.Null(Logic.Replace(sj, Logic.Detect(sj), Logic.Pattern("ネコ", false, false), "🐱", out n));
        Assert.Equal(-1, n);
    }

    [Fact]
    public void ReplaceWritesDollarsAsTypedAndUndoKeepsWhatItCouldNotPutBack() {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), f = Path.Combine(dir, "a.txt");
        Directory.CreateDirectory(dir);
        File.WriteAllText(f, "ネコ\n");
        // BackupBase is static, so pointing it inside dir keeps backups in the folder this test
        // deletes.
        App.BackupBase = Path.Combine(dir, "backup");
        string replaced = null; int left = 0;
        // The form runs its own message loop on this thread so the test can Join with a timeout.
        var t = new Thread(() => {
            var a = new App(dir) { Confirm = false };
            // The replacement is expected back as typed, with $0 and $$ not expanded.
            a.Set(dir, "ネコ", "$0 $$");
            int step = 0;
            // Done fires after each operation completes: the first call follows the search and
            // starts the replace, the second follows the replace.
            a.Done = () => {
                if (++step == 1) { a.ReplaceChecked(); return; }
                replaced = File.ReadAllText(f);
                // Holding the file open with FileShare.None makes this undo fail, and its backup
                // folder must still be there afterwards.
                using (new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.None)) a.UndoLast();
                left = Directory.GetDirectories(App.BackupBase).Length;
                // With the lock released, the second undo restores the original text.
                a.UndoLast();
                a.Close();
            };
            // Searching from Shown starts only once the message loop is running.
            a.Shown += (s, e) => a.Search();
            Application.Run(a);
        });
        t.SetApartmentState(ApartmentState.STA);   // as Main's [STAThread]; AllowDrop needs it on Windows
        t.Start();
        Assert.True(t.Join(60000), "hung");
        Assert.Equal("$0 $$\n", replaced);
        Assert.Equal(1, left);
        Assert.Equal("ネコ\n", File.ReadAllText(f));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void FilterAndSkipDirChooseWhatIsSearched() {
        // Entries are separated by semicolons, the leading * is optional, and matching ignores
        // case.
        var f = Logic.Filter("*.txt; csv");
        Assert.True(f("a.TXT")); Assert.True(f("b.Csv")); Assert.False(f("c.md"));
        // An empty filter still rejects executables, images and Office files.
        f = Logic.Filter("");
        Assert.True(f("a.md"));
        Assert.False(f("a.exe")); Assert.False(f("a.png")); Assert.False(f("a.docx"));
        Assert.True(Logic.SkipDir("Node_Modules")); Assert.True(Logic.SkipDir(".git"));
        Assert.False(Logic.SkipDir("src"));
    }

    [Fact]
    public void OfficeTextReadsDocxAndPptx() {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        string docx = Path.Combine(dir, "a.docx"), pptx = Path.Combine(dir, "b.pptx");
        // Office.Text decodes &amp;, turns w:tab into a tab and ends each paragraph with a
        // newline.
        Zip(docx, "word/document.xml", "<w:document><w:body><w:p><w:r><w:t>A &amp; B</w:t></w:r></w:p>"
            + "<w:p><w:r><w:t>x</w:t><w:tab/><w:t>y</w:t></w:r></w:p></w:body></w:document>");
        Zip(pptx, "ppt/slides/slide1.xml", "<p:sld><a:p><a:r><a:t>株式会社ネコ</a:t></a:r></a:p></p:sld>");
        Assert.Equal("A & B\nx\ty\n", Office.Text(docx));
        Assert.Contains("株式会社ネコ", Office.Text(pptx));
        Assert.True(Office.Is(docx));
        Assert.False(Office.Is("a.txt"));
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// The archive holds only the single XML entry that Office.Text reads.
    /// </summary>
    static void Zip(string path, string entry, string xml) {
        using (var z = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var w = new StreamWriter(z.CreateEntry(entry).Open()))
            w.Write(xml);
    }

    [Fact]
    public void FindCountsFromOneCutsLongLinesAndStopsAtMax() {
        // Here the hit sits after 250 characters, beyond the cut point for leading context.
        string longLine = new string('x', 250) + "ネコ" + new string('y', 150);
        // The last argument caps the number of hits returned.
        var hits = Logic.Find("f", "a\tネコ\r\nno\n" + longLine, Logic.Pattern("ネコ", false, false), "utf-8", 500);
        Assert.Equal(2, hits.Count);
        // Line and column are 1-based: ネコ starts at index 2 of its line, so Col is 3, and the tab
        // is shown as two spaces.
        Assert.Equal(1, hits[0].Line); Assert.Equal(3, hits[0].Col);
        Assert.Equal("a  ネコ", hits[0].Text);
        Assert.Equal(3, hits[1].Line);
        // Context before the hit is cut to its last 100 characters behind an ellipsis, while the
        // 150 after it are kept.
        Assert.Equal("…" + new string('x', 100) + "ネコ" + new string('y', 150), hits[1].Text);
        // With a cap of 1 only the first of two matches is returned.
        Assert.Single(Logic.Find("f", "ネコ\nネコ", Logic.Pattern("ネコ", false, false), "utf-8", 1));
    }
}
}
