/*
 * Installs, updates and uninstalls a fixed set of payload files in a simulator folder. It records
 * their hashes in a JSON receipt and keeps copies of any originals it overwrote. Run checks the
 * package against its signed inventory and takes an exclusive gate on the folder. It then finishes
 * any interrupted transaction in the current or legacy format, and builds a map from file name to
 * new bytes, where null means delete. Transaction stages old and new copies and a journal in a
 * staging folder, applies each change through Atomic, then writes a committed marker; on failure
 * it rolls back through Recover or discards the staging through Cleanup. Paths are checked by
 * Safe, and installation names by TargetPath, before files are touched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class NativeInstaller
{
    /// <summary>
    /// The only file names the installer owns. Payload.Length + 4 (here 7) bounds a transaction: a
    /// fresh install replacing all three files needs 3 files, 3 backup copies and the receipt.
    /// </summary>
    internal static readonly string[] Payload = { "dxgi.dll", "StandaloneGlassGraphics.dll", "StandaloneGlass.ini" };
    /// <summary>
    /// Receipt kept in the simulator root, mapping installed names to hashes and backed-up
    /// originals to the hashes of their saved copies.
    /// </summary>
    internal const string ReceiptName = ".StandaloneGlass-install.json";
    internal const string BackupName = ".StandaloneGlass-backup";
    /// <summary>
    /// Staging folder whose presence marks an unfinished transaction; Transaction refuses to start
    /// while it exists.
    /// </summary>
    internal const string TransactionName = ".StandaloneGlass-transaction";
    /// <summary>
    /// Limits deserialized JSON to 1 MiB and 12 levels of nesting; Read also checks the file size
    /// before reading.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1 << 20, RecursionLimit = 12 };

    /// <summary>
    /// Shape of both the installed receipt and the package's payload.json; lower-case property
    /// names match the JSON keys. CheckReceipt requires registration to be null.
    /// </summary>
    internal sealed class Receipt
    {
        public string version { get; set; }
        public Dictionary<string, string> files { get; set; }
        public Dictionary<string, string> backups { get; set; }
        public object registration { get; set; }
    }

    /// <summary>
    /// One journaled change; before and after are 64-hex-digit hashes, and null means the file is
    /// absent before or deleted after.
    /// </summary>
    internal sealed class Entry
    {
        public string name { get; set; }
        public string before { get; set; }
        public string after { get; set; }
    }

    /// <summary>
    /// owner is the full root path; Recover rejects a journal whose owner differs from the folder
    /// being recovered.
    /// </summary>
    internal sealed class Journal
    {
        public string owner { get; set; }
        public List<Entry> entries { get; set; }
    }

    internal sealed class OldEntry
    {
        public string oldHash { get; set; }
        public string newHash { get; set; }
    }

    /// <summary>
    /// Legacy journal read from the backup folder; which receipt hash is live decides whether that
    /// update had committed.
    /// </summary>
    internal sealed class OldJournal
    {
        public Dictionary<string, OldEntry> files { get; set; }
        public string oldReceiptHash { get; set; }
        public string newReceiptHash { get; set; }
    }

    /// <summary>
    /// Throws InvalidDataException; inside Transaction any such throw triggers rollback.
    /// </summary>
    private static void Need(bool b, string text)
    {
        if (!b) throw new InvalidDataException(text);
    }

    private static bool IsHash(string s)
    {
        // \A and \z anchor the whole string, so a trailing newline is rejected.
        return s != null && Regex.IsMatch(s, @"\A[0-9a-fA-F]{64}\z");
    }

    private static bool Equal(string a, string b)
    {
        // Hashes compare case-insensitively, and two nulls are equal, so a missing file matches a
        // null before or after hash.
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    private static string Digest(string p)
    {
        Safe(p);
        // Returns null for a missing file, so a null hash doubles as "absent".
        return File.Exists(p) ? StandaloneAppUpdate.HashFile(p) : null;
    }

    internal static void Safe(string path)
    {
        // Example: C:\Games\Sim\dxgi.dll checks the file, then C:\Games\Sim, C:\Games and C:\;
        // GetDirectoryName of the drive root returns null, ending the loop. Parts that do not
        // exist yet are skipped.
        string full = Path.GetFullPath(path);
        Need(!full.StartsWith(@"\\"), "Use a local disk folder, not a network/device path.");
        // Reject a linked destination or another redirection point anywhere
        // in the existing hierarchy up to the drive root.
        for (string node = full; !string.IsNullOrEmpty(node); node = Path.GetDirectoryName(node))
            if ((File.Exists(node) || Directory.Exists(node)) &&
                (File.GetAttributes(node) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Linked folders/files are not supported: " + node);
    }

    private static T Read<T>(string path)
    {
        Safe(path);
        Need(new FileInfo(path).Length <= 1 << 20, "Installation metadata is too large.");
        return Json.Deserialize<T>(File.ReadAllText(path));
    }

    private static void Write(string path, object value)
    {
        Safe(path);
        // Writes UTF-8 without a byte order mark.
        File.WriteAllText(path, Json.Serialize(value), new UTF8Encoding(false));
    }

    private static bool Owned(string n)
    {
        // Ordinal, case-sensitive match against Payload.
        return Payload.Contains(n, StringComparer.Ordinal);
    }

    private static string TargetPath(string root, string name)
    {
        // Allows only a payload name, the receipt, or BackupName + "/" + payload name. For
        // example, ".StandaloneGlass-backup/dxgi.dll" becomes
        // root\.StandaloneGlass-backup\dxgi.dll.
        Need(Owned(name) || name == ReceiptName || (name.StartsWith(BackupName + "/", StringComparison.Ordinal) && Owned(name.Substring(BackupName.Length + 1))), "Unexpected installation filename.");
        string p = Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar));
        Safe(p);
        return p;
    }

    private static void CheckReceipt(Receipt r)
    {
        Need(r != null && r.files != null && r.backups != null && r.registration == null, "Invalid standalone receipt; files preserved.");
        foreach (var pair in r.files) Need(Owned(pair.Key) && IsHash(pair.Value), "Invalid receipt file.");
        // Every backup key must also be an installed file name.
        foreach (var pair in r.backups) Need(r.files.ContainsKey(pair.Key) && IsHash(pair.Value), "Invalid original backup entry.");
    }

    /// <summary>
    /// Copies the source to a temp name, checks the copy's hash, then replaces or moves it into
    /// dest, so dest holds either its old content or the verified new content. The temp name must
    /// not exist, which is why callers delete stale temp files first.
    /// </summary>
    private static void Atomic(string source, string dest, string temp, string expected)
    {
        Safe(source); Safe(dest); Safe(temp);
        Need(!File.Exists(temp) && !Directory.Exists(temp), "Unrecognized temporary file; preserved.");
        // Creates the backup folder when its first original copy is written.
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        File.Copy(source, temp, false);
        try
        {
            Need(Equal(Digest(temp), expected), "Installation copy changed; replacement stopped.");
            if (File.Exists(dest)) File.Replace(temp, dest, null); else File.Move(temp, dest);
        }
        finally
        {
            // Removes the temp copy on both success and failure.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static void Cleanup(string root)
    {
        string t = Path.Combine(root, TransactionName);
        Safe(t);
        if (!Directory.Exists(t)) return;
        // Names Transaction may create; indexes run from 0 to Payload.Length + 3, matching the
        // largest allowed entry count.
        HashSet<string> owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "journal.json", "journal.tmp", "committed", "replace.tmp" };
        for (int i = 0; i < Payload.Length + 4; i++) { owned.Add("old-" + i); owned.Add("new-" + i); }
        foreach (string p in Directory.GetFileSystemEntries(t))
        {
            Safe(p);
            // Any other entry, including a subfolder, aborts before anything is deleted.
            Need(File.Exists(p) && owned.Contains(Path.GetFileName(p)), "Unexpected recovery file; preserved.");
        }
        foreach (string p in Directory.GetFiles(t)) File.Delete(p);
        Directory.Delete(t);
        string backup = Path.Combine(root, BackupName);
        Safe(backup);
        // Removes the backup folder only once it is empty, as after an uninstall deletes every
        // original copy.
        if (Directory.Exists(backup) && Directory.GetFileSystemEntries(backup).Length == 0) Directory.Delete(backup);
    }

    /// <summary>
    /// The first pass validates every entry before any file is touched. The second pass rolls back
    /// only if no committed marker exists; a committed transaction is just cleaned up.
    /// </summary>
    internal static void Recover(string root)
    {
        string t = Path.Combine(root, TransactionName);
        Safe(t);
        if (!Directory.Exists(t)) return;
        string j = Path.Combine(t, "journal.json");
        // A staging folder without journal.json was left before the journal was renamed into
        // place, so it is kept for manual review.
        if (!File.Exists(j)) throw new InvalidDataException("Incomplete installation staging needs review; preserve " + t);
        Journal log = Read<Journal>(j);
        Need(log != null && log.owner == Path.GetFullPath(root) && log.entries != null && log.entries.Count <= Payload.Length + 4, "Invalid recovery record.");
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool committed = File.Exists(Path.Combine(t, "committed"));
        for (int i = 0; i < log.entries.Count; i++)
        {
            Entry e = log.entries[i]; string target = TargetPath(root, e.name);
            Need(names.Add(e.name) && (e.before == null || IsHash(e.before)) && (e.after == null || IsHash(e.after)), "Invalid recovery entry.");
            string cur = Digest(target);
            // A target at neither its before nor its after hash was changed by something else, so
            // recovery stops.
            Need(Equal(cur, e.before) || Equal(cur, e.after), "Changed file preserved during recovery: " + target);
            // Before rolling back, a target not at its before state needs an intact old-i copy to
            // restore from.
            if (committed) Need(Equal(cur, e.after), "Committed installation changed; preserve recovery files.");
            else if (e.before != null && !Equal(cur, e.before)) Need(Equal(Digest(Path.Combine(t, "old-" + i)), e.before), "Original recovery copy changed.");
        }
        if (!committed)
        {
            // A replace.tmp left by an interrupted replacement is this transaction's own copy, so
            // it is removed before Atomic restores the originals through the same name.
            string temp = Path.Combine(t, "replace.tmp"); if (File.Exists(temp)) File.Delete(temp);
            // Reverse order undoes the receipt first, since Transaction applies it last.
            for (int i = log.entries.Count - 1; i >= 0; i--)
            {
                Entry e = log.entries[i]; string target = TargetPath(root, e.name);
                // Entries already at their before state are skipped, so recovery can be rerun
                // after a crash during rollback.
                if (!Equal(Digest(target), e.before))
                {
                    // A null before hash means the file did not exist, so rollback deletes it.
                    if (e.before == null) { if (File.Exists(target)) File.Delete(target); }
                    else Atomic(Path.Combine(t, "old-" + i), target, Path.Combine(t, "replace.tmp"), e.before);
                }
            }
        }
        Cleanup(root);
    }

    /// <summary>
    /// changes maps a name to new bytes, or to null for deletion. fault is called with the 1-based
    /// count after each applied entry and with -1 after the committed marker; an exception from it
    /// takes the same rollback path as a real failure.
    /// </summary>
    private static void Transaction(string root, Dictionary<string, byte[]> changes, Action<int> fault)
    {
        string t = Path.Combine(root, TransactionName); Safe(t);
        Need(!Directory.Exists(t), "Recover the previous installation first.");
        Need(changes.Count <= Payload.Length + 4, "Unexpected transaction size.");
        Directory.CreateDirectory(t);
        Journal log = new Journal { owner = Path.GetFullPath(root), entries = new List<Entry>() };
        bool changed = false;
        try
        {
            // The receipt sorts last and the rest by ordinal name; '.' sorts before letters, so
            // ".StandaloneGlass-backup/dxgi.dll" comes before "dxgi.dll", and the receipt is
            // written only after every file is in place.
            foreach (var pair in changes.OrderBy(p => p.Key == ReceiptName ? 1 : 0).ThenBy(p => p.Key, StringComparer.Ordinal))
            {
                string target = TargetPath(root, pair.Key);
                int index = log.entries.Count;
                string before = Digest(target);
                // A folder at a target name cannot be replaced.
                Need(!Directory.Exists(target), "A folder conflicts with a mod file.");
                if (before != null)
                {
                    // Saves and verifies the original so rollback can restore it.
                    File.Copy(target, Path.Combine(t, "old-" + index));
                    Need(Equal(Digest(Path.Combine(t, "old-" + index)), before), "File changed while preparing installation.");
                }
                string after = pair.Value == null ? null : StandaloneAppUpdate.Hash(pair.Value);
                if (pair.Value != null) File.WriteAllBytes(Path.Combine(t, "new-" + index), pair.Value);
                log.entries.Add(new Entry { name = pair.Key, before = before, after = after });
            }
            // The journal is written to a temp name and then renamed, so journal.json is complete
            // whenever it exists. changed is set only afterwards, because until then no target has
            // been modified and Cleanup is enough.
            Write(Path.Combine(t, "journal.tmp"), log);
            File.Move(Path.Combine(t, "journal.tmp"), Path.Combine(t, "journal.json"));
            changed = true;
            for (int i = 0; i < log.entries.Count; i++)
            {
                Entry e = log.entries[i]; string target = TargetPath(root, e.name);
                // Rechecks each target just before changing it, in case it changed after staging.
                Need(Equal(Digest(target), e.before), "File changed during installation; rolling back.");
                if (e.after == null) { if (File.Exists(target)) File.Delete(target); }
                else Atomic(Path.Combine(t, "new-" + i), target, Path.Combine(t, "replace.tmp"), e.after);
                if (fault != null) fault(i + 1);
            }
            // Once this marker exists, Recover treats the transaction as finished.
            File.WriteAllText(Path.Combine(t, "committed"), "complete");
            if (fault != null) fault(-1);
        }
        catch
        {
            // Rolls back or discards staging, then rethrows; an exception from Recover or Cleanup
            // replaces the original one.
            if (changed) Recover(root); else Cleanup(root);
            throw;
        }
        Cleanup(root);
    }

    private static void RecoverLegacy(string root)
    {
        // Finishes a transaction left in the legacy format, whose files live in the backup folder
        // under ".update-" prefixes.
        string backup = Path.Combine(root, BackupName), legacy = Path.Combine(backup, ".update.json"); Safe(legacy);
        if (!File.Exists(legacy)) return;
        OldJournal old = Read<OldJournal>(legacy);
        Need(old != null && old.files != null && old.files.Count <= Payload.Length && IsHash(old.oldReceiptHash) && IsHash(old.newReceiptHash), "Invalid legacy recovery record.");
        // The legacy update counts as committed when the live receipt matches newReceiptHash;
        // otherwise it must match oldReceiptHash.
        string receipt = TargetPath(root, ReceiptName), cur = Digest(receipt); bool committed = Equal(cur, old.newReceiptHash);
        Need(committed || Equal(cur, old.oldReceiptHash), "Legacy receipt changed; preserved.");
        foreach (var pair in old.files)
        {
            Need(Owned(pair.Key) && (pair.Value.oldHash == null || IsHash(pair.Value.oldHash)) && IsHash(pair.Value.newHash), "Invalid legacy recovery file.");
            string live = Digest(TargetPath(root, pair.Key));
            if (!committed)
            {
                // Uncommitted files may be missing or at either hash; anything else is preserved
                // and stops recovery.
                Need(live == null || Equal(live, pair.Value.oldHash) || Equal(live, pair.Value.newHash), "Changed legacy file; preserved.");
                if (pair.Value.oldHash != null && !Equal(live, pair.Value.oldHash))
                    Need(Equal(Digest(Path.Combine(backup, ".update-old-" + pair.Key)), pair.Value.oldHash), "Damaged legacy recovery copy.");
            }
        }
        if (!committed) foreach (var pair in old.files)
        {
            string target = TargetPath(root, pair.Key);
            // A restore copy left by an interrupted legacy recovery is removed before Atomic reuses
            // its name.
            string restore = Path.Combine(backup, ".update-restore-" + pair.Key); Safe(restore); if (File.Exists(restore)) File.Delete(restore);
            // Restores or deletes only files not already at their old hash.
            if (!Equal(Digest(target), pair.Value.oldHash))
            {
                if (pair.Value.oldHash == null) { if (File.Exists(target)) File.Delete(target); }
                else Atomic(Path.Combine(backup, ".update-old-" + pair.Key), target, restore, pair.Value.oldHash);
            }
        }
        // Legacy staging copies are removed whether the update had committed or was just rolled
        // back.
        foreach (var pair in old.files) foreach (string prefix in new[] { ".update-old-", ".update-new-", ".update-restore-" })
                {
                    string p = Path.Combine(backup, prefix + pair.Key); Safe(p); if (File.Exists(p)) File.Delete(p);
                }
        foreach (string name in new[] { ".update-receipt-new", ".update-receipt-old", ".update-receipt-restore", ".update.json" })
        {
            string p = Path.Combine(backup, name);
            Safe(p);
            if (File.Exists(p)) File.Delete(p);
        }
    }

    /// <summary>
    /// remove selects uninstall; replace permits overwriting existing payload files, which are then
    /// backed up. Returns a message for the user and throws to refuse.
    /// </summary>
    internal static string Run(string package, string root, bool remove, bool replace, Action<int> fault)
    {
        package = Path.GetFullPath(package);
        root = Path.GetFullPath(root);
        Safe(package);
        Safe(root);
        // The package folder must not be the simulator folder itself.
        Need(!Equal(package, root), "Keep the app outside the simulator folder.");
        // Reject only the protected WindowsApps directory segment, not every
        // occurrence of that word in the path text, which would reject a
        // normal folder named "WindowsAppsBackup" elsewhere.
        Need(!Regex.IsMatch(root, @"\\WindowsApps(\\|$)", RegexOptions.IgnoreCase), "Do not install into protected WindowsApps."); Need(File.Exists(Path.Combine(root, "FlightSimulator2024.exe")), "Choose the folder containing FlightSimulator2024.exe.");
        // Any running process with the simulator's name aborts; the loop throws on the first one.
        foreach (Process process in Process.GetProcessesByName("FlightSimulator2024"))
        {
            process.Dispose();
            throw new InvalidOperationException("Close MSFS before changing installed files.");
        }
        var expected = StandaloneAppUpdate.ReadInventory(package, false);
        // The launcher's own hash must match the signed inventory.
        Need(Equal(Digest(Path.Combine(package, StandaloneAppUpdate.Exe)), expected.files[StandaloneAppUpdate.Exe]), "Launcher does not match its signed package.");
        // A null gate means another installer holds this folder.
        using (var gate = StandaloneAppUpdate.Enter(root))
        {
            Need(gate != null, "Another installer is working on this simulator folder.");
            // Interrupted transactions are resolved before the receipt is read, so it reflects a
            // finished state.
            Recover(root); RecoverLegacy(root);
            string receiptPath = TargetPath(root, ReceiptName); Receipt old = File.Exists(receiptPath) ? Read<Receipt>(receiptPath) : null;
            if (old != null) CheckReceipt(old);
            Dictionary<string, byte[]> changes = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            if (remove)
            {
                Need(old != null, "No installation receipt was found.");
                // Each original copy must still match its recorded hash before it is used for
                // restoring.
                foreach (var pair in old.backups)
                    Need(Equal(Digest(TargetPath(root, BackupName + "/" + pair.Key)), pair.Value), "Original uninstall backup changed or missing; preserved.");
                foreach (var pair in old.files)
                {
                    string path = TargetPath(root, pair.Key), cur = Digest(path), originalHash;
                    old.backups.TryGetValue(pair.Key, out originalHash);
                    // A file at neither its installed nor its original hash is allowed only for
                    // the settings file, which is copied beside the app before removal.
                    if (cur != null && !Equal(cur, pair.Value) && !Equal(cur, originalHash))
                    {
                        Need(pair.Key == "StandaloneGlass.ini", "Installed file changed; preserved: " + path);
                        string saved = Path.Combine(package, "StandaloneGlass.saved.ini"); Safe(saved);
                        // If a different saved copy already exists, the name gets the lower-case
                        // hash, for example StandaloneGlass.saved.<hash>.ini.
                        if (File.Exists(saved) && !Equal(Digest(saved), cur)) saved = Path.Combine(package, "StandaloneGlass.saved." + cur.ToLowerInvariant() + ".ini");
                        Safe(saved);
                        if (!File.Exists(saved)) File.Copy(path, saved, false);
                        Need(Equal(Digest(saved), cur), "Settings backup changed; preserved.");
                    }
                    // Restores the original bytes from the backup copy, or deletes the file when
                    // none was backed up.
                    changes[pair.Key] = originalHash == null ? null : File.ReadAllBytes(TargetPath(root, BackupName + "/" + pair.Key));
                }
                // Backup copies and the receipt are deleted in the same transaction.
                foreach (string name in old.backups.Keys) changes[BackupName + "/" + name] = null;
                changes[ReceiptName] = null;
                Transaction(root, changes, fault);
                return "Uninstalled. Original files restored; settings backups kept beside the app.";
            }
            // Refuses while another mod's receipt is present in the simulator folder.
            Need(!File.Exists(Path.Combine(root, ".MyOwnFGVRMod-install.json")), "Uninstall the other glass/combined mod first. Both use dxgi.dll.");
            Receipt payload = Read<Receipt>(Path.Combine(package, "payload.json"));
            Need(payload != null && payload.files != null && payload.files.Count == Payload.Length && payload.version == expected.version, "Invalid simulator payload.");
            // Each package file must match payload.json, and payload.json must match the signed
            // inventory.
            foreach (string name in Payload) Need(payload.files.ContainsKey(name) && Equal(Digest(Path.Combine(package, name)), payload.files[name]) && Equal(payload.files[name], expected.files[name]), "Payload does not match the signed release: " + name);
            Receipt receipt = new Receipt { version = expected.version, files = new Dictionary<string, string>(), backups = new Dictionary<string, string>() };
            if (old != null)
            {
                foreach (string name in Payload) Need(old.files.ContainsKey(name) && File.Exists(TargetPath(root, name)), "Incomplete installation; use Uninstall to recover first.");
                // The settings file is exempt, since its contents may differ from the recorded
                // hash.
                foreach (var pair in old.files) Need(pair.Key == "StandaloneGlass.ini" || Equal(Digest(TargetPath(root, pair.Key)), pair.Value), "Installed file changed; preserved.");
                // Original backups carry over to the new receipt after being verified.
                foreach (var pair in old.backups) { Need(Equal(Digest(TargetPath(root, BackupName + "/" + pair.Key)), pair.Value), "Original backup changed; preserved."); receipt.backups.Add(pair.Key, pair.Value); }
                foreach (var pair in old.files) receipt.files.Add(pair.Key, pair.Value);
            }
            else
            {
                // A fresh install refuses to reuse a leftover backup folder.
                Need(!Directory.Exists(Path.Combine(root, BackupName)), "An old backup folder exists; preserve/recover it first.");
                foreach (string name in Payload)
                {
                    string target = TargetPath(root, name);
                    // Existing files need replace; each original is staged as a backup copy and
                    // its hash recorded.
                    if (File.Exists(target)) { Need(replace, "Existing mod files preserved. Confirm backup and replacement first."); byte[] original = File.ReadAllBytes(target); changes[BackupName + "/" + name] = original; receipt.backups[name] = StandaloneAppUpdate.Hash(original); }
                }
            }
            foreach (string name in Payload)
            {
                // On update the settings file is kept, and the receipt keeps its earlier hash.
                if (old != null && name == "StandaloneGlass.ini") continue;
                changes[name] = File.ReadAllBytes(Path.Combine(package, name));
                receipt.files[name] = payload.files[name];
                // Rehashes the bytes actually read, in case the file changed after the earlier
                // check.
                Need(Equal(StandaloneAppUpdate.Hash(changes[name]), payload.files[name]), "Payload changed while preparing installation.");
            }
            // The receipt is applied last by Transaction's ordering.
            changes[ReceiptName] = Encoding.UTF8.GetBytes(Json.Serialize(receipt));
            Transaction(root, changes, fault);
            return old == null ? "Installed. Start MSFS normally." : "Updated. Your settings and original uninstall backups were kept.";
        }
    }
}
