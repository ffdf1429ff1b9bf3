/*
 * Shared window helpers plus tests of the main window. Folder makes a uniquely named temporary
 * folder containing the given empty files. Open builds a MainWindow on a fresh app folder with a
 * chosen simulator folder, shows it, and pumps messages so its Load handler runs. The assembly
 * attribute runs all tests one at a time.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class WindowTests
{
    internal static string Folder(params string[] files)
    {
        string path=Path.Combine(Path.GetTempPath(),"glass-test-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        foreach(string f in files) File.WriteAllBytes(Path.Combine(path,f),new byte[0]);
        return path;
    }
    internal static MainWindow Open(string msfs)
    {
        // Pumping messages here lets Load run Choose and the theme before the test reads any
        // control.
        MainWindow window=new MainWindow(Folder(),msfs,null); window.Show(); Application.DoEvents(); return window;
    }

    [Fact]
    public void WindowOpensOnChosenFolderWithSettingsDisabledWithoutIni()
    {
        string msfs=Folder("FlightSimulator2024.exe");
        using(MainWindow window=Open(msfs))
        {
            Assert.Equal(msfs,window.folder.Text);
            // Without StandaloneGlass.ini the settings panel stays disabled.
            Assert.False(window.settings.Enabled);
        }
    }

    [Fact]
    public void ChosenFolderWithoutSimulatorIsRefused()
    {
        string msfs=Folder("FlightSimulator2024.exe");
        using(MainWindow window=Open(msfs))
        {
            window.Choose(Folder());
            // A refused choice keeps the earlier folder and only shows the message.
            Assert.Equal(msfs,window.folder.Text);
            Assert.Equal("Choose the folder containing FlightSimulator2024.exe with Browse.",window.status.Text);
        }
    }

    [Fact]
    public void LightThemeBoxSwitchesThePalette()
    {
        using(MainWindow window=Open(Folder("FlightSimulator2024.exe")))
        {
            CheckBox light=window.Controls.OfType<CheckBox>().Single(c=>c.Text=="Light theme");
            light.Checked=true;
            try
            {
                Assert.Equal(Color.FromArgb(0xED,0xF3,0xF7),window.BackColor);
                Assert.Equal(Color.FromArgb(0x18,0x31,0x42),window.folder.ForeColor);
                Assert.Equal(Color.FromArgb(0xFF,0xFF,0xFF),window.settings.Controls.OfType<Panel>().First().BackColor);
            }
            finally{ light.Checked=false; }
            Assert.Equal(Color.FromArgb(0x0D,0x14,0x18),window.settings.BackColor);
        }
    }
}
