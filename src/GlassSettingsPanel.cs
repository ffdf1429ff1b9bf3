/*
 * Builds a three-page settings panel whose toggles and number boxes read and write keys in an INI
 * file located by the supplied path function, and drives a named manual-reset event that another
 * process can open to see the green-tint flag. Each control's change handler calls Save, which
 * writes one key to the "cockpit" or "experimental" section that Section picks. RefreshValues
 * reloads every control from the file and sets the shared refreshing flag so those handlers do not
 * write back while it assigns values. SelfTest backs up the file, drives every control, checks
 * what was written, saves a screenshot per page and restores the file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal sealed class GlassSettingsPanel : UserControl
{
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] static extern uint GetPrivateProfileInt(string section,string key,int fallback,string path);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool WritePrivateProfileString(string section,string key,string value,string path);
    /// <summary>
    /// values maps each INI key to its number box; pages and tabs share indexes, so tab p shows
    /// page p.
    /// </summary>
    int selectedIndex; readonly List<Panel> pages=new List<Panel>(); readonly List<Button> tabs=new List<Button>(); readonly Dictionary<string,NumericUpDown> values=new Dictionary<string,NumericUpDown>();
    readonly Func<string> ini; readonly string eventName; EventWaitHandle tintEvent; bool refreshing;
    readonly CheckBox extra=new CheckBox{Text="Extra (up to 100)",AutoSize=true};
    readonly CheckBox dark=new CheckBox{Text="Dark screen fix",AutoSize=true};
    readonly CheckBox seam=new CheckBox{Text="UV seam fix",AutoSize=true};
    readonly CheckBox flip=new CheckBox{Text="Flip jitter direction",AutoSize=true};
    readonly CheckBox tint=new CheckBox{Text="Green tint: show corrected screens (while window is open)",AutoSize=true};
    readonly Button resetGlass,resetAdvanced,resetExperimental;
    readonly ToolTip tips=new ToolTip{AutoPopDelay=20000};

    internal int SelectedIndex
    {
        get{return selectedIndex;}
        set
        {
            selectedIndex=value;
            for(int p=0;p<pages.Count;p++){ pages[p].Visible=p==value; MirinorTheme.SelectButton(tabs[p],p==value); }
        }
    }

    internal GlassSettingsPanel(Func<string> settingsPath,string tintEventName)
    {
        BackColor=MirinorTheme.Background; Font=new Font("Segoe UI",10);
        // With "--self-test" among the command-line arguments, the event name gets ".test." plus
        // the process id, so a test run signals its own event rather than one shared with another
        // instance.
        ini=settingsPath; eventName=tintEventName+(Array.IndexOf(Environment.GetCommandLineArgs(),"--self-test")>=0?".test."+Process.GetCurrentProcess().Id:"");
        Panel common=Page("Glass settings"), advanced=Page("Advanced"), experimental=Page("Experimental");
        Number(common,"Line smoothing","line_smoothing",50,35,16,"0 is sharpest, 35 is the author's default, 50 is DLSS-like. Extra allows softer smoothing up to 100.");
        extra.SetBounds(438,18,160,28);
        common.Controls.Add(extra);
        tips.SetToolTip(extra,"Above 50 softens the whole display beyond normal DLSS. Default off.");
        // The value is lowered to 50 before the cap drops, and that raises ValueChanged so
        // Number's handler saves 50; an 80 becomes 50 in both the box and the file.
        extra.CheckedChanged+=delegate{ if(refreshing) return; if(!extra.Checked && values["line_smoothing"].Value>50) values["line_smoothing"].Value=50; values["line_smoothing"].Maximum=extra.Checked?100:50; Save("extra_smoothing",extra.Checked?1:0); };
        tint.SetBounds(16,62,560,28);
        common.Controls.Add(tint);
        Label(common,"Settings apply during upscaling; these show your requested values.\nNo need to leave VR. Green tint is only a coverage check.",104,64);
        // Unchecking extra here runs its handler, which lowers the smoothing cap before the value
        // becomes 35; unchecking tint resets the event through its handler.
        resetGlass=Reset(common,"Reset glass settings",185,delegate{extra.Checked=false;values["line_smoothing"].Value=35;tint.Checked=false;});

        flip.SetBounds(16,19,400,28);
        advanced.Controls.Add(flip);
        tips.SetToolTip(flip,"Leave off unless troubleshooting jitter alignment with the mod author.");
        Number(advanced,"Glass layer strength (%)","glass_strength",100,100,60,"100 preserves the simulator's full glare, dirt and reflections. Lower values reduce this layer.");
        Label(advanced,"Only change these when troubleshooting a particular display.\nDefaults: normal jitter direction and full glass layer (100%).",108,64);
        resetAdvanced=Reset(advanced,"Reset advanced",185,delegate{flip.Checked=false;values["glass_strength"].Value=100;});

        dark.SetBounds(16,6,220,26); seam.SetBounds(286,6,220,26);
        experimental.Controls.Add(dark); experimental.Controls.Add(seam);
        tips.SetToolTip(dark,"Helps mostly black screens in strong sun, but can interfere with other displays. Default off.");
        tips.SetToolTip(seam,"Removes lines at texture seams within a display, such as E-Jet bezel bands. Default on.");
        dark.CheckedChanged+=delegate{if(!refreshing)Save("dark_screen_fix",dark.Checked?1:0);};
        seam.CheckedChanged+=delegate{if(!refreshing)Save("seam_fix",seam.Checked?1:0);};
        Number(experimental,"Detail clamp (%)","detail_clamp",100,0,38,"Limits detail to nearby simulator brightness. May hide dashed bezel lines, dull small text or flicker.");
        Number(experimental,"Edge fade (100 = 1 pixel)","edge_fade",250,0,72,"Blends edges into the simulator image. Higher values can flicker; measured in render pixels.");
        Number(experimental,"Angle softening (%)","angle_softening",100,0,106,"Softens screens viewed at steep angles; straight-on screens are unchanged.");
        Number(experimental,"Edge stretcher (100 = 1 pixel)","edge_stretch",400,0,140,"Extends the screen image towards its bezel. Measured in render pixels.");
        // A box already at 0 raises no change, so that key is not written again.
        resetExperimental=Reset(experimental,"Reset experimental",185,delegate{dark.Checked=false;seam.Checked=true;foreach(string k in new[]{"detail_clamp","edge_fade","angle_softening","edge_stretch"}) values[k].Value=0;});

        // The key is stored inverted: checked writes 0 and unchecked writes 1, which RefreshValues
        // reads back with the same inversion.
        flip.CheckedChanged+=delegate{ if(!refreshing) Save("jitter_positive",flip.Checked?0:1); };
        tint.CheckedChanged+=delegate{
            if(refreshing) return;
            try
            {
                // The event is created on the first toggle and is manual-reset, so it stays
                // signalled until tint is unchecked or the panel is disabled or disposed.
                if(tintEvent==null) tintEvent=new EventWaitHandle(false,EventResetMode.ManualReset,eventName);
                if(tint.Checked) tintEvent.Set(); else tintEvent.Reset();
            }
            catch(Exception ex){ MessageBox.Show(this,ex.Message,"Green tint"); }
        };
    }

    /// <summary>
    /// Each call adds one tab and its page; tabs sit 210 pixels apart, and only the first page
    /// starts visible. index is copied into a local so each tab's click handler selects its own
    /// page.
    /// </summary>
    Panel Page(string name)
    {
        int index=pages.Count;
        MirinorButton tab=new MirinorButton{Text=name,Left=index*210,Top=0,Width=204,Height=34,TabIndex=index};
        MirinorTheme.StyleButton(tab,false);
        tab.Click+=delegate{SelectedIndex=index;};
        Panel page=new Panel{Left=0,Top=44,Width=624,Height=226,BackColor=MirinorTheme.Panel,TabIndex=3+index,Visible=index==0};
        pages.Add(page); tabs.Add(tab); Controls.Add(tab); Controls.Add(page); MirinorTheme.SelectButton(tab,index==0);
        return page;
    }
    internal void ApplyTheme()
    {
        BackColor=MirinorTheme.Background;
        foreach(Panel page in pages) MirinorTheme.Apply(page);
        // Reassigning the current index reapplies the selected style to the active tab after the
        // theme pass.
        SelectedIndex=selectedIndex;
    }
    /// <summary>
    /// Four keys belong to "cockpit" and every other key to "experimental"; for example "edge_fade"
    /// maps to "experimental".
    /// </summary>
    static string Section(string key)
    {
        return key=="extra_smoothing"||key=="line_smoothing"||key=="glass_strength"||key=="jitter_positive" ? "cockpit" : "experimental";
    }
    static void Label(Control page,string text,int y,int height)
    {
        page.Controls.Add(new Label{Text=text,Left=16,Top=y,Width=565,Height=height});
    }
    Button Reset(Control page,string text,int y,Action action)
    {
        MirinorButton button=new MirinorButton{Text=text,Left=16,Top=y,Width=195,Height=32};
        page.Controls.Add(button);
        button.Click+=delegate{action();};
        return button;
    }
    void Number(Control page,string text,string key,int maximum,int fallback,int y,string help)
    {
        Label label=new Label{Text=text,Left=16,Top=y+4,Width=310,Height=26};
        // Tag keeps the default so RefreshValues can fall back to it and SelfTest can check resets
        // against it.
        NumericUpDown number=new NumericUpDown{Left=338,Top=y,Width=82,Height=28,Minimum=0,Maximum=maximum,Value=fallback,Tag=fallback};
        page.Controls.Add(label); page.Controls.Add(number); values.Add(key,number);
        tips.SetToolTip(label,help); tips.SetToolTip(number,help);
        number.ValueChanged+=delegate{if(!refreshing)Save(key,(int)number.Value);};
    }
    void Save(string key,int value)
    {
        // Short-circuiting means no write is tried while the panel is disabled or the file is
        // missing.
        if(!Enabled||!File.Exists(ini())||!WritePrivateProfileString(Section(key),key,value.ToString(),ini()))
        {
            // Reloading from the file puts the controls back to what is actually stored, so the
            // failed edit does not stay on screen.
            RefreshValues(Enabled);
            MessageBox.Show(this,"Could not save the glass setting. Check settings file write access.","Glass settings");
        }
    }
    internal void RefreshValues(bool available)
    {
        // The flag stays set until the end, so none of the assignments below trigger a save.
        refreshing=true; Enabled=available;
        SelectedIndex=selectedIndex;
        extra.Checked=available&&GetPrivateProfileInt("cockpit","extra_smoothing",0,ini())!=0;
        // The cap is set before the loop so a stored smoothing above 50 survives when extra is on.
        values["line_smoothing"].Maximum=extra.Checked?100:50;
        dark.Checked=available&&GetPrivateProfileInt("experimental","dark_screen_fix",0,ini())!=0;
        // When unavailable, seam shows checked, matching its default of 1.
        seam.Checked=!available||GetPrivateProfileInt("experimental","seam_fix",1,ini())!=0;
        // A box that has focus is skipped so a value the user is typing is not overwritten.
        foreach(KeyValuePair<string,NumericUpDown> pair in values) if(!pair.Value.ContainsFocus)
        {
            int value=available?(int)GetPrivateProfileInt(Section(pair.Key),pair.Key,(int)pair.Value.Tag,ini()):(int)pair.Value.Tag;
            // Stored values are clamped to the box's range; 120 with a maximum of 50 becomes 50.
            pair.Value.Value=Math.Max(0,Math.Min((int)pair.Value.Maximum,value));
        }
        flip.Checked=available&&GetPrivateProfileInt("cockpit","jitter_positive",1,ini())==0;
        // Tint is only cleared when unavailable; the event is reset directly because the checkbox
        // handler is suppressed while refreshing.
        if(!available&&tintEvent!=null) {tintEvent.Reset();tint.Checked=false;}
        refreshing=false;
    }
    protected override void Dispose(bool disposing)
    {
        if(disposing)
        {
            // The event is reset before disposal so the flag does not stay signalled.
            if(tintEvent!=null) {tintEvent.Reset();tintEvent.Dispose();}
            tips.Dispose();
        }
        base.Dispose(disposing);
    }
    internal void SelfTest(string preview)
    {
        byte[] original=File.ReadAllBytes(ini());
        try
        {
            // Extra is checked first so line smoothing's maximum is 100 when the loop sets every
            // box to its maximum.
            extra.Checked=true; dark.Checked=true; seam.Checked=false;
            foreach(KeyValuePair<string,NumericUpDown> pair in values)
            {
                // The value is also saved directly, since a box already at its maximum raises no
                // change and writes nothing.
                pair.Value.Value=pair.Value.Maximum; Save(pair.Key,(int)pair.Value.Maximum);
                // 999 is used as the fallback so a missing key cannot pass the check.
                if(GetPrivateProfileInt(Section(pair.Key),pair.Key,999,ini())!=(uint)pair.Value.Maximum) throw new Exception("Glass option write failed: "+pair.Key);
            }
            if(GetPrivateProfileInt("cockpit","extra_smoothing",0,ini())!=1 || GetPrivateProfileInt("experimental","dark_screen_fix",0,ini())!=1 || GetPrivateProfileInt("experimental","seam_fix",1,ini())!=0) throw new Exception("New glass switches failed");
            extra.Checked=false;
            // Unchecking extra must lower smoothing from 100 to 50 on screen and in the file.
            if(values["line_smoothing"].Value!=50 || GetPrivateProfileInt("cockpit","line_smoothing",0,ini())!=50) throw new Exception("Extra smoothing clamp failed");
            flip.Checked=true;
            if(GetPrivateProfileInt("cockpit","jitter_positive",1,ini())!=0) throw new Exception("Jitter flip failed");
            tint.Checked=true;
            // WaitOne(0) tests whether the event is signalled without blocking.
            using(EventWaitHandle probe=EventWaitHandle.OpenExisting(eventName)){ if(!probe.WaitOne(0)) throw new Exception("Transient tint failed"); }
            SelectedIndex=0;
            // Each page is selected before its reset button is clicked.
            resetGlass.PerformClick(); SelectedIndex=1; resetAdvanced.PerformClick(); SelectedIndex=2; resetExperimental.PerformClick();
            // After the resets every number key must equal its default: 35 for smoothing, 100 for
            // glass strength and 0 for the rest.
            foreach(KeyValuePair<string,NumericUpDown> pair in values) if((int)GetPrivateProfileInt(Section(pair.Key),pair.Key,999,ini())!=(int)pair.Value.Tag) throw new Exception("Reset failed: "+pair.Key);
            if(extra.Checked||dark.Checked||!seam.Checked||flip.Checked||tint.Checked||tintEvent.WaitOne(0)) throw new Exception("Reset toggles failed");
            for(int p=0;p<pages.Count;p++)
            {
                // DoEvents lets the page switch paint before the form is captured.
                SelectedIndex=p; Application.DoEvents();
                Form form=FindForm();
                using(Bitmap shot=new Bitmap(form.Width,form.Height)) { form.DrawToBitmap(shot,new Rectangle(0,0,form.Width,form.Height)); shot.Save(preview+".glass-"+p+".png"); }
            }
        }
        finally
        {
            // The saved bytes are written back whether the test passes or throws, then the
            // controls are reloaded from them.
            File.WriteAllBytes(ini(),original); SelectedIndex=0; RefreshValues(true);
        }
    }
}
