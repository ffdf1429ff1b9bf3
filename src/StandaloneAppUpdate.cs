/*
 * Downloads, verifies and applies signed updates to a self-contained app folder, with a journal so
 * an interrupted replacement can be rolled back. CheckAsync reads a signed version record. Prepare
 * then downloads and checks the ZIP and stages it under .app-update, together with the release
 * record, the current inventory and a copy of the running executable named apply.exe. Launch
 * starts that copy, whose Helper waits for the old process, takes the per-folder mutex and runs
 * Apply or Recover. Apply backs up files, writes journal.json, replaces files and commits by
 * writing the new inventory last. Startup resumes, recovers or cleans a leftover working folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

// Self-contained update helper for the standalone DLSS-G Glass Cockpit package.

internal static class StandaloneAppUpdate {
    internal const string Product = "Standalone-DLSS-Glass-Cockpit-Refresh";
    internal const string Exe = Product + ".exe";
    internal const string Inventory = "app-files.json";
    internal const string StageName = ".app-update";
    internal const string Server = "https://downloads.example/otherdata/tools/";
    /// <summary>
    /// Feed and Archive are the only two addresses CheckUrl accepts, so every download goes to one
    /// of them.
    /// </summary>
    internal const string Feed = Server + Product + ".version.json";
    internal const string Archive = Server + Product + ".zip";
    /// <summary>
    /// Caps the downloaded archive at 64 MiB. ParseRelease rejects any release whose declared size
    /// exceeds it.
    /// </summary>
    private const long MaxZip = 64L * 1024 * 1024;
    /// <summary>
    /// Caps the running sum of declared uncompressed entry lengths during extraction at 256 MiB.
    /// </summary>
    private const long MaxExpanded = 256L * 1024 * 1024;

    /// <summary>
    /// Signed version record from the feed. The signature covers product, version, sha256 and size
    /// through ReleaseTrust.ReleaseMessage, so schema is checked separately, and keyId is passed to
    /// Verify alongside the signature.
    /// </summary>
    internal sealed class Release {
        public string signature { get; set; }
        public string keyId { get; set; }
        public int schema { get; set; }
        public string product { get; set; }
        public string version { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
    }
    /// <summary>
    /// Inventory mapping slash-separated relative paths to lowercase SHA-256 hex. It is used for
    /// app-files.json and is also read for payload.json, where only product, version and hashes are
    /// compared.
    /// </summary>
    internal sealed class Files {
        public string signature { get; set; }
        public string keyId { get; set; }
        public int schema { get; set; }
        public string product { get; set; }
        public string version { get; set; }
        public Dictionary<string, string> files { get; set; }
    }
    /// <summary>
    /// One journal row. A null before means the file is absent from the old inventory (added), and
    /// a null after means it is absent from the new one (removed).
    /// </summary>
    internal sealed class Change { public string name { get; set; } public string before { get; set; } public string after { get; set; } }
    /// <summary>
    /// Written by Apply before any app file is touched. The two inventory hashes let Recover tell a
    /// committed update (current inventory equals newInventory) from an interrupted one (equals
    /// oldInventory).
    /// </summary>
    internal sealed class Journal {
        public string oldInventory { get; set; }
        public string newInventory { get; set; }
        public List<Change> changes { get; set; }
    }
    /// <summary>
    /// Holds a mutex acquired by Enter. Dispose releases it once and nulls the field, so a second
    /// Dispose does nothing.
    /// </summary>
    internal sealed class Gate : IDisposable {
        Mutex mutex;
        internal Gate(Mutex m) { mutex = m; }
        public void Dispose() { if (mutex != null) { mutex.ReleaseMutex(); mutex.Dispose(); mutex = null; } }
    }
    /// <summary>
    /// Caps JSON at 1 MiB and nesting at 12 levels. A fresh serializer is built per call.
    /// </summary>
    static JavaScriptSerializer Serializer() { return new JavaScriptSerializer(){MaxJsonLength=1048576,RecursionLimit=12}; }
    internal static string Json(object value) { return Serializer().Serialize(value); }
    /// <summary>
    /// The file-size check runs before the read, so oversized metadata is rejected without being
    /// loaded.
    /// </summary>
    static T Read<T>(string path) { Require(new FileInfo(path).Length <= 1048576, "Update metadata is too large."); return Serializer().Deserialize<T>(File.ReadAllText(path)); }
    /// <summary>
    /// Every validation failure surfaces as InvalidDataException, which CheckForUpdateAsync reports
    /// as a verification failure rather than as an unavailable update.
    /// </summary>
    static void Require(bool ok, string message) { if (!ok) throw new InvalidDataException(message); }
    /// <summary>
    /// Produces 64 lowercase hex characters with no dashes, the exact form IsHash accepts and
    /// inventories store.
    /// </summary>
    internal static string Hash(byte[] bytes) { using (SHA256 s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
    internal static string HashFile(string path) { using (FileStream f=File.OpenRead(path)) using (SHA256 s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant(); }
    static bool IsHash(string s) { return s != null && Regex.IsMatch(s, "\\A[0-9a-f]{64}\\z"); }
    internal static Version ParseVersion(string s) { Require(s != null && Regex.IsMatch(s, "\\A(0|[1-9][0-9]{0,4})\\.(0|[1-9][0-9]{0,4})\\.(0|[1-9][0-9]{0,4})\\z"), "Invalid release version."); var v=new Version(s); return new Version(v.Major,v.Minor,v.Build,0); }
    /// <summary>
    /// Checks shape before the signature: size cap, schema 1, product name, hash format, size
    /// within MaxZip and version syntax. It then verifies the signature over those fields.
    /// </summary>
    internal static Release ParseRelease(byte[] bytes) {
        Require(bytes.Length <= 65536, "Version file is too large.");
        Release r = Serializer().Deserialize<Release>(Encoding.UTF8.GetString(bytes));
        Require(r != null && r.schema == 1 && r.product == Product && IsHash(r.sha256) && r.size > 0 && r.size <= MaxZip, "Invalid standalone version file.");
        ParseVersion(r.version);
        VerifyRelease(r);
        return r;
    }
    static void VerifyRelease(Release r) { ReleaseTrust.Verify(ReleaseTrust.ReleaseMessage(r.product,r.version,r.sha256,r.size), r.signature, r.keyId); }
    /// <summary>
    /// Exact string comparison against the two fixed addresses, so any other host, path or query is
    /// refused before a request is made.
    /// </summary>
    internal static void CheckUrl(Uri url) { Require(url.AbsoluteUri==Feed || url.AbsoluteUri==Archive, "Unexpected update address."); }
    internal static byte[] Download(Uri url, long limit) {
        CheckUrl(url);
        // OR-ing in TLS 1.2 keeps any protocols already enabled for the process.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // Redirects are disabled so the response must come from the checked address, and caching
        // is bypassed so a stale feed is not reused.
        HttpWebRequest r=(HttpWebRequest)WebRequest.Create(url); r.AllowAutoRedirect=false; r.Timeout=8000; r.ReadWriteTimeout=8000; r.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore); r.UserAgent=Product+"/"+ProductVersion.Value;
        using (HttpWebResponse resp=(HttpWebResponse)r.GetResponse()) {
            // ContentLength is -1 when the server sends no length, which passes this check. In
            // that case the read loop below enforces the limit.
            Require(resp.StatusCode==HttpStatusCode.OK && resp.ContentLength<=limit, "Update server did not return a valid file.");
            using (Stream stream=resp.GetResponseStream()) using (MemoryStream ms=new MemoryStream()) {
                Stopwatch watch=Stopwatch.StartNew(); byte[] buffer=new byte[65536]; int n;
                // Each chunk is checked before it is written, so the buffer never grows past
                // limit. The whole transfer is abandoned after 60 seconds even if every read stays
                // under its 8-second timeout.
                while((n=stream.Read(buffer,0,buffer.Length))>0) { Require(ms.Length+n<=limit && watch.Elapsed.TotalSeconds<60, "Update download exceeded its limit."); ms.Write(buffer,0,n); }
                return ms.ToArray();
            }
        }
    }
    /// <summary>
    /// Rejects UNC paths, and any existing component from the full path up to its drive root that
    /// is a reparse point such as a symbolic link or junction. Components that don't exist yet are
    /// skipped.
    /// </summary>
    static void NoLinks(string path) {
        path=Path.GetFullPath(path);
        Require(!path.StartsWith("\\\\"), "Use a local app folder.");
        for (string cur=path; !String.IsNullOrEmpty(cur); cur=Path.GetDirectoryName(cur)) if (File.Exists(cur)||Directory.Exists(cur)) Require((File.GetAttributes(cur)&FileAttributes.ReparsePoint)==0, "Linked update paths are not supported.");
    }
    internal static string SafePath(string root, string name) {
        // Names use forward slashes only. A backslash or rooted name is refused outright, so '/'
        // is the only separator the checks below split on.
        Require(!String.IsNullOrEmpty(name) && name.Length<=220 && !name.Contains("\\") && !Path.IsPathRooted(name), "Invalid update filename.");
        foreach (string p in name.Split('/')) {
            // Each segment must be non-empty and not . or .., must not end in a space or dot
            // (Windows strips those), and must contain no invalid filename characters.
            Require(p.Length>0 && p!="." && p!=".." && p.TrimEnd(' ','.')==p && p.IndexOfAny(Path.GetInvalidFileNameChars())<0, "Unsafe update filename.");
            // Tests the part before the first dot, so "nul.txt" is refused as well as "NUL".
            Require(!Regex.IsMatch(p.Split('.')[0], "\\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\\z", RegexOptions.IgnoreCase), "Reserved update filename.");
        }
        // The first segment may not be the working folder name, so neither an archive nor an
        // inventory can write into .app-update itself.
        Require(!name.Split('/')[0].Equals(StageName,StringComparison.OrdinalIgnoreCase), "Update archive uses its working folder.");
        string full=Path.GetFullPath(Path.Combine(root,name.Replace('/',Path.DirectorySeparatorChar)));
        // The trailing separator keeps "C:\App2\x" from passing as inside "C:\App".
        Require(full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase), "Update path leaves the app folder.");
        NoLinks(root);
        // Checks the root and then each growing prefix of the name, for example root, root\a,
        // root\a\b.txt, so a link anywhere along the way is refused.
        string cur=root; foreach(string p in name.Split('/')){cur=Path.Combine(cur,p);NoLinks(cur);}
        return full;
    }
    /// <summary>
    /// Returns root\.app-update after checking that neither it nor the root is a link. It does not
    /// create the folder.
    /// </summary>
    static string Stage(string root) { NoLinks(root); string s=Path.Combine(root,StageName); NoLinks(s); return s; }
    /// <summary>
    /// The owner text ties a working folder to this product and this exact root, upper-cased. A
    /// folder moved or copied from another location therefore fails CheckStage.
    /// </summary>
    static string Owner(string root) { return Product + "\n" + Path.GetFullPath(root).TrimEnd('\\').ToUpperInvariant(); }
    static void CheckTree(string path) { NoLinks(path); foreach(string e in Directory.GetFileSystemEntries(path)) { NoLinks(e); if(Directory.Exists(e)) CheckTree(e); } }
    /// <summary>
    /// Runs before any stage content is trusted or deleted. An unrecognized folder raises an error
    /// and is left in place.
    /// </summary>
    static void CheckStage(string root) { string s=Stage(root); NoLinks(Path.Combine(s,"owner")); Require(File.ReadAllText(Path.Combine(s,"owner"))==Owner(root), "Unrecognized update working folder; preserved."); CheckTree(s); }
    internal static Gate Enter(string root) {
        // Derives a 32-hex-character mutex name from the normalized root. App copies in different
        // folders don't block each other, but windows on the same folder do.
        string id=Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd('\\').ToUpperInvariant())).Substring(0,32);
        Mutex m=new Mutex(false,@"Local\StandaloneGlassApp."+id); bool owned=false;
        // WaitOne(0) does not block. An abandoned mutex left by a process that exited is still
        // taken as owned.
        try { owned=m.WaitOne(0); } catch(AbandonedMutexException) { owned=true; }
        // Returns null when another process holds the gate, so callers must check for null.
        if(!owned) { m.Dispose(); return null; } return new Gate(m);
    }
    /// <summary>
    /// Validates the signed inventory at root: shape and size, signature, version, a safe unique
    /// path and hash format for each entry, then the required package files. With verify set, each
    /// listed file must also exist with a matching hash.
    /// </summary>
    internal static Files ReadInventory(string root, bool verify) {
        Files inv=Read<Files>(SafePath(root,Inventory));
        Require(inv!=null && inv.schema==1 && inv.product==Product && inv.files!=null && inv.files.Count>0 && inv.files.Count<1000, "Invalid standalone app inventory.");
        ReleaseTrust.Verify(ReleaseTrust.InventoryMessage(inv.product,inv.version,inv.files), inv.signature, inv.keyId);
        ParseVersion(inv.version);
        // Case-insensitive, so two keys differing only in case, which would map to one Windows
        // file, are refused.
        HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The inventory must not list itself. Prepare's file count adds one to account for it.
        foreach(var e in inv.files) { string p=SafePath(root,e.Key); Require(!e.Key.Equals(Inventory,StringComparison.OrdinalIgnoreCase) && seen.Add(e.Key) && IsHash(e.Value), "Invalid inventory entry."); if(verify) Require(File.Exists(p)&&HashFile(p)==e.Value, "App file changed or missing: "+e.Key+". Extract a fresh ZIP to update."); }
        foreach(string r in new string[]{Exe,"VERSION","payload.json","Install.ps1","InstallCore.ps1","Update.ps1","Resolve-MSFS.ps1","dxgi.dll","StandaloneGlassGraphics.dll","StandaloneGlass.ini"}) Require(inv.files.ContainsKey(r), "Incomplete standalone package: "+r);
        return inv;
    }
    /// <summary>
    /// Deletes the working folder, but only after CheckStage recognizes it.
    /// </summary>
    static void Clean(string root) {
        string s=Stage(root); if(!Directory.Exists(s)) return; CheckStage(root);
        // I/O and access errors are swallowed, leaving whatever remains for a later Clean.
        try {
            string apply=Path.Combine(s,"apply.exe");
            // Opening apply.exe with FileShare.None fails while the helper is running. That throws
            // IOException and leaves the folder untouched.
            if(File.Exists(apply)) using(new FileStream(apply,FileMode.Open,FileAccess.ReadWrite,FileShare.None)) {}
            // Files go first, then folders deepest-first (longer paths sort first), then the
            // journal, finished and owner markers. The owner file goes last so a partly cleaned
            // folder is still recognized by CheckStage.
            foreach(string f in Directory.GetFiles(s,"*",SearchOption.AllDirectories)) if(f!=Path.Combine(s,"owner")&&f!=Path.Combine(s,"journal.json")&&f!=Path.Combine(s,"finished")) File.Delete(f);
            foreach(string d in Directory.GetDirectories(s,"*",SearchOption.AllDirectories).OrderByDescending(p=>p.Length)) Directory.Delete(d);
            foreach(string x in new string[]{"journal.json","finished","owner"}) if(File.Exists(Path.Combine(s,x))) File.Delete(Path.Combine(s,x));
            Directory.Delete(s);
        } catch(IOException) { } catch(UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Stages an update without touching app files. It returns true or throws, and on a failure
    /// after the working folder is created it cleans that folder again.
    /// </summary>
    internal static bool Prepare(string root, Release release, Func<Uri,long,byte[]> get) {
        VerifyRelease(release);
        Require(!File.Exists(Path.Combine(root,"FlightSimulator2024.exe")), "Keep the app package outside the MSFS Content folder.");
        Files old=ReadInventory(root,true);
        // Compares against the installed inventory's version, not the running executable's.
        Require(ParseVersion(release.version)>ParseVersion(old.version), "Update is not newer than this package.");
        byte[] zip=get(new Uri(Archive), release.size);
        // The ZIP must match both the signed size and the signed SHA-256 before it is opened.
        Require(zip.LongLength==release.size && Hash(zip)==release.sha256, "Update checksum mismatch; current version kept.");
        string stage=Stage(root);
        // A leftover folder is cleaned first. If Clean could not remove it, for example while
        // apply.exe is running, this update is refused.
        if(Directory.Exists(stage)){Clean(root);Require(!Directory.Exists(stage), "An updater is still finishing. Try next launch.");}
        // The owner marker is written before anything else, so a failure below can still be
        // cleaned through CheckStage.
        Directory.CreateDirectory(stage); File.WriteAllText(Path.Combine(stage,"owner"),Owner(root));
        try {
            string dest=Path.Combine(stage,"new"); Directory.CreateDirectory(dest);
            using(MemoryStream ms=new MemoryStream(zip)) using(ZipArchive arch=new ZipArchive(ms,ZipArchiveMode.Read)) {
                long expandedTotal=0; HashSet<string> names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Require(arch.Entries.Count<1000,"Too many update files.");
                foreach(ZipArchiveEntry e in arch.Entries) {
                    // Explicit directory entries are refused. Folders are created only from file
                    // paths.
                    Require(!e.FullName.EndsWith("/"), "Unexpected directory entry in release ZIP.");
                    string p=SafePath(dest,e.FullName);
                    Require(names.Add(e.FullName),"Duplicate update filename.");
                    // The upper 16 bits hold the Unix mode, where type 0xA000 marks a symbolic
                    // link. 0x400 in the low bits is the Windows reparse-point attribute.
                    Require((e.ExternalAttributes>>16 & 0xF000)!=0xA000 && (e.ExternalAttributes&0x400)==0,"Linked ZIP entries are not supported.");
                    // Written as a subtraction so the running total can't overflow. With 200 MiB
                    // already counted, an entry may declare at most 56 MiB.
                    Require(e.Length>=0 && e.Length<=MaxExpanded-expandedTotal,"Expanded update exceeds its limit.");
                    expandedTotal+=e.Length;
                    Directory.CreateDirectory(Path.GetDirectoryName(p));
                    // Bytes actually read must equal the declared length: more fails mid-copy and
                    // fewer fails afterwards. CreateNew also refuses to overwrite an existing
                    // file.
                    using(Stream input=e.Open(), output=new FileStream(p,FileMode.CreateNew)) { byte[] buf=new byte[65536]; int n; long copied=0; while((n=input.Read(buf,0,buf.Length))>0){copied+=n;Require(copied<=e.Length,"Invalid ZIP length.");output.Write(buf,0,n);} Require(copied==e.Length,"Truncated ZIP entry."); }
                }
            }
            // Verifies every extracted file against the new signed inventory and requires the same
            // version as the signed release.
            Files inv=ReadInventory(dest,true); Require(inv.version==release.version, "ZIP and version file disagree.");
            // The inventory excludes itself, so a package listing 40 files must extract exactly
            // 41.
            Require(Directory.GetFiles(dest,"*",SearchOption.AllDirectories).Length==inv.files.Count+1, "ZIP contains unlisted files.");
            Require(File.ReadAllText(Path.Combine(dest,"VERSION")).Trim()==release.version, "Package version mismatch.");
            Require(new Version(FileVersionInfo.GetVersionInfo(Path.Combine(dest,Exe)).FileVersion)==ParseVersion(release.version), "Executable version mismatch.");
            Files payload=Read<Files>(Path.Combine(dest,"payload.json"));
            // payload.json must list exactly the files in NativeInstaller.Payload, each with the
            // same hash as in the signed inventory.
            Require(payload.product==Product && payload.version==release.version && payload.files!=null && payload.files.Count==NativeInstaller.Payload.Length, "Wrong simulator payload.");
            foreach(string f in NativeInstaller.Payload) Require(payload.files.ContainsKey(f)&&payload.files[f]==inv.files[f], "Simulator payload hash mismatch.");
            // A file that is new in this release may only land where nothing yet exists in the app
            // folder.
            foreach(string rel in inv.files.Keys) { string p=SafePath(root,rel); Require(old.files.ContainsKey(rel)||(!File.Exists(p)&&!Directory.Exists(p)), "Update would replace unrelated data: "+rel); }
            // Saves what the helper needs: the release record, the current signed inventory (used
            // by VerifyHelper and Recover), and a copy of the running executable to act as
            // apply.exe.
            File.WriteAllText(Path.Combine(stage,"release.json"),Json(release));
            File.Copy(Path.Combine(root,Inventory),Path.Combine(stage,"source-inventory.json"));
            File.Copy(Path.Combine(root,Exe),Path.Combine(stage,"apply.exe"));
            return true;
        } catch { Clean(root); throw; }
    }
    /// <summary>
    /// Updates are skipped when the process is elevated, so files are written with the user's own
    /// rights.
    /// </summary>
    internal static async Task<bool> CheckAsync(string root, Action<string> status, Func<bool> canRestart) {
        if(new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) { status("Open the app normally (not as administrator) for automatic updates."); return false; }
        return await CheckForUpdateAsync(root,status,canRestart,Download,()=>Launch(root,false));
    }
    /// <summary>
    /// Takes the downloader and launcher as parameters, and CheckAsync passes Download and Launch.
    /// Returns true only when launch was called.
    /// </summary>
    internal static async Task<bool> CheckForUpdateAsync(string root, Action<string> status, Func<bool> canRestart, Func<Uri,long,byte[]> get, Action launch) {
        try {
            status("Checking for app updates...");
            // Network and parsing run off the calling thread. The feed is capped at 64 KiB,
            // matching ParseRelease's limit.
            Release r = await Task.Run(()=>ParseRelease(get(new Uri(Feed),65536)));
            // Compares with the running build's version. For example, release 1.4.0 against a
            // running 1.4.0 counts as up to date.
            if(ParseVersion(r.version)<=ParseVersion(ProductVersion.Value)) { status("App is up to date."); return false; }
            status("Downloading app v"+r.version+"...");
            await Task.Run(()=>Prepare(root,r,get));
            // When canRestart returns false, the staged folder stays, and Startup applies it on a
            // later launch.
            if(!canRestart()) { status("Update downloaded. Reopen the app to finish."); return false; }
            status("Updating app and reopening..."); launch(); return true;
        } catch(InvalidDataException) { status("Update verification failed; current version kept. See About for help."); return false; }
        catch(Exception) { status("App update unavailable; current version kept. Checks again next launch."); return false; }
    }
    /// <summary>
    /// Copies to a temp file in the working folder, checks its hash, then swaps it in with
    /// File.Replace or File.Move. The temp file sits under the same root, so both calls stay on one
    /// volume.
    /// </summary>
    static void AtomicCopy(string source, string destination, string temp, string expected) {
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        // A temp file left by an earlier attempt is removed first, because File.Copy won't
        // overwrite it.
        if(File.Exists(temp)) File.Delete(temp);
        File.Copy(source,temp); Require(HashFile(temp)==expected, "Update copy changed; replacement stopped.");
        if(File.Exists(destination)) File.Replace(temp,destination,null); else File.Move(temp,destination);
    }
    /// <summary>
    /// Rolls back an interrupted Apply using the journal and the old backups. It only cleans up
    /// when the update already committed or no journal exists.
    /// </summary>
    internal static void Recover(string root) {
        string s=Stage(root); CheckStage(root);
        string journal=Path.Combine(s,"journal.json"); if(!File.Exists(journal)) { Clean(root); return; }
        Journal j=Read<Journal>(journal); Require(j!=null && IsHash(j.oldInventory) && IsHash(j.newInventory) && j.changes!=null, "Invalid app recovery record.");
        string currentInv=SafePath(root,Inventory);
        // The saved source inventory must carry a valid signature and hash to oldInventory, and
        // the staged new one must hash to newInventory, so the journal can't be paired with other
        // inventories.
        Files oldInv=Read<Files>(Path.Combine(s,"source-inventory.json")); ReleaseTrust.Verify(ReleaseTrust.InventoryMessage(oldInv.product,oldInv.version,oldInv.files), oldInv.signature, oldInv.keyId); Require(HashFile(Path.Combine(s,"source-inventory.json"))==j.oldInventory, "Recovery origin changed.");
        Files newInv=ReadInventory(Path.Combine(s,"new"),false); Require(HashFile(Path.Combine(s,"new",Inventory))==j.newInventory, "Recovery destination changed.");
        var expectedChanged = new HashSet<string>(oldInv.files.Keys, StringComparer.OrdinalIgnoreCase);
        expectedChanged.UnionWith(newInv.files.Keys);
        // Each name in either inventory must appear exactly once with matching before and after
        // hashes. Remove returns false on a duplicate or unknown name.
        Require(j.changes.Count==expectedChanged.Count, "Recovery entry count changed.");
        foreach(Change c in j.changes) { string before=null, after=null; oldInv.files.TryGetValue(c.name,out before); newInv.files.TryGetValue(c.name,out after); Require(expectedChanged.Remove(c.name) && c.before==before && c.after==after, "Recovery record does not match signed inventories."); }
        // Apply writes the inventory last, so matching newInventory means every file was already
        // replaced.
        if(File.Exists(currentInv) && HashFile(currentInv)==j.newInventory) { Clean(root); return; }
        // Any other inventory content stops recovery and keeps the working folder.
        Require(File.Exists(currentInv)&&HashFile(currentInv)==j.oldInventory, "App inventory changed; recovery files preserved.");
        HashSet<string> changed=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // This first pass only checks. Each file must be at its before or after hash, and a backup
        // is verified whenever the file is not already at before. Nothing is restored unless every
        // entry passes.
        foreach(Change c in j.changes) { string p=SafePath(root,c.name); Require(changed.Add(c.name) && !c.name.Equals(Inventory,StringComparison.OrdinalIgnoreCase) && (c.before==null||IsHash(c.before)) && (c.after==null||IsHash(c.after)), "Invalid recovery entry."); string cur=File.Exists(p)?HashFile(p):null; Require(cur==c.before||cur==c.after, "Changed app file preserved during recovery: "+c.name); if(c.before!=null && cur!=c.before) Require(HashFile(SafePath(Path.Combine(s,"old"),c.name))==c.before, "Damaged app recovery copy."); }
        // Files already at before are left alone. Added files (before null) are deleted, and the
        // rest are restored from old\ through AtomicCopy.
        foreach(Change c in j.changes) { string p=SafePath(root,c.name); if(!(File.Exists(p)&&HashFile(p)==c.before)) { if(c.before==null){if(File.Exists(p))File.Delete(p);} else AtomicCopy(SafePath(Path.Combine(s,"old"),c.name),p,Path.Combine(s,"restore.tmp"),c.before); } }
        // The finished marker lets Startup discard the folder if Clean can't complete.
        File.WriteAllText(Path.Combine(s,"finished"),"recovered"); Clean(root);
    }
    /// <summary>
    /// afterWrite receives the count of files changed so far after each one, then -1 once the new
    /// inventory is committed.
    /// </summary>
    internal static void Apply(string root, Action<int> afterWrite) {
        string s=Stage(root); CheckStage(root);
        // A journal means an earlier Apply got past the backup step, so only Recover may proceed.
        Require(!File.Exists(Path.Combine(s,"journal.json")), "Recover the interrupted update first.");
        Release release=Read<Release>(Path.Combine(s,"release.json")); Files current=ReadInventory(root,true); Files next=ReadInventory(Path.Combine(s,"new"),true);
        VerifyRelease(release); Require(release.version==next.version && ParseVersion(next.version)>ParseVersion(current.version), "Staged version mismatch.");
        Journal j=new Journal(){oldInventory=HashFile(Path.Combine(root,Inventory)),newInventory=HashFile(Path.Combine(s,"new",Inventory)),changes=new List<Change>()};
        HashSet<string> all=new HashSet<string>(current.files.Keys,StringComparer.OrdinalIgnoreCase); all.UnionWith(next.files.Keys);
        // Sorted case-insensitively, so the journal order and the replacement order are
        // deterministic.
        foreach(string rel in all.OrderBy(n=>n,StringComparer.OrdinalIgnoreCase)) {
            string before=null,after=null; current.files.TryGetValue(rel,out before); next.files.TryGetValue(rel,out after);
            // Records a row for every name in either inventory, unchanged files included, and
            // backs up each old file to old\ with its hash checked.
            string p=SafePath(root,rel); Require(before!=null||(!File.Exists(p)&&!Directory.Exists(p)), "New file conflicts with unrelated app data."); j.changes.Add(new Change(){name=rel,before=before,after=after});
            if(before!=null) { string o=SafePath(Path.Combine(s,"old"),rel); Directory.CreateDirectory(Path.GetDirectoryName(o)); File.Copy(p,o); Require(HashFile(o)==before,"App changed during staging."); }
        }
        // The journal is written under a temp name and then moved, so journal.json is either
        // absent or complete. No app file changes before this point.
        File.WriteAllText(Path.Combine(s,"journal.tmp"),Json(j)); File.Move(Path.Combine(s,"journal.tmp"),Path.Combine(s,"journal.json"));
        // Any failure inside runs Recover and then rethrows, so the caller still sees the error.
        try {
            int done=0;
            // Each file is re-hashed just before replacement. A mismatch throws into Recover,
            // which restores anything already written.
            foreach(Change c in j.changes) { string p=SafePath(root,c.name); Require((File.Exists(p)?HashFile(p):null)==c.before, "App changed during update."); if(c.after==null) File.Delete(p); else AtomicCopy(SafePath(Path.Combine(s,"new"),c.name),p,Path.Combine(s,"replace.tmp"),c.after); if(afterWrite!=null) afterWrite(++done); }
            Require(HashFile(Path.Combine(root,Inventory))==j.oldInventory, "App inventory changed during update.");
            // Writing the new inventory is the commit point that Recover and Startup test.
            AtomicCopy(Path.Combine(s,"new",Inventory),Path.Combine(root,Inventory),Path.Combine(s,"commit.tmp"),j.newInventory);
            if(afterWrite!=null) afterWrite(-1);
        } catch { Recover(root); throw; }
        File.WriteAllText(Path.Combine(s,"finished"),"committed"); Clean(root);
    }
    /// <summary>
    /// Starts apply.exe from the working folder with the mode, this process's id and its UTC start
    /// ticks, then returns without waiting. Helper waits for this process to exit.
    /// </summary>
    internal static void Launch(string root, bool recover) {
        CheckStage(root); Process current=Process.GetCurrentProcess(); string helper=Path.Combine(Stage(root),"apply.exe");
        Require(File.Exists(helper), "Update helper is missing. Extract a fresh package.");
        // Only a helper whose hash matches the executable in the signed source inventory is
        // started.
        VerifyHelper(root,helper);
        ProcessStartInfo psi=new ProcessStartInfo(helper, (recover?"--recover-app-update ":"--apply-app-update ")+current.Id+" "+current.StartTime.ToUniversalTime().Ticks);
        psi.UseShellExecute=false; psi.CreateNoWindow=true; psi.WorkingDirectory=root; Process.Start(psi);
    }
    /// <summary>
    /// Runs at launch and returns true only after starting the helper.
    /// </summary>
    internal static bool Startup(string root) {
        if(new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) return false;
        if(!Directory.Exists(Stage(root))) return false; CheckStage(root);
        string journal=Path.Combine(Stage(root),"journal.json");
        // A finished marker means the last run completed or was abandoned, so the folder is only
        // cleaned.
        if(File.Exists(Path.Combine(Stage(root),"finished"))) { Clean(root); return false; }
        // With a journal, recovery runs unless the inventory already matches the new one. In that
        // case control falls through to Clean.
        if(File.Exists(journal)) { Journal j=Read<Journal>(journal); if(HashFile(SafePath(root,Inventory))!=j.newInventory) { Launch(root,true); return true; } }
        else if(File.Exists(Path.Combine(Stage(root),"release.json"))&&File.Exists(Path.Combine(Stage(root),"apply.exe"))) {
            // A staged update is applied only if it is still newer than the installed inventory.
            // Otherwise it is discarded by Clean below.
            Release r=Read<Release>(Path.Combine(Stage(root),"release.json")); VerifyRelease(r); Files cur=ReadInventory(root,true);
            if(ParseVersion(r.version)>ParseVersion(cur.version)) { Launch(root,false); return true; }
        }
        Clean(root); return false;
    }
    /// <summary>
    /// Entry point for apply.exe, expecting a mode, a process id and start ticks. It must run from
    /// inside .app-update, and the parent of that folder is taken as the app root.
    /// </summary>
    internal static int Helper(string[] args) {
        Require(!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator), "Run automatic updates without administrator rights.");
        Require(args.Length==3, "Invalid updater arguments.");
        string helperDir=AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        Require(Path.GetFileName(helperDir)==StageName, "Run the app normally to update it.");
        string root=Directory.GetParent(helperDir).FullName; CheckStage(root);
        VerifyHelper(root,Path.Combine(helperDir,"apply.exe"));
        int pid=int.Parse(args[1]); long ticks=long.Parse(args[2]);
        // Matching start ticks as well as the id avoids waiting on an unrelated process that
        // reused the id. A process that already exited throws ArgumentException, which is ignored.
        try { using(Process p=Process.GetProcessById(pid)) { if(p.StartTime.ToUniversalTime().Ticks==ticks) Require(p.WaitForExit(30000),"Close the previous app window to finish updating."); } }
        catch(ArgumentException) { }
        // helperDir is the working folder. On failure without a journal, a finished marker is
        // written so the next Startup discards the staged update instead of launching it again.
        using(Gate g=Enter(root)) { Require(g!=null,"Another app window is open; update postponed."); try { if(args[0]=="--recover-app-update") Recover(root); else Apply(root,null); } catch { if(Directory.Exists(helperDir)&&!File.Exists(Path.Combine(helperDir,"journal.json"))) File.WriteAllText(Path.Combine(helperDir,"finished"),"not applied"); throw; } }
        // Restarts the app from the root after Apply or Recover returns.
        Process.Start(new ProcessStartInfo(Path.Combine(root,Exe)){UseShellExecute=false,WorkingDirectory=root}); return 0;
    }
    /// <summary>
    /// Re-reads and re-verifies the saved source inventory on every call, then compares the
    /// helper's hash to that inventory's entry for the main executable.
    /// </summary>
    static void VerifyHelper(string root, string helper) { Files origin=Read<Files>(Path.Combine(Stage(root),"source-inventory.json")); Require(origin!=null && origin.product==Product && origin.schema==1, "Invalid updater origin."); ReleaseTrust.Verify(ReleaseTrust.InventoryMessage(origin.product,origin.version,origin.files), origin.signature, origin.keyId); Require(origin.files.ContainsKey(Exe)&&HashFile(helper)==origin.files[Exe], "Updater helper changed; replacement stopped."); }
}
