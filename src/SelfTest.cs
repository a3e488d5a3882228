/*
 * Runs a built-in end-to-end check of Engine.Install on a throwaway game tree, with the real
 * embedded payloads and made-up original archives. Three installs run in order over shared files:
 * a clean install, an install made to fail partway, and an update. Each later stage relies on the
 * files the earlier one left behind. The first failed check throws and ends the run.
 */
using System;
using System.IO;
using System.Linq;

public static class SelfTest {
  // Installs the embedded payload three times into a fresh five-episode tree inside the folder,
  // over made-up original archives, and checks each outcome from the files on disk.
  public static void Run(string folder) {
    var data = Program.Load();
    // A timestamp plus the first eight hex digits of a GUID names the test folder, so repeated
    // runs in the same folder do not collide.
    var root = Path.Combine(Path.GetFullPath(folder), "Prova-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    var entries = data.Item1.Select(e => {
      var original = Path.Combine(root, e.cartella, "Pack", e.originale);
      Directory.CreateDirectory(Path.GetDirectoryName(original));
      File.WriteAllText(original, "Archivio originale di prova / Made-up original archive " + e.episodio);
      // The entry's originale_sha256 is recomputed from the made-up archive, so it matches the
      // file on disk instead of a real game archive.
      return new Entry { episodio = e.episodio, cartella = e.cartella, file = e.file, sha256 = e.sha256, originale = e.originale, originale_sha256 = Engine.FileHash(original) };
    }).ToArray();
    Func<Entry, string> target = e => Path.Combine(root, e.cartella, "Pack", e.file);
    // The previous patch is the payload plus one trailing zero byte. It always differs from the
    // payload, so the rollback and backup checks can tell the old patch from the new one.
    Func<Entry, byte[]> previous = e => data.Item2[e.episodio].Concat(new byte[] { 0 }).ToArray();
    Action<string> log = s => { };
    Engine.Install(root, entries, data.Item2, log, -1);
    foreach (var e in entries) Check(e, "prima installazione / first install", File.ReadAllBytes(target(e)).SequenceEqual(data.Item2[e.episodio]));
    foreach (var e in entries) File.WriteAllBytes(target(e), previous(e));
    // With five entries, middle is 5 / 2 = 2, so the simulated failure is requested at index 2.
    var middle = entries.Length / 2; var simulated = false;
    // Only an IOException is caught. If no exception occurs, or its message does not start with
    // "Errore simulato", simulated stays false and the next check fails.
    try { Engine.Install(root, entries, data.Item2, log, middle); } catch (IOException x) { simulated = x.Message.StartsWith("Errore simulato"); }
    Check(entries[middle], "errore simulato / simulated failure", simulated);
    foreach (var e in entries) {
      Check(e, "ripristino / rollback", File.ReadAllBytes(target(e)).SequenceEqual(previous(e)));
      // The *.tmp search covers only each target's own folder.
      Check(e, "file temporaneo rimasto / staging file left", Directory.GetFiles(Path.GetDirectoryName(target(e)), "*.tmp").Length == 0);
    }
    // This install runs over the previous-patch files that rollback restored. Those files should
    // therefore be what lands in the backup.
    Engine.Install(root, entries, data.Item2, log, -1);
    var list = Directory.GetFiles(Path.Combine(root, "Backup-Patch-IT"), "RIPRISTINO.txt", SearchOption.AllDirectories);
    // Exactly one RIPRISTINO.txt must exist, so the first install and the failed install must not
    // have left a backup session of their own.
    Check(entries[0], "RIPRISTINO.txt", list.Length == 1);
    var restore = File.ReadAllLines(list[0]);
    foreach (var e in entries) {
      // Backups are expected in the session folder under a subfolder named by episode number,
      // keeping the target's file name.
      var backup = Path.Combine(Path.GetDirectoryName(list[0]), e.episodio.ToString(), e.file);
      Check(e, "backup", File.Exists(backup) && File.ReadAllBytes(backup).SequenceEqual(previous(e)) && restore.Contains(backup + " -> " + target(e)));
      Check(e, "aggiornamento / update", File.ReadAllBytes(target(e)).SequenceEqual(data.Item2[e.episodio]));
    }
  }
  /// <summary>
  /// A plain Exception naming the episode and the check is thrown; the entry only labels the
  /// message.
  /// </summary>
  static void Check(Entry e, string check, bool ok) {
    if (!ok) throw new Exception("Verifica fallita / Check failed: episodio / episode " + e.episodio + ", " + check);
  }
}
