/*
 * Runs NativeInstaller.Run from a signed 0.1.10 package folder into a temporary target that holds
 * only an empty FlightSimulator2024.exe. Live maps a file name into the target, Run supplies
 * default arguments, and Refused expects an InvalidDataException whose message contains the given
 * text. The tests cover a first install, replacement with a backup only after confirmation, an
 * update that keeps edited settings, and an uninstall that restores originals. They also inject
 * faults through the Action<int> hook to check rollback, recover an older half-finished update,
 * refuse bad signatures, keys, payloads and targets, and check SafePath.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class InstallerTests
{
    readonly string package=Release.Package("0.1.10"), msfs=WindowTests.Folder("FlightSimulator2024.exe");
    string Live(string name) { return Path.Combine(msfs,name); }
    string Run(bool remove,bool replace=false,Action<int> fault=null,string from=null) { return NativeInstaller.Run(from??package,msfs,remove,replace,fault); }
    static void Refused(string message,Action run) { Assert.Contains(message,Assert.Throws<InvalidDataException>(run).Message); }

    [Fact]
    public void FirstInstallWritesThePayloadAndTheReceipt()
    {
        Assert.Equal("Installed. Start MSFS normally.",Run(false));
        // Every payload file must match its package copy byte for byte, compared by hash.
        foreach(string name in NativeInstaller.Payload) Assert.Equal(Release.Hash(Path.Combine(package,name)),Release.Hash(Live(name)));
        Assert.True(File.Exists(Live(NativeInstaller.ReceiptName)));
        // A finished install leaves no transaction folder behind.
        Assert.False(Directory.Exists(Live(NativeInstaller.TransactionName)));
    }

    [Fact]
    public void ExistingModFileIsReplacedOnlyWhenConfirmed()
    {
        File.WriteAllText(Live("dxgi.dll"),"original");
        var before=Release.Snapshot(msfs);
        Refused("Confirm backup and replacement first.",()=>Run(false));
        // The unchanged snapshot shows that the refusal happens before anything is written.
        Assert.Equal(before,Release.Snapshot(msfs));
        Run(false,true);
        Assert.Equal("original",File.ReadAllText(Live(NativeInstaller.BackupName+"/dxgi.dll")));
        Assert.Equal("dxgi.dll 0.1.10",File.ReadAllText(Live("dxgi.dll")));
    }

    [Fact]
    public void UpdateReplacesTheDllsAndKeepsEditedSettings()
    {
        Run(false);
        // The package ini has line_smoothing=35, so seeing 12 afterwards shows that the update
        // kept the user's file while the DLLs were replaced.
        File.WriteAllText(Live("StandaloneGlass.ini"),"[cockpit]\r\nline_smoothing=12\r\n");
        Assert.Equal("Updated. Your settings and original uninstall backups were kept.",Run(false,false,null,Release.Package("0.1.11")));
        Assert.Equal("dxgi.dll 0.1.11",File.ReadAllText(Live("dxgi.dll")));
        Assert.Equal("StandaloneGlassGraphics.dll 0.1.11",File.ReadAllText(Live("StandaloneGlassGraphics.dll")));
        Assert.Equal("[cockpit]\r\nline_smoothing=12\r\n",File.ReadAllText(Live("StandaloneGlass.ini")));
    }

    [Fact]
    public void UninstallRestoresOriginalsAndSavesEditedSettingsBesideTheApp()
    {
        File.WriteAllText(Live("dxgi.dll"),"original");
        Run(false,true);
        File.WriteAllText(Live("StandaloneGlass.ini"),"edited");
        Assert.Equal("Uninstalled. Original files restored; settings backups kept beside the app.",Run(true));
        // Only the simulator exe and the restored original remain; the receipt, the ini and the
        // backup folder are all gone.
        Assert.Equal(new[]{Live("FlightSimulator2024.exe"),Live("dxgi.dll")},Directory.GetFileSystemEntries(msfs).OrderBy(p=>p,StringComparer.Ordinal));
        Assert.Equal("original",File.ReadAllText(Live("dxgi.dll")));
        // The edited ini is saved into the app folder that was passed as the package.
        Assert.Equal("edited",File.ReadAllText(Path.Combine(package,"StandaloneGlass.saved.ini")));
    }

    [Fact]
    public void InterruptedInstallRollsBackUnlessCommitted()
    {
        File.WriteAllText(Live("dxgi.dll"),"original");
        var before=Release.Snapshot(msfs);
        // Stopped while copying the receipt in, after dxgi.dll was replaced: the copy is left as replace.tmp.
        Assert.Throws<TimeoutException>(()=>Run(false,true,n=>{ if(n==4){ string t=Live(NativeInstaller.TransactionName); File.Copy(Path.Combine(t,"new-4"),Path.Combine(t,"replace.tmp")); throw new TimeoutException(); } }));
        // The snapshot covers the whole target, so an equal result also means the transaction
        // folder and replace.tmp were removed.
        Assert.Equal(before,Release.Snapshot(msfs));
        Assert.Throws<TimeoutException>(()=>Run(false,true,n=>{ if(n==3) throw new TimeoutException(); }));
        Assert.Equal(before,Release.Snapshot(msfs));
        // Step -1 comes after the commit. The exception still reaches the caller, but the new
        // files and the receipt stay and the transaction folder is gone.
        Assert.Throws<TimeoutException>(()=>Run(false,true,n=>{ if(n==-1) throw new TimeoutException(); }));
        Assert.Equal("dxgi.dll 0.1.10",File.ReadAllText(Live("dxgi.dll")));
        Assert.True(File.Exists(Live(NativeInstaller.ReceiptName)));
        Assert.False(Directory.Exists(Live(NativeInstaller.TransactionName)));
    }

    [Fact]
    public void LegacyUpdateLeftHalfwayIsRolledBackBeforeTheNextRun()
    {
        Run(false);
        string backup=Live(NativeInstaller.BackupName), installed=Release.Hash(Live("dxgi.dll")), receipt=Release.Hash(Live(NativeInstaller.ReceiptName));
        Directory.CreateDirectory(backup);
        File.Copy(Live("dxgi.dll"),Path.Combine(backup,".update-old-dxgi.dll"));
        File.WriteAllText(Live("dxgi.dll"),"half-written update");
        File.WriteAllText(Path.Combine(backup,".update-restore-dxgi.dll"),"copy left by an interrupted recovery");
        // This sets up an older-style update left half done. The backup folder holds the old copy,
        // a stray restore copy and an .update.json whose newHash matches the half-written live
        // file. The next run must roll this back before it uninstalls.
        File.WriteAllText(Path.Combine(backup,".update.json"),"{\"files\":{\"dxgi.dll\":{\"oldHash\":\""+installed+"\",\"newHash\":\""+Release.Hash(Live("dxgi.dll"))+"\"}},\"oldReceiptHash\":\""+receipt+"\",\"newReceiptHash\":\""+new string('0',64)+"\"}");
        Assert.StartsWith("Uninstalled.",Run(true));
        Assert.False(File.Exists(Live("dxgi.dll")));
        // The backup folder, including every leftover from the half-finished update, is removed as
        // well.
        Assert.False(Directory.Exists(backup));
    }

    [Fact]
    public void PackagesThatDoNotMatchTheirSignatureAreRefused()
    {
        string inventory=Path.Combine(package,StandaloneAppUpdate.Inventory), signed=File.ReadAllText(inventory);
        // Changing the version text breaks the inventory's signature.
        File.WriteAllText(inventory,signed.Replace("0.1.10","0.1.11"));
        Refused("Release signature verification failed.",()=>Run(false));
        // PersistKeyInCsp is false, so the throwaway key is not kept in a key container.
        string otherKey; using(var rsa=new System.Security.Cryptography.RSACryptoServiceProvider(2048)){ rsa.PersistKeyInCsp=false; otherKey=rsa.ToXmlString(true); }
        var files=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<StandaloneAppUpdate.Files>(signed);
        files.signature=Release.Sign(ReleaseTrust.InventoryMessage(files.product,files.version,files.files),otherKey);
        // The keyId correctly matches the new key, so the refusal comes from that key not being
        // the trusted one.
        files.keyId=ReleaseTrust.Digest(Encoding.UTF8.GetBytes(otherKey));
        File.WriteAllText(inventory,StandaloneAppUpdate.Json(files));
        Refused("untrusted key",()=>Run(false));
        File.WriteAllText(inventory,signed);
        // With the inventory restored, one extra byte in a payload file is enough to fail the hash
        // check.
        File.AppendAllText(Path.Combine(package,"dxgi.dll"),"!");
        Refused("Payload does not match the signed release: dxgi.dll",()=>Run(false));
        // None of the three refusals left anything in the target.
        Assert.Equal(new[]{Live("FlightSimulator2024.exe")},Directory.GetFileSystemEntries(msfs));
    }

    [Fact]
    public void WrongTargetsAreRefused()
    {
        // A target equal to the app folder, a folder without the simulator exe, and a folder
        // holding another mod's install marker are each refused.
        Refused("Keep the app outside the simulator folder.",()=>NativeInstaller.Run(package,package,false,false,null));
        Refused("Choose the folder containing FlightSimulator2024.exe.",()=>NativeInstaller.Run(package,WindowTests.Folder(),false,false,null));
        File.WriteAllText(Live(".MyOwnFGVRMod-install.json"),"{}");
        Refused("Uninstall the other glass/combined mod first.",()=>Run(false));
    }

    [Fact]
    public void SafePathRefusesUnsafeNames()
    {
        // Names use forward slashes. Backslashes, "..", device names such as nul even with an
        // extension, and a trailing dot are refused, each with its own message.
        Assert.Equal(Path.Combine(package,"sub","a.txt"),StandaloneAppUpdate.SafePath(package,"sub/a.txt"));
        Refused("Unsafe update filename.",()=>StandaloneAppUpdate.SafePath(package,"../a.txt"));
        Refused("Reserved update filename.",()=>StandaloneAppUpdate.SafePath(package,"nul.txt"));
        Refused("Unsafe update filename.",()=>StandaloneAppUpdate.SafePath(package,"a."));
        Refused("Invalid update filename.",()=>StandaloneAppUpdate.SafePath(package,"sub\\a.txt"));
    }
}
