/*
 * Builds fake simulator layouts under a temporary root and calls SimulatorDiscovery.Find with that
 * root as its only search location. Install makes a folder holding an empty
 * FlightSimulator2024.exe, Write creates a file together with its folders, and Xbox adds a
 * MicrosoftGame.Config with a given identity to one fixed folder. The tests check that exactly one
 * match is returned, that two matches are refused, that unreadable library metadata is skipped,
 * and that only the expected identity counts.
 */
using System;
using System.IO;
using Xunit;

public class DiscoveryTests
{
    readonly string root=WindowTests.Folder();
    string Install(string path)
    {
        string full=Path.Combine(root,path); Directory.CreateDirectory(full);
        File.WriteAllBytes(Path.Combine(full,"FlightSimulator2024.exe"),new byte[0]); return full;
    }
    string Write(string path,string text) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root,path))); File.WriteAllText(Path.Combine(root,path),text); return Path.Combine(root,path); }
    string Xbox(string identity) { string game=Install("XboxGames/MSFS/Content"); Write("XboxGames/MSFS/Content/MicrosoftGame.Config","<Game><Identity Name=\""+identity+"\"/></Game>"); return game; }
    string Find() { return SimulatorDiscovery.Find(new[]{root}); }

    [Fact]
    public void SteamInstallIsFoundThroughLibraryFolders()
    {
        string library=Path.Combine(root,"Library");
        // The library file points at a second folder. That folder's app manifest gives the install
        // folder name, so the expected result is Library/steamapps/common/MSFS2024.
        Write("steamapps/libraryfolders.vdf","\"libraryfolders\"\n{\n // main\n \"0\" { \"path\" \""+library+"\" }\n}\n");
        Write("Library/steamapps/appmanifest_2537590.acf","\"AppState\" { \"appid\" \"2537590\" \"installdir\" \"MSFS2024\" }");
        Assert.Equal(Install("Library/steamapps/common/MSFS2024"),Find());
        // A second valid install makes the result ambiguous, so Find throws instead of picking
        // one.
        Xbox("Microsoft.Limitless");
        Assert.Equal("Multiple MSFS 2024 installations found. Choose the one you use.",Assert.Throws<InvalidOperationException>(()=>Find()).Message);
    }

    [Fact]
    public void XboxInstallIsFoundByItsIdentityAndBadSteamMetadataIsSkipped()
    {
        // One library file is cut off mid-way and the other nests fourteen levels deep. Find must
        // not fail on either of them.
        Write("steamapps/libraryfolders.vdf","\"libraryfolders\" { \"0\" ");
        Write("config/libraryfolders.vdf","\"libraryfolders\" "+new string('{',14).Replace("{","{ \"a\" ")+"\"y\""+new string('}',14));
        Assert.Equal(Xbox("Microsoft.Limitless"),Find());
        // This rewrites the same config file with another identity, leaving no valid install, so
        // the message asks the user to browse.
        Xbox("Another.Game");
        Assert.Equal("Choose the folder containing FlightSimulator2024.exe with Browse.",Assert.Throws<InvalidOperationException>(()=>Find()).Message);
    }
}
