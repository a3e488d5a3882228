/*
 * xUnit tests that drive Engine.Install against fresh temporary copies of a game folder shipped
 * beside the test binaries. They also drive Program.Main through its self-test and preview
 * switches. All tests share one payload set loaded at class initialisation. The tests cover a
 * clean install, the backup made on update, rollback after a simulated failure, refusals that must
 * write nothing, and an archive found outside its Pack folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

public class InstallerTests {
  /// <summary>
  /// The tuple is loaded once per test class and shared by every test: Item1 holds the entries and
  /// Item2 holds the payload bytes keyed by episode number.
  /// </summary>
  static readonly Tuple<Entry[], System.Collections.Generic.Dictionary<int, byte[]>> Data = Program.Load();
  static readonly Action<string> Quiet = s => { };

  // A fresh copy of the stand-in game in a temporary folder.
  static string Game() {
    string src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game"), dst = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories)) {
      // Cutting src.Length characters off each source path leaves the relative path, which is
      // appended to the new root so the tree layout is kept.
      var t = dst + f.Substring(src.Length); Directory.CreateDirectory(Path.GetDirectoryName(t)); File.Copy(f, t);
    }
    return dst;
  }
  static string Target(string root, Entry e) { return Path.Combine(root, e.cartella, "Pack", e.file); }
  static string Install(string root, int failAt = -1) { return Engine.Install(root, Data.Item1, Data.Item2, Quiet, failAt); }

  [Fact]
  public void SelfTestPasses() {
    var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    Assert.Equal(0, Program.Main(new[] { "--self-test", dir }));
    // The self-test must return 0 and must not have written ERRORE.txt into the folder.
    Assert.False(File.Exists(Path.Combine(dir, "ERRORE.txt")));
  }

  [Fact]
  public void InstallsThenBacksUpOnUpdate() {
    var root = Game();
    Install(root);
    foreach (var e in Data.Item1) {
      Assert.Equal(Data.Item2[e.episodio], File.ReadAllBytes(Target(root, e)));
      Assert.Equal(e.originale_sha256, Engine.FileHash(Path.Combine(root, e.cartella, "Pack", e.originale)));
    }
    // The second install replaces files that are already patched, so its returned text must
    // mention the backup folder. Single() then requires exactly one session.
    Assert.Contains("Backup-Patch-IT", Install(root));
    var session = Directory.GetDirectories(Path.Combine(root, "Backup-Patch-IT")).Single();
    foreach (var e in Data.Item1) Assert.Equal(Data.Item2[e.episodio], File.ReadAllBytes(Path.Combine(session, e.episodio.ToString(), e.file)));
    // Five lines are expected in RIPRISTINO.txt.
    Assert.Equal(5, File.ReadAllLines(Path.Combine(session, "RIPRISTINO.txt")).Length);
  }

  [Fact]
  public void FailureRestoresPreviousPatches() {
    var root = Game();
    foreach (var e in Data.Item1) File.WriteAllText(Target(root, e), "patch precedente " + e.episodio);
    // A failAt of 3 asks for the failure at index 3, the fourth entry.
    Assert.Contains("Errore simulato", Assert.Throws<IOException>(() => Install(root, 3)).Message);
    foreach (var e in Data.Item1) Assert.Equal("patch precedente " + e.episodio, File.ReadAllText(Target(root, e)));
    Assert.Empty(Directory.GetFiles(root, "*.tmp", SearchOption.AllDirectories));
  }

  [Fact]
  public void RefusesWithoutWriting() {
    // Each case holds the expected message fragment, a change made to the game copy, and how many
    // entries to pass. The last case passes only four entries to provoke "Pacchetto incompleto".
    var cases = new Tuple<string, Action<string>, int>[] {
      Tuple.Create<string, Action<string>, int>("versione incompatibile", r => File.AppendAllText(Path.Combine(r, "Chapter 5", "Pack", "1_MonkeyIsland105_pc_data.ttarch"), "x"), 5),
      Tuple.Create<string, Action<string>, int>("103: non trovato", r => Directory.Delete(Path.Combine(r, "Chapter 3"), true), 5),
      Tuple.Create<string, Action<string>, int>("102: trovate più copie", r => { Directory.Move(Path.Combine(r, "Chapter 2"), Path.Combine(r, "A")); Directory.CreateDirectory(Path.Combine(r, "B")); File.Copy(Path.Combine(r, "A", "Pack", "1_MonkeyIsland102_pc_data.ttarch"), Path.Combine(r, "B", "1_MonkeyIsland102_pc_data.ttarch")); }, 5),
      Tuple.Create<string, Action<string>, int>("non esiste", r => Directory.Delete(r, true), 5),
      Tuple.Create<string, Action<string>, int>("Pacchetto incompleto", r => { }, 4),
    };
    foreach (var c in cases) {
      var root = Game(); c.Item2(root);
      var ex = Assert.Throws<IOException>(() => Engine.Install(root, Data.Item1.Take(c.Item3).ToArray(), Data.Item2, Quiet, -1));
      Assert.Contains(c.Item1, ex.Message);
      // If the root was deleted, Directory.Exists is false and the assert passes. Otherwise no
      // file matching 0_MIS* may exist anywhere under root.
      Assert.False(Directory.Exists(root) && Directory.GetFiles(root, "0_MIS*", SearchOption.AllDirectories).Any(), c.Item1);
    }
  }

  [Fact]
  public void FindsArchiveOutsidePack() {
    var root = Game();
    Directory.CreateDirectory(Path.Combine(root, "Giochi", "Episodio 4"));
    // Episode 4's Pack folder is moved and renamed to Dati, so installing there requires the
    // archive to be found outside a Pack folder.
    Directory.Move(Path.Combine(root, "Chapter 4", "Pack"), Path.Combine(root, "Giochi", "Episodio 4", "Dati"));
    Install(root);
    Assert.Equal(Data.Item2[104], File.ReadAllBytes(Path.Combine(root, "Giochi", "Episodio 4", "Dati", "0_MIS_italiano_beta.ttarch")));
  }

  [Fact]
  public void PreviewWritesWindowSizedPng() {
    var png = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
    Assert.Equal(0, Program.Main(new[] { "--preview", png }));
    // The PNG written by --preview must have the same pixel size as a newly created InstallerForm.
    using (var f = new InstallerForm()) using (var b = new Bitmap(png)) Assert.Equal(f.Size, b.Size);
  }
}
