/*
 * Runs the app self-update against a local folder that stands in for a download server. Publish
 * writes a signed version file and a flat release ZIP into that folder. Get serves files from it
 * by name after CheckUrl accepts the URL. Check runs CheckForUpdateAsync, collecting status texts
 * and recording the launch instead of starting a process. Each test starts from a freshly built
 * and signed 0.1.10 app folder. The tests cover staging, an up-to-date release, rejected releases,
 * committing with Apply, rollback of an interrupted Apply, and Recover refusing a forged journal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Xunit;

public class AppUpdateTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own app folder, server
    /// folder and stage path.
    /// </summary>
    readonly string root=Release.Package("0.1.10"), server=WindowTests.Folder(), stage;
    readonly List<string> texts=new List<string>(); bool launched;

    public AppUpdateTests()
    {
        // notes.txt is in the installed inventory only, so an update deletes it.
        File.WriteAllText(Path.Combine(root,"notes.txt"),"old notes"); Release.Inventory(root,"0.1.10");
        // The stage folder lives inside the app folder. A successful Apply or a rollback must
        // remove it.
        stage=Path.Combine(root,StandaloneAppUpdate.StageName);
    }
    /// <summary>Puts a signed version file and release ZIP where Get serves them from; returns the release's package.</summary>
    string Publish(string version,Action<StandaloneAppUpdate.Release> edit=null)
    {
        // The packaged exe holds the test assembly's bytes instead of the placeholder text that
        // Package writes by default.
        string package=Release.Package(version,File.ReadAllBytes(typeof(AppUpdateTests).Assembly.Location)), zip=Path.Combine(server,StandaloneAppUpdate.Product+".zip");
        using(ZipArchive archive=ZipFile.Open(zip,ZipArchiveMode.Create)) foreach(string file in Directory.GetFiles(package)) archive.CreateEntryFromFile(file,Path.GetFileName(file));
        // Hash and size are taken from the ZIP just written. edit runs before signing, so a
        // changed field is still properly signed; for example, 64 'a' characters as sha256 pass
        // the signature and then fail against the downloaded ZIP.
        var release=new StandaloneAppUpdate.Release{schema=1,product=StandaloneAppUpdate.Product,version=version,sha256=Release.Hash(zip),size=new FileInfo(zip).Length,keyId=Release.KeyId};
        if(edit!=null) edit(release);
        release.signature=Release.Sign(ReleaseTrust.ReleaseMessage(release.product,release.version,release.sha256,release.size));
        File.WriteAllText(Path.Combine(server,StandaloneAppUpdate.Product+".version.json"),StandaloneAppUpdate.Json(release));
        return package;
    }
    /// <summary>
    /// The size limit is ignored here, but CheckUrl still runs on every requested URL.
    /// </summary>
    byte[] Get(Uri url,long limit) { StandaloneAppUpdate.CheckUrl(url); return File.ReadAllBytes(Path.Combine(server,Path.GetFileName(url.LocalPath))); }
    /// <summary>
    /// The ()=&gt;true callback reports the app as never busy. The launch callback only sets a
    /// flag.
    /// </summary>
    async Task<bool> Check() { return await StandaloneAppUpdate.CheckForUpdateAsync(root,texts.Add,()=>true,Get,()=>launched=true); }

    [Fact]
    public async Task NewerReleaseIsVerifiedStagedAndLaunched()
    {
        Publish("0.1.11");
        Assert.True(await Check());
        Assert.Equal(new[]{"Checking for app updates...","Downloading app v0.1.11...","Updating app and reopening..."},texts);
        Assert.True(launched);
        // A staged update holds the new exe and inventory under new/, plus release.json,
        // source-inventory.json and apply.exe.
        foreach(string file in new[]{"new/"+StandaloneAppUpdate.Exe,"new/"+StandaloneAppUpdate.Inventory,"release.json","source-inventory.json","apply.exe"}) Assert.True(File.Exists(Path.Combine(stage,file)),file);
    }

    [Fact]
    public async Task ReleaseNotNewerIsUpToDate()
    {
        Publish("0.1.10");
        Assert.False(await Check());
        Assert.Equal("App is up to date.",texts[texts.Count-1]);
    }

    [Fact]
    public async Task ReleasesThatFailVerificationLeaveNoStage()
    {
        Publish("0.1.11",release=>release.sha256=new string('a',64));
        Assert.False(await Check());
        // The version inside the signed JSON is edited without signing again, so the second check
        // is rejected before it downloads anything; the expected texts below have no second
        // "Downloading" line.
        File.WriteAllText(Path.Combine(server,StandaloneAppUpdate.Product+".version.json"),File.ReadAllText(Path.Combine(server,StandaloneAppUpdate.Product+".version.json")).Replace("0.1.11","0.1.12"));
        Assert.False(await Check());
        Assert.Equal(new[]{"Checking for app updates...","Downloading app v0.1.11...","Update verification failed; current version kept. See About for help.","Checking for app updates...","Update verification failed; current version kept. See About for help."},texts);
        Assert.False(launched);
        Assert.False(Directory.Exists(stage));
    }

    [Fact]
    public async Task ApplyReplacesTheAppFilesAndCommits()
    {
        string package=Publish("0.1.11");
        await Check();
        StandaloneAppUpdate.Apply(root,null);
        // The snapshots match only if every app file now equals the 0.1.11 package, notes.txt has
        // been deleted and the stage folder has been removed.
        Assert.Equal(Release.Snapshot(package),Release.Snapshot(root));
        Assert.False(Directory.Exists(stage));
    }

    [Fact]
    public async Task ApplyInterruptedPartWayRecoversTheOldFiles()
    {
        var before=Release.Snapshot(root);
        Publish("0.1.11");
        await Check();
        // The hook gets the count of files already handled. Throwing at 3 stops Apply part way;
        // Apply rethrows the exception, and the snapshot shows both the old files and the absence
        // of a stage folder.
        Assert.Throws<TimeoutException>(()=>StandaloneAppUpdate.Apply(root,done=>{ if(done==3) throw new TimeoutException(); }));
        Assert.Equal(before,Release.Snapshot(root));
    }

    [Fact]
    public async Task RecoverRefusesAJournalThatDoesNotMatchTheInventories()
    {
        Publish("0.1.11");
        await Check();
        // The journal names the real hashes of both inventories, but its change list uses made-up
        // before and after hashes, so it disagrees with what those inventories sign.
        var journal=new StandaloneAppUpdate.Journal{oldInventory=Release.Hash(Path.Combine(stage,"source-inventory.json")),newInventory=Release.Hash(Path.Combine(stage,"new",StandaloneAppUpdate.Inventory)),changes=new List<StandaloneAppUpdate.Change>()};
        foreach(string name in new[]{StandaloneAppUpdate.Exe,"VERSION","payload.json","Install.ps1","InstallCore.ps1","Update.ps1","Resolve-MSFS.ps1","dxgi.dll","StandaloneGlassGraphics.dll","StandaloneGlass.ini","notes.txt"})
            journal.changes.Add(new StandaloneAppUpdate.Change{name=name,before=new string('b',64),after=new string('c',64)});
        File.WriteAllText(Path.Combine(stage,"journal.json"),StandaloneAppUpdate.Json(journal));
        Assert.Equal("Recovery record does not match signed inventories.",Assert.Throws<InvalidDataException>(()=>StandaloneAppUpdate.Recover(root)).Message);
        // After the refusal the journal and apply.exe are still present, so recovery can be tried
        // again.
        Assert.True(File.Exists(Path.Combine(stage,"journal.json")));
        Assert.True(File.Exists(Path.Combine(stage,"apply.exe")));
    }
}
