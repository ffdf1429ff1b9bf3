/*
 * Builds signed release folders for the tests. Package writes the exe, VERSION, the scripts and
 * the payload files, then an unsigned payload.json of payload hashes, and last calls Inventory,
 * which hashes every file and signs the list. Sign creates RSA SHA-256 signatures from an XML key.
 * Snapshot records a folder's state so two states can be compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

// Writes signed test releases with tests/test-release-key.xml, the private half of tests/ReleasePublicKey.cs.
static class Release
{
    /// <summary>
    /// KeyId is the digest of the public key XML, the same form the signature test below computes
    /// for its foreign key.
    /// </summary>
    internal static readonly string KeyId=ReleaseTrust.Digest(Encoding.UTF8.GetBytes(ReleasePublicKey.Xml));
    internal static string Sign(byte[] message,string privateKey=null)
    {
        // Without privateKey the key file is read from the test output folder. PersistKeyInCsp is
        // false so the loaded key is not stored.
        using(var rsa=new RSACryptoServiceProvider()){ rsa.PersistKeyInCsp=false; rsa.FromXmlString(privateKey??File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-release-key.xml"))); return Convert.ToBase64String(rsa.SignData(message,CryptoConfig.MapNameToOID("SHA256"))); }
    }
    internal static string Hash(string path) { return StandaloneAppUpdate.HashFile(path); }
    /// <summary>Writes the signed inventory of every file in folder except app-files.json.</summary>
    internal static void Inventory(string folder,string version)
    {
        // Names are relative, use forward slashes and include subfolders. The inventory file
        // itself is left out so it never lists its own hash.
        var files=Directory.GetFiles(folder,"*",SearchOption.AllDirectories).Select(f=>f.Substring(folder.Length+1).Replace('\\','/')).Where(n=>n!=StandaloneAppUpdate.Inventory).ToDictionary(n=>n,n=>Hash(Path.Combine(folder,n)));
        File.WriteAllText(Path.Combine(folder,StandaloneAppUpdate.Inventory),StandaloneAppUpdate.Json(new StandaloneAppUpdate.Files{schema=1,product=StandaloneAppUpdate.Product,version=version,files=files,keyId=KeyId,signature=Sign(ReleaseTrust.InventoryMessage(StandaloneAppUpdate.Product,version,files))}));
    }
    /// <summary>An app folder of the given version: the exe, VERSION, the scripts, the payload and payload.json, signed.</summary>
    internal static string Package(string version,byte[] exe=null)
    {
        string folder=WindowTests.Folder();
        // By default the exe holds text that includes the version, so every version's exe differs.
        File.WriteAllBytes(Path.Combine(folder,StandaloneAppUpdate.Exe),exe??Encoding.UTF8.GetBytes("exe "+version));
        File.WriteAllText(Path.Combine(folder,"VERSION"),version);
        foreach(string script in new[]{"Install.ps1","InstallCore.ps1","Update.ps1","Resolve-MSFS.ps1"}) File.WriteAllText(Path.Combine(folder,script),"# "+script);
        // The ini is the same in every version. Every other payload file holds its name and
        // version, for example "dxgi.dll 0.1.10", which the installer tests read back.
        foreach(string name in NativeInstaller.Payload) File.WriteAllText(Path.Combine(folder,name),name=="StandaloneGlass.ini"?"[cockpit]\r\nline_smoothing=35\r\n":name+" "+version);
        File.WriteAllText(Path.Combine(folder,"payload.json"),StandaloneAppUpdate.Json(new StandaloneAppUpdate.Files{schema=1,product=StandaloneAppUpdate.Product,version=version,files=NativeInstaller.Payload.ToDictionary(n=>n,n=>Hash(Path.Combine(folder,n)))}));
        // Inventory runs last so its signed list also covers payload.json.
        Inventory(folder,version);
        return folder;
    }
    /// <summary>Every file below folder, by relative name, with its hash.</summary>
    internal static Dictionary<string,string> Snapshot(string folder)
    {
        // Keys keep the leading separator and native slashes. They only need to match between
        // snapshots, and stripping each folder's own length lets two different folders be
        // compared.
        return Directory.GetFiles(folder,"*",SearchOption.AllDirectories).ToDictionary(f=>f.Substring(folder.Length),Hash);
    }
}
