/*
 * Starts the Windows Forms app in one of three ways. Update-helper arguments go straight to
 * StandaloneAppUpdate.Helper. A three-argument --self-test opens the window only to check the
 * settings panel. Any other start runs the startup update step, takes the single-instance gate and
 * shows MainWindow. MainWindow keeps the target simulator folder in its read-only text box, runs
 * NativeInstaller on a worker thread against that folder, and hosts a GlassSettingsPanel that
 * reads StandaloneGlass.ini there. The busy flag set around Run is also read by the update check's
 * callback, so an app update waits while an install or uninstall is in progress.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Visual styles are set before any window or message box exists, including the one the
        // helper branch may show.
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        // The helper modes return before the gate is taken and before any window is built; any
        // exception from them becomes a message box and exit code 1.
        if(args.Length>0&&(args[0]=="--apply-app-update"||args[0]=="--recover-app-update"))
        {
            try{return StandaloneAppUpdate.Helper(args);}
            catch(Exception ex){MessageBox.Show(ex.Message,"App update");return 1;}
        }
        // The helper derives the same root from its stage folder, and the stage's owner check compares the two.
        string root=Path.GetDirectoryName(Application.ExecutablePath);
        // Self-test needs exactly three arguments: the flag, a simulator folder and a preview
        // path, for example "--self-test C:\Sim C:\out\preview". Any other argument list is
        // ignored and the app starts normally.
        bool selfTest=args.Length==3&&args[0]=="--self-test";
        // Startup returning true ends the process with code 0 before any window opens. A failure
        // is only shown, and the app still opens. Self-test runs skip this step entirely.
        if(!selfTest) try{if(StandaloneAppUpdate.Startup(root)) return 0;}catch(Exception ex){MessageBox.Show(ex.Message,"App update");}
        // Enter returns null when another instance already holds the gate. The using block still
        // compiles and runs with a null value, and it releases a real gate only after the window
        // has closed.
        using(StandaloneAppUpdate.Gate gate=StandaloneAppUpdate.Enter(root))
        {
            if(gate==null){MessageBox.Show("The app is already open.",StandaloneAppUpdate.Product);return 1;}
            // ExitCode is read after the message loop ends, and only SelfTest sets it.
            using(MainWindow window=new MainWindow(root,selfTest?args[1]:null,selfTest?args[2]:null)){Application.Run(window);return window.ExitCode;}
        }
    }
}

/// <summary>
/// Main form. The folder, status and settings fields are internal so the window tests can read and
/// drive them directly.
/// </summary>
internal sealed class MainWindow : Form
{
    /// <summary>
    /// root is the folder of the running exe. It is both the package the installer copies from and
    /// the folder the update check works on. preview is non-null only in self-test mode, and busy
    /// is true only while Run is awaiting the installer.
    /// </summary>
    readonly string root,preview; bool busy; internal int ExitCode;
    /// <summary>
    /// The text of this box is the only record of the chosen target. Being read-only, it changes
    /// only through Choose or the discovery in Load.
    /// </summary>
    internal readonly TextBox folder=new TextBox{Left=16,Top=84,Width=500,ReadOnly=true};
    internal readonly Label status=new Label{Left=16,Top=466,Width=624,Height=44};
    internal readonly GlassSettingsPanel settings;
    readonly CheckBox replace=new CheckBox{Text="Back up and replace existing mod files",Left=16,Top=120,AutoSize=true};
    readonly CheckBox light=new CheckBox{Text="Light theme",Left=520,Top=120,AutoSize=true};

    internal MainWindow(string appRoot,string chosen,string selfTestPreview)
    {
        root=appRoot; preview=selfTestPreview;
        Text="Standalone DLSS Glass Cockpit Refresh v"+global::ProductVersion.Value; Icon=MirinorTheme.LoadIcon();
        ClientSize=new Size(656,520); FormBorderStyle=FormBorderStyle.FixedSingle; MaximizeBox=false; Font=new Font("Segoe UI",10);
        Controls.Add(new PictureBox{Image=MirinorTheme.LoadLogo(),Left=16,Top=12,Width=48,Height=48,SizeMode=PictureBoxSizeMode.Zoom});
        Controls.Add(new Label{Text="Standalone DLSS Glass Cockpit Refresh v"+global::ProductVersion.Value,Left=76,Top=24,Width=560,Height=26,Font=new Font("Segoe UI",13,FontStyle.Bold)});
        Controls.Add(new Label{Text="MSFS 2024 folder",Left=16,Top=62,Width=300,Height=20});
        MirinorButton browse=new MirinorButton{Text="Browse",Left=526,Top=82,Width=114,Height=28};
        MirinorButton install=new MirinorButton{Text="Install / Update",Tag="primary",Left=16,Top=152,Width=200,Height=34};
        MirinorButton uninstall=new MirinorButton{Text="Uninstall",Left=226,Top=152,Width=150,Height=34};
        // The panel receives the Ini method rather than a fixed path, so it always resolves
        // StandaloneGlass.ini from the folder chosen at that moment. The second argument names the
        // event that the tint box signals.
        settings=new GlassSettingsPanel(Ini,@"Local\StandaloneGlass.GreenTint"){Left=16,Top=196,Width=624,Height=270};
        Controls.AddRange(new Control[]{folder,browse,replace,light,install,uninstall,settings,status});
        browse.Click+=delegate{ using(FolderBrowserDialog dialog=new FolderBrowserDialog()) if(dialog.ShowDialog(this)==DialogResult.OK) Choose(dialog.SelectedPath); };
        install.Click+=async delegate{ await Run(false); };
        uninstall.Click+=async delegate{ await Run(true); };
        // Switching the box changes the shared MirinorTheme.Light and then repaints the whole
        // window through Theme.
        light.CheckedChanged+=delegate{ MirinorTheme.Light=light.Checked; Theme(); };
        // A folder passed in takes priority over discovery. When discovery throws, its message
        // goes into the status line and RefreshSettings runs with the still-empty folder, which
        // leaves the panel disabled.
        Load+=delegate{ Theme(); if(chosen!=null) Choose(chosen); else try{ folder.Text=SimulatorDiscovery.Find(null); Found(); }catch(InvalidOperationException ex){ status.Text=ex.Message; RefreshSettings(); } };
        Shown+=async delegate{
            // In self-test mode the update check never runs.
            if(preview!=null){ SelfTest(); return; }
            // busy keeps the update helper from replacing files while an install or uninstall runs.
            if(await StandaloneAppUpdate.CheckAsync(root,text=>status.Text=text,()=>!busy)) Close();
        };
    }
    /// <summary>
    /// Form colours are set first, then Apply recolours the child controls, then the settings panel
    /// applies its own palette, and finally the title bar is restyled.
    /// </summary>
    void Theme()
    {
        BackColor=MirinorTheme.Background; ForeColor=MirinorTheme.Text;
        MirinorTheme.Apply(this); settings.ApplyTheme(); MirinorTheme.TitleBar(this);
    }
    /// <summary>
    /// Find gets the chosen path as its only candidate. On failure the previous folder text stays
    /// and the settings are not refreshed, so the panel keeps describing the earlier folder.
    /// </summary>
    internal void Choose(string chosen)
    {
        try{ folder.Text=SimulatorDiscovery.Find(new[]{chosen}); Found(); }
        catch(InvalidOperationException ex){ status.Text=ex.Message; }
    }
    void Found(){ status.Text="MSFS 2024 found: "+folder.Text; RefreshSettings(); }
    /// <summary>
    /// With an empty folder this yields the bare relative name, which is why RefreshSettings checks
    /// the length first.
    /// </summary>
    string Ini(){ return Path.Combine(folder.Text,"StandaloneGlass.ini"); }
    /// <summary>
    /// The panel is enabled only when a folder is set and its ini file exists.
    /// </summary>
    void RefreshSettings(){ settings.RefreshValues(folder.Text.Length>0&&File.Exists(Ini())); }
    async Task Run(bool remove)
    {
        // The replace box is the confirmation that existing mod files may be backed up and replaced.
        string target=folder.Text; bool confirmed=replace.Checked; busy=true; status.Text=remove?"Uninstalling...":"Installing...";
        // The target folder and the box state are captured on the UI thread before Task.Run,
        // because the worker must not read controls. Replacement is only ever requested for
        // installs. The installer's result text or the exception message becomes the status. The
        // null last argument means no fault hook. The finally block refreshes the settings because
        // an install can create the ini and an uninstall can remove it.
        try{ status.Text=await Task.Run(()=>NativeInstaller.Run(root,target,remove,!remove&&confirmed,null)); }
        catch(Exception ex){ status.Text=ex.Message; }
        finally{ busy=false; RefreshSettings(); }
    }
    /// <summary>
    /// Any failure of the panel's self-test is printed and sets ExitCode to 1. Close ends
    /// Application.Run, so Main then returns that code.
    /// </summary>
    void SelfTest()
    {
        try{ settings.SelfTest(preview); Console.WriteLine("Self-test passed."); }
        catch(Exception ex){ Console.WriteLine(ex.Message); ExitCode=1; }
        Close();
    }
}
