/*
 * Drives GlassSettingsPanel inside a MainWindow opened on a temporary simulator folder containing
 * a given ini file. Private panel controls are reached by reflection through Get, and Ini reads
 * the file into "section/key" pairs. The tests check clamped display of stored values, dependent
 * value changes, writes under the right section, per-page resets, the green-tint named event, and
 * the out-of-process self-test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class SettingsTests
{
    /// <summary>
    /// Includes spaces around "=", an out-of-range glass_strength of 500 and an edge_fade of -5.
    /// </summary>
    const string Stored="[cockpit]\r\nline_smoothing = 20\r\nglass_strength=500\r\n\r\n[experimental]\r\nedge_fade=-5\r\nseam_fix=0\r\n";

    /// <summary>
    /// Fields are looked up by their private names, so renaming one of these fields breaks the
    /// tests.
    /// </summary>
    static T Get<T>(GlassSettingsPanel panel,string field) { return (T)typeof(GlassSettingsPanel).GetField(field,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(panel); }
    static Dictionary<string,string> Ini(string path)
    {
        var result=new Dictionary<string,string>(); string section="";
        foreach(string line in File.ReadAllLines(path).Select(l=>l.Trim()).Where(l=>l.Length>0))
            if(line.StartsWith("[")) section=line.Trim('[',']'); else result[section+"/"+line.Split('=')[0].Trim()]=line.Split('=')[1].Trim();
        return result;
    }
    static string Msfs(string ini)
    {
        string msfs=WindowTests.Folder("FlightSimulator2024.exe");
        File.WriteAllText(Path.Combine(msfs,"StandaloneGlass.ini"),ini); return msfs;
    }

    [Fact]
    public void PanelShowsStoredValuesAndWritesChangesUnderTheirSections()
    {
        string msfs=Msfs(Stored), ini=Path.Combine(msfs,"StandaloneGlass.ini");
        using(MainWindow window=WindowTests.Open(msfs))
        {
            GlassSettingsPanel panel=window.settings; var values=Get<Dictionary<string,NumericUpDown>>(panel,"values");
            Assert.True(panel.Enabled);
            Assert.Equal(20,values["line_smoothing"].Value);
            // The stored 500 and -5 are shown clamped to 100 and 0.
            Assert.Equal(100,values["glass_strength"].Value);
            Assert.Equal(0,values["edge_fade"].Value);
            Assert.False(Get<CheckBox>(panel,"seam").Checked);
            Get<CheckBox>(panel,"extra").Checked=true; values["line_smoothing"].Value=80;
            // While extra is checked, a changed value is written to the file immediately.
            Assert.Equal("80",Ini(ini)["cockpit/line_smoothing"]);
            Get<CheckBox>(panel,"extra").Checked=false;
            Get<CheckBox>(panel,"flip").Checked=true;
            Get<CheckBox>(panel,"dark").Checked=true;
            values["detail_clamp"].Value=40;
            Assert.Equal(50,values["line_smoothing"].Value);
            // The panel rewrote line_smoothing to 50, dropped the spaces around "=", added new
            // keys at the end of their own section, and kept the out-of-range values it never
            // changed. Checking flip wrote jitter_positive=0.
            Assert.Equal("[cockpit]\r\nline_smoothing=50\r\nglass_strength=500\r\nextra_smoothing=0\r\njitter_positive=0\r\n\r\n[experimental]\r\nedge_fade=-5\r\nseam_fix=0\r\ndark_screen_fix=1\r\ndetail_clamp=40\r\n",File.ReadAllText(ini));
        }
    }

    [Fact]
    public void EachPageResetWritesTheDefaults()
    {
        // Every key starts at a value other than its default.
        string msfs=Msfs("[cockpit]\nline_smoothing=10\nextra_smoothing=1\nglass_strength=60\njitter_positive=0\n[experimental]\ndark_screen_fix=1\nseam_fix=0\ndetail_clamp=5\nedge_fade=6\nangle_softening=7\nedge_stretch=8\n"), ini=Path.Combine(msfs,"StandaloneGlass.ini");
        using(MainWindow window=WindowTests.Open(msfs))
        {
            GlassSettingsPanel panel=window.settings;
            // Each page is selected before its own reset button is clicked.
            for(int page=0;page<3;page++){ panel.SelectedIndex=page; Get<Button>(panel,new[]{"resetGlass","resetAdvanced","resetExperimental"}[page]).PerformClick(); }
            var stored=Ini(ini);
            foreach(string key in "cockpit/line_smoothing=35 cockpit/extra_smoothing=0 cockpit/glass_strength=100 cockpit/jitter_positive=1 experimental/dark_screen_fix=0 experimental/seam_fix=1 experimental/detail_clamp=0 experimental/edge_fade=0 experimental/angle_softening=0 experimental/edge_stretch=0".Split(' '))
                Assert.Equal(key.Split('=')[1],stored[key.Split('=')[0]]);
        }
    }

    [Fact]
    public void GreenTintSignalsTheNamedEventWhileChecked()
    {
        using(MainWindow window=WindowTests.Open(Msfs(Stored)))
        {
            CheckBox tint=Get<CheckBox>(window.settings,"tint");
            tint.Checked=true;
            // OpenExisting only succeeds once the panel has created the event. WaitOne(0) polls it
            // without blocking.
            using(EventWaitHandle probe=EventWaitHandle.OpenExisting(@"Local\StandaloneGlass.GreenTint"))
            {
                Assert.True(probe.WaitOne(0));
                tint.Checked=false;
                Assert.False(probe.WaitOne(0));
            }
        }
    }

    static Process SelfTest(string msfs,string preview)
    {
        // Starts the built exe from the test output folder with quoted paths and allows it 60
        // seconds.
        var start=new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,StandaloneAppUpdate.Exe),"--self-test \""+msfs+"\" \""+preview+"\""){UseShellExecute=false,RedirectStandardOutput=true};
        Process process=Process.Start(start); Assert.True(process.WaitForExit(60000)); return process;
    }

    [Fact]
    public void SelfTestPassesWritesPreviewsAndKeepsTheIni()
    {
        // The second file has no glass_strength, whose default is already its maximum.
        foreach(string stored in new[]{Stored.Replace("500","80"),Stored.Replace("glass_strength=500\r\n","")})
        {
            string msfs=Msfs(stored), preview=Path.Combine(msfs,"preview");
            using(Process process=SelfTest(msfs,preview))
            {
                Assert.Equal("Self-test passed.",process.StandardOutput.ReadToEnd().Trim());
                Assert.Equal(0,process.ExitCode);
            }
            for(int p=0;p<3;p++) Assert.True(File.Exists(preview+".glass-"+p+".png"));
            // The self-test leaves three previews and an ini file that is byte for byte unchanged.
            Assert.Equal(stored,File.ReadAllText(Path.Combine(msfs,"StandaloneGlass.ini")));
        }
    }

    [Fact]
    public void SelfTestFailsWithoutIni()
    {
        string msfs=WindowTests.Folder("FlightSimulator2024.exe");
        using(Process process=SelfTest(msfs,Path.Combine(msfs,"preview")))
        {
            Assert.Contains("StandaloneGlass.ini",process.StandardOutput.ReadToEnd());
            // Without an ini file the output names the file and the exit code is 1.
            Assert.Equal(1,process.ExitCode);
        }
    }
}
