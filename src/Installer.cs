/*
 * Installs a five-episode language patch into a game folder chosen by the user, from a manifest
 * and a zip of patch archives embedded in the executable. Program.Load reads those resources, and
 * InstallerForm.Run passes them to Engine.Install on a worker thread, with log lines sent back to
 * the UI thread. Engine.Install first checks every episode (location, original archive hash,
 * payload hash) before writing anything. Only then does it stage, swap in and re-verify the patch
 * files. If a swap fails, it restores the earlier state from backups in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// One manifest record per episode. file is the patch name to write, sha256 is the expected hash of
/// its bytes, and originale/originale_sha256 name and fingerprint the untouched game archive that
/// must already be present.
/// </summary>
public class Entry {
  public int episodio;
  public string cartella;
  public string file;
  public string sha256;
  public string originale;
  public string originale_sha256;
}
/// <summary>
/// Per-episode install state built during verification. Existed records whether a patch was already
/// present, which later chooses Replace-with-backup over Move. Applied is set only once Target has
/// actually changed, so rollback touches only those files.
/// </summary>
public class Plan {
  public Entry Entry;
  public string Target, Backup, Stage;
  public byte[] Bytes;
  public bool Existed, Applied;
}
public static class Engine {
  /// <summary>
  /// Returns uppercase hex with the dashes removed, e.g. bytes AB 01 give "AB-01" and then "AB01".
  /// Callers compare through Equal, so lowercase manifest hashes also match.
  /// </summary>
  public static string Hash(byte[] b) {
    using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "");
  }
  public static string FileHash(string p) {
    using (var f = File.OpenRead(p)) using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(f)).Replace("-", "");
  }
  /// <summary>
  /// Ordinal ignore-case comparison, so hex digests match whatever case the manifest uses.
  /// </summary>
  static bool Equal(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
  /// <summary>
  /// Walks from the given folder up to the drive root and throws if any ancestor is a reparse point
  /// (junction or symbolic link), so the install refuses to work through linked folders.
  /// </summary>
  static void SafeDirectory(string path) {
    for (var d = new DirectoryInfo(path); d != null; d = d.Parent)
      if ((d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Cartella collegata non supportata / Linked folder not supported: " + d.FullName);
  }
  /// <summary>
  /// Depth-limited recursive search that stops once more than one hit is collected, because the
  /// caller only needs to know whether the match is unique. With depth 4 from root it looks at most
  /// four folder levels down.
  /// </summary>
  static void Find(string dir, string name, int depth, List<string> hits) {
    if (hits.Count > 1) return;
    hits.AddRange(Directory.GetFiles(dir, name));
    if (depth == 0) return;
    foreach (var d in Directory.GetDirectories(dir))
      if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0 && !Path.GetFileName(d).StartsWith("Backup-Patch-IT")) { try { Find(d, name, depth - 1, hits); } catch (UnauthorizedAccessException) { } if (hits.Count > 1) break; }
  }
  /// <summary>
  /// failAt is an index into the plan at which a simulated failure is thrown before that swap, to
  /// exercise rollback; the form passes -1, which never matches.
  /// </summary>
  public static string Install(string root, Entry[] entries, Dictionary<int, byte[]> payload, Action<string> log, int failAt) {
    // Normalising to a full path with exactly one trailing separator keeps the later StartsWith
    // check from accepting a sibling folder such as "Games2" when root is "Games".
    root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    if (!Directory.Exists(root)) throw new IOException("La cartella selezionata non esiste. / The selected folder does not exist.");
    // Requires exactly five entries with five distinct episode numbers. A duplicate number, such
    // as 1,1,2,3,4, is rejected here.
    if (entries.Length != 5 || entries.Select(x => x.episodio).Distinct().Count() != 5) throw new IOException("Pacchetto incompleto. / Incomplete package.");
    SafeDirectory(root);
    var plan = new List<Plan>();
    // Timestamp plus eight hex characters of a GUID gives each run its own backup folder. Nothing
    // is created there unless a backup is actually written.
    var session = Path.Combine(root, "Backup-Patch-IT", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0,8));
    foreach (var e in entries) {
      // Accepts only the expected patch file name and an original archive name built from the
      // episode number, so manifest values cannot point the install at other files.
      if (e.file != "0_MIS_italiano_beta.ttarch" || e.originale != "1_MonkeyIsland" + e.episodio + "_pc_data.ttarch") throw new IOException("Nome file inatteso / Unexpected package filename.");
      var found = new List<string>();
      var exact = Path.Combine(root, e.cartella, "Pack", e.originale);
      // Tries the conventional folder/Pack layout first and falls back to searching the tree.
      if (File.Exists(exact)) found.Add(exact); else Find(root, e.originale, 4, found);
      if (found.Count != 1) throw new IOException("Episodio / Episode " + e.episodio + ": " + (found.Count == 0 ? "non trovato / not found" : "trovate più copie; scegli una cartella più precisa / multiple copies found; select a more specific folder") + ".");
      var packDir = Path.GetDirectoryName(Path.GetFullPath(found[0]));
      SafeDirectory(packDir);
      // Guards against a resolved pack folder that lies outside the selected root.
      if (!packDir.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Percorso esterno alla cartella scelta / Path outside the selected folder.");
      // Checking the original archive's hash confirms a supported game version. It happens before
      // any write, so a mismatch leaves all episodes untouched.
      if (!Equal(FileHash(found[0]), e.originale_sha256)) throw new IOException("Episodio / Episode " + e.episodio + ": versione incompatibile; nessun file modificato / incompatible version; no files changed.");
      if (!payload.ContainsKey(e.episodio) || !Equal(Hash(payload[e.episodio]), e.sha256)) throw new IOException("Dati danneggiati / Corrupted patch data: " + e.episodio);
      var target = Path.Combine(packDir, e.file);
      if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new IOException("File patch collegato non supportato / Linked patch file not supported.");
      // The stage file sits in the same pack folder as the target, so the later Replace or Move
      // stays on one volume. Its random name keeps it from colliding with game or earlier files.
      plan.Add(new Plan { Entry = e, Target = target, Bytes = payload[e.episodio], Existed = File.Exists(target), Backup = Path.Combine(session, e.episodio.ToString(), e.file), Stage = Path.Combine(packDir, ".MIS-" + Guid.NewGuid().ToString("N") + ".tmp") });
      log("Verificato episodio / Verified episode " + e.episodio + " — " + e.cartella);
    }
    try {
      // First pass writes and re-hashes every stage file before any target changes, so a disk or
      // write error here needs no rollback. CreateNew fails rather than overwrite an existing
      // file.
      foreach (var p in plan) {
        using (var s = new FileStream(p.Stage, FileMode.CreateNew, FileAccess.Write)) s.Write(p.Bytes, 0, p.Bytes.Length);
        if (!Equal(FileHash(p.Stage), p.Entry.sha256)) throw new IOException("Verifica copia temporanea fallita / Temporary copy verification failed.");
      }
      for (var i = 0; i < plan.Count; i++) {
        var p = plan[i];
        if (i == failAt) throw new IOException("Errore simulato per verifica ripristino.");
        // File.Replace swaps the staged file in and moves the previous patch to the session backup
        // path in one call. Its folder is created first because Replace does not create it.
        if (p.Existed) { Directory.CreateDirectory(Path.GetDirectoryName(p.Backup)); File.Replace(p.Stage, p.Target, p.Backup); }
        else File.Move(p.Stage, p.Target);
        // Marked applied before the final hash check, so a file that was swapped in but fails
        // verification is still undone.
        p.Applied = true;
        if (!Equal(FileHash(p.Target), p.Entry.sha256)) throw new IOException("Verifica finale fallita / Final verification failed.");
        log("Aggiornato episodio / Updated episode " + p.Entry.episodio);
      }
    } catch (Exception ex) {
      var errors = new List<string>();
      // Undoes applied episodes in reverse order: restores the backed-up previous patch, or
      // deletes the new file if none existed. Each failure is recorded and the loop continues, so
      // one failed restore does not stop the others.
      foreach (var p in plan.AsEnumerable().Reverse()) if (p.Applied) {
          try { if (p.Existed) File.Copy(p.Backup, p.Target, true); else File.Delete(p.Target); }
          catch (Exception rx) { errors.Add(p.Target + ": " + rx.Message); }
      }
      // The rethrown message says either that the earlier state was fully restored or which
      // targets must be restored by hand from the session folder.
      throw new IOException(ex.Message + "\r\n" + (errors.Count == 0 ? "Operazione annullata: stato precedente ripristinato. / Operation cancelled: previous state restored." : "Ripristino da completare dai backup / Restore from backups in " + session + "\r\n" + string.Join("\r\n", errors)), ex);
    } finally { foreach (var p in plan) if (File.Exists(p.Stage)) try { File.Delete(p.Stage); } catch { } }
    // Writes a backup-to-target map into the session folder for manual restoration. A failure here
    // does not affect the finished install.
    if (plan.Any(x => x.Existed)) try { File.WriteAllLines(Path.Combine(session, "RIPRISTINO.txt"), plan.Where(x => x.Existed).Select(x => x.Backup + " -> " + x.Target)); } catch { }
    return "Patch italiana installata su tutti e cinque gli episodi.\r\nGli archivi originali sono rimasti invariati.\r\n\r\nItalian patch installed for all five episodes.\r\nOriginal game archives remain unchanged." + (plan.Any(x => x.Existed) ? "\r\nBackup delle patch precedenti / Previous patch backup: " + session : "");
  }
}
public class InstallerForm : Form {
  TextBox path = new TextBox(), output = new TextBox();
  Button browse = new Button(), install = new Button(); bool busy;
  public InstallerForm() {
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    Text = "Tales of Monkey Island — Patch italiana / Italian Language Patch"; ClientSize = new Size(860, 800); MinimumSize = new Size(800, 780); StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 9.5f); AutoScaleMode = AutoScaleMode.Dpi;
    var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, Padding = new Padding(20) };
    // Heights for the nine layout rows; 0 marks the log row, which takes all remaining space as
    // 100 percent.
    foreach (var h in new[] { 74, 56, 146, 40, 52, 160, 22, 0, 30 }) t.RowStyles.Add(h == 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, h));
    var head = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
    var icon = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(64, 64), Margin = new Padding(0, 6, 16, 0) };
    // Copies the image into a new Bitmap so the resource stream and source image can be disposed;
    // an Image built from a stream needs that stream kept open.
    using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("patch-icon.png")) using (var src = Image.FromStream(resource)) icon.Image = new Bitmap(src);
    var logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(260, 76) };
    using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png")) using (var src = Image.FromStream(resource)) logo.Image = new Bitmap(src);
    head.Controls.AddRange(new Control[] { icon, logo });
    t.Controls.Add(head, 0, 0);
    t.Controls.Add(new Label { Text = "Tales of Monkey Island — Patch italiana / Italian Language Patch\r\nTraduzione amatoriale · Cinque episodi / Unofficial fan translation · Five episodes", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11f, FontStyle.Bold) }, 0, 1);
    t.Controls.Add(new Label { Text = "Una nuova ciurma di parole per l’avventura di Guybrush!\r\nTraduzione e revisione dei testi a cura di Grog Translations.\r\nScegli la cartella dei cinque episodi: le patch precedenti saranno salvate prima della sostituzione. Gli archivi originali resteranno intatti.\r\n\r\nA fresh crew of words for Guybrush’s adventure! Text translation and revision by Grog Translations. Select the folder containing all five episodes. Existing patches will be backed up before replacement; original game archives will remain unchanged.", Dock = DockStyle.Fill }, 0, 2);
    var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
    row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165));
    path.Dock = DockStyle.Fill; path.AccessibleName = "Cartella dei giochi / Game folder"; path.Text = Directory.Exists(@"D:\Tales of Monkey Island") ? @"D:\Tales of Monkey Island" : "";
    browse.Text = "Sfoglia / Browse…"; browse.Dock = DockStyle.Fill; browse.Click += (s, e) => { using (var d = new FolderBrowserDialog { Description = "Cartella dei cinque episodi / Folder containing all five episodes", SelectedPath = path.Text, ShowNewFolderButton = false }) if (d.ShowDialog(this) == DialogResult.OK) path.Text = d.SelectedPath; };
    row.Controls.Add(path, 0, 0); row.Controls.Add(browse, 1, 0); t.Controls.Add(row, 0, 3);
    var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
    install.Text = "Installa / aggiorna\r\nInstall / update"; install.Size = new Size(210, 46); install.Click += Run;
    var close = new Button { Text = "Chiudi / Close", Size = new Size(145, 46) }; close.Click += (s, e) => Close();
    actions.Controls.AddRange(new Control[] { install, close }); t.Controls.Add(actions, 0, 4);
    t.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9f), BackColor = SystemColors.ControlLightLight, Text = "NOTA IMPORTANTE\r\nProgetto amatoriale non ufficiale, non affiliato né approvato da Telltale Games o Lucasfilm. Marchi e contenuti originali appartengono ai rispettivi titolari. La patch è fornita gratuitamente, così com’è, senza garanzia di compatibilità o assenza di errori. Prima dell’installazione, conserva una copia dei salvataggi. Questa versione è stata verificata sui file, senza collaudo completo nel gioco.\r\n\r\nIMPORTANT NOTICE\r\nThis is an unofficial fan project, neither affiliated with nor endorsed by Telltale Games or Lucasfilm. Original content and trademarks belong to their respective owners. This patch is provided free of charge, as is, without any guarantee of compatibility or error-free operation. Back up your saved games before installation. This version has undergone file-level verification, without complete in-game testing." }, 0, 5);
    t.Controls.Add(new Label { Text = "Registro operazioni / Installation log", Dock = DockStyle.Fill }, 0, 6);
    output.Dock = DockStyle.Fill; output.Multiline = true; output.ReadOnly = true; output.ScrollBars = ScrollBars.Vertical; t.Controls.Add(output, 0, 7);
    var link = new LinkLabel { Text = "Grog Translations · www.grogtranslations.example", AutoSize = true, Anchor = AnchorStyles.Left }; link.LinkClicked += (s, e) => { try { Process.Start(new ProcessStartInfo("https://www.grogtranslations.example/") { UseShellExecute = true }); } catch (Exception x) { MessageBox.Show(this, "Impossibile aprire il sito / Unable to open website\r\n" + x.Message); } }; t.Controls.Add(link, 0, 8);
    Controls.Add(t);
  }
  /// <summary>
  /// Blocks closing the window while an install runs, so the swap and rollback are not cut short.
  /// </summary>
  protected override void OnFormClosing(FormClosingEventArgs e) { if (busy) e.Cancel = true; base.OnFormClosing(e); }
  async void Run(object sender, EventArgs args) {
    // The path text is read on the UI thread before the worker starts, and the inputs stay
    // disabled until the finally block.
    busy = true; install.Enabled = browse.Enabled = path.Enabled = false; output.Clear(); string selected = path.Text;
    try {
      // Refuses to proceed while a game process is running, since it may hold the archives open.
      // Each Process object is disposed as it is checked.
      foreach (var p in Process.GetProcesses()) using (p) if (p.ProcessName.StartsWith("MonkeyIsland10", StringComparison.OrdinalIgnoreCase)) throw new IOException("Chiudi i giochi prima di aggiornare la patch. / Close the games before updating the patch.");
      var data = Program.Load();
      // Engine.Install runs on the thread pool. BeginInvoke marshals each log line to the UI
      // thread without making the worker wait for it.
      var result = await Task.Run(() => Engine.Install(selected, data.Item1, data.Item2, s => BeginInvoke(new Action(() => output.AppendText(s + "\r\n"))), -1));
      output.AppendText(result);
      MessageBox.Show(this, result, "Completato / Completed", MessageBoxButtons.OK, MessageBoxIcon.Information);
    } catch (Exception e) { output.AppendText(e.Message); MessageBox.Show(this, e.Message, "Installazione non completata / Installation failed", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    finally { busy = false; install.Enabled = browse.Enabled = path.Enabled = true; }
  }
}
public static class Program {
  /// <summary>
  /// Pairs the embedded manifest with one payload per episode, read from zip entries named
  /// "&lt;episodio&gt;.ttarch". A duplicate episode number would make Dictionary.Add throw here,
  /// before Engine's own count check.
  /// </summary>
  public static Tuple<Entry[], Dictionary<int, byte[]>> Load() {
    var a = Assembly.GetExecutingAssembly(); Entry[] entries;
    using (var r = new StreamReader(a.GetManifestResourceStream("manifest.json"))) entries = new JavaScriptSerializer().Deserialize<Entry[]>(r.ReadToEnd());
    var payload = new Dictionary<int, byte[]>();
    using (var s = a.GetManifestResourceStream("payload.zip")) using (var z = new ZipArchive(s, ZipArchiveMode.Read))
      foreach (var e in entries) using (var f = z.GetEntry(e.episodio + ".ttarch").Open()) using (var m = new MemoryStream()) { f.CopyTo(m); payload.Add(e.episodio, m.ToArray()); }
    return Tuple.Create(entries, payload);
  }
  [STAThread] public static int Main(string[] args) {
    // Self-test mode runs without a window. On failure it writes the exception text to ERRORE.txt
    // in the given folder and exits with code 1.
    if (args.Length == 2 && args[0] == "--self-test") { try { SelfTest.Run(args[1]); return 0; } catch (Exception e) { File.WriteAllText(Path.Combine(args[1], "ERRORE.txt"), e.ToString()); return 1; } }
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    // Preview mode lays out the form invisibly and saves a PNG snapshot of it to the given path,
    // then exits.
    if (args.Length == 2 && args[0] == "--preview") { using (var f = new InstallerForm()) { f.Opacity = 0; f.ShowInTaskbar = false; f.Show(); Application.DoEvents(); f.PerformLayout(); using (var b = new Bitmap(f.Width, f.Height)) { f.DrawToBitmap(b, new Rectangle(0, 0, f.Width, f.Height)); b.Save(args[1], System.Drawing.Imaging.ImageFormat.Png); } } return 0; }
    Application.Run(new InstallerForm()); return 0;
  }
}
