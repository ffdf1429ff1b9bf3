/*
 * Supplies a dark or light colour palette, with system colours taking over in high-contrast mode,
 * and applies it to WinForms controls, buttons and the window title bar. Every colour property
 * goes through Pick, which reads the shared Light flag and HighContrast on each call, so a control
 * must be styled again to follow a change. Apply walks a control tree and hands buttons to
 * StyleButton, which keeps them repainted through PaintButton when they are enabled or disabled.
 * MirinorButton draws its own face from the BackColor, FlatAppearance colours and ForeColor that
 * these methods set.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

static class MirinorTheme
{
    /// <summary>
    /// Chooses the light palette when true; every colour getter reads it at call time.
    /// </summary>
    internal static bool Light;
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr window, int attribute,
        ref int value, int size);
    internal static bool HighContrast
    {
        get { return SystemInformation.HighContrast; }
    }
    internal static Color Background
    {
        get {
            return Pick(0x0D1418, 0xEDF3F7, SystemColors.Control);
        }
    }
    internal static Color Panel
    {
        get {
            return Pick(0x17242A, 0xFFFFFF, SystemColors.Control);
        }
    }
    internal static Color Button
    {
        get {
            return Pick(0x20323A, 0xEEF4F7, SystemColors.Control);
        }
    }
    internal static Color Line
    {
        get {
            return Pick(0x304A53, 0xA9BDC8, SystemColors.ControlDark);
        }
    }
    internal static Color Text
    {
        get {
            return Pick(0xEDF7F6, 0x183142, SystemColors.ControlText);
        }
    }
    internal static Color Muted
    {
        get {
            return Pick(0xA8BCC4, 0x586F7D, SystemColors.GrayText);
        }
    }
    internal static Color Mint
    {
        get {
            return Pick(0x78D8B7, 0x168060, SystemColors.Highlight);
        }
    }
    internal static Color Selected
    {
        get {
            return Pick(0x263852, 0xD7E7EF, SystemColors.Highlight);
        }
    }
    internal static Color SelectedBorder
    {
        get {
            return Pick(0x9DB7FF, 0x3E63A8, SystemColors.Highlight);
        }
    }
    /// <summary>
    /// Unpacks a 0xRRGGBB integer into an opaque colour, for example 0x123456 gives red 0x12, green
    /// 0x34, blue 0x56. In high contrast the system fallback wins whatever Light holds.
    /// </summary>
    private static Color Pick(int dark, int light, Color fallback)
    {
        var value = Light ? light : dark;
        return HighContrast
            ? fallback
            : Color.FromArgb(255, (value >> 16) & 255,
                (value >> 8) & 255, value & 255);
    }
    internal static Icon LoadIcon()
    {
        using (var input = Assembly.GetExecutingAssembly()
                   .GetManifestResourceStream("TalraVik.ico"))
        {
            if (input == null)
                throw new InvalidOperationException(
                    "The embedded TalraVik icon is missing.");
            // The icon is cloned so the returned copy stays usable after the stream and the loaded
            // icon are disposed.
            using (var loaded = new Icon(input, new Size(48, 48)))
                return (Icon)loaded.Clone();
        }
    }
    internal static Bitmap LoadLogo()
    {
        using (var input = Assembly.GetExecutingAssembly()
                   .GetManifestResourceStream("TalraVik.png"))
        {
            if (input == null)
                throw new InvalidOperationException(
                    "The embedded TalraVik logo is missing.");
            // Image.FromStream needs its stream for the image's whole life, so a separate Bitmap
            // copy is returned before the stream closes.
            using (var loaded = Image.FromStream(input))
                return new Bitmap(loaded);
        }
    }
    /// <summary>
    /// Restyles the children of root recursively but never root itself. A control can match several
    /// casts below, and later settings win for the properties they set.
    /// </summary>
    internal static void Apply(Control root)
    {
        foreach (Control control in root.Controls)
        {
            control.ForeColor = Text;
            var panel = control as Panel;
            // The cast also matches types derived from Panel.
            if (panel != null) panel.BackColor = Panel;
            var link = control as LinkLabel;
            if (link != null)
            {
                link.LinkColor = Mint;
                link.ActiveLinkColor = Text;
                link.VisitedLinkColor = Mint;
            }
            var text = control as TextBox;
            if (text != null)
            {
                text.BackColor = Background;
                text.BorderStyle = BorderStyle.FixedSingle;
            }
            var number = control as NumericUpDown;
            if (number != null)
            {
                number.BackColor = Background;
                number.ForeColor = Text;
                number.BorderStyle = BorderStyle.FixedSingle;
            }
            var check = control as CheckBox;
            if (check != null)
            {
                check.FlatStyle = FlatStyle.Flat;
                check.UseVisualStyleBackColor = false;
            }
            var button = control as Button;
            if (button != null)
                StyleButton(button, Equals(button.Tag, "primary"));
            // A NumericUpDown's inner child controls are left alone, so its own colours above are
            // not overwritten.
            if (number == null) Apply(control);
        }
    }
    internal static void StyleButton(Button button, bool primary)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.UseVisualStyleBackColor = false;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.MouseOverBackColor = primary
            ? Pick(0x91E5C9, 0x126B50, SystemColors.Highlight)
            : Pick(0x2A424C, 0xDCE7ED, SystemColors.Control);
        button.FlatAppearance.MouseDownBackColor = primary
            ? Mint : Selected;
        // The font is replaced only when it differs, so calling this repeatedly does not keep
        // creating new Font objects.
        if (button.Font.Name != "Segoe UI" || !button.Font.Bold ||
            button.Font.Size != 10)
            button.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        // Removing the handler first keeps exactly one subscription when a button is styled more
        // than once.
        button.EnabledChanged -= ButtonEnabledChanged;
        button.EnabledChanged += ButtonEnabledChanged;
        PaintButton(button, primary);
    }
    /// <summary>
    /// Primary status is read again from Tag, so changing Tag after styling changes how the next
    /// enable or disable paints.
    /// </summary>
    static void ButtonEnabledChanged(object sender, EventArgs args)
    {
        var button = (Button)sender;
        PaintButton(button, Equals(button.Tag, "primary"));
    }
    /// <summary>
    /// A disabled button loses its primary look: it gets the plain Button fill, Muted text and Line
    /// border.
    /// </summary>
    static void PaintButton(Button button, bool primary)
    {
        button.BackColor = primary && button.Enabled
            ? Mint : Button;
        button.ForeColor = button.Enabled
            ? primary
                ? HighContrast
                    ? SystemColors.HighlightText
                    : Light ? Color.White : Background
                : Text
            : Muted;
        button.FlatAppearance.BorderColor = primary && button.Enabled
            ? Mint : Line;
    }
    /// <summary>
    /// Sets the toggle look of a button; the accessible description lets screen readers report the
    /// state that the colour shows.
    /// </summary>
    internal static void SelectButton(Button button, bool selected)
    {
        button.BackColor = selected ? Selected : Button;
        button.ForeColor = selected && HighContrast
            ? SystemColors.HighlightText : Text;
        button.FlatAppearance.BorderColor = selected ? SelectedBorder : Line;
        button.AccessibleDescription = selected ? "Selected" : "Not selected";
    }
    internal static void TitleBar(Form form)
    {
        // The title bar is left to the system in high contrast.
        if (HighContrast) return;
        try
        {
            // Each call passes a 4-byte int. Colours go through ToWin32 because the native call
            // expects COLORREF byte order, not ARGB.
            int dark = Light ? 0 : 1;
            int caption = ColorTranslator.ToWin32(Background);
            int text = ColorTranslator.ToWin32(Text);
            // Reading form.Handle creates the window handle if it does not exist yet. Return codes
            // are ignored, so unsupported attributes fail silently.
            DwmSetWindowAttribute(form.Handle, 20, ref dark, 4);
            DwmSetWindowAttribute(form.Handle, 35, ref caption, 4);
            DwmSetWindowAttribute(form.Handle, 36, ref text, 4);
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }
}
/// <summary>
/// Paints its own face so that hover and pressed colours come from FlatAppearance even though
/// PaintButton set BackColor.
/// </summary>
sealed class MirinorButton : Button
{
    bool hover;
    bool pressed;
    protected override void OnMouseEnter(EventArgs e)
    {
        hover = true;
        base.OnMouseEnter(e);
        Invalidate();
    }
    protected override void OnMouseLeave(EventArgs e)
    {
        hover = false;
        // Leaving also clears pressed, so dragging out while holding the mouse falls back to the
        // normal fill.
        pressed = false;
        base.OnMouseLeave(e);
        Invalidate();
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        pressed = true;
        base.OnMouseDown(e);
        Invalidate();
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        pressed = false;
        base.OnMouseUp(e);
        Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        if (MirinorTheme.HighContrast)
        {
            base.OnPaint(e);
            return;
        }
        // Pressed takes priority over hover, and both over BackColor; a disabled button always
        // uses the theme's plain Button colour.
        var fill = Enabled
            ? pressed
                ? FlatAppearance.MouseDownBackColor
                : hover
                    ? FlatAppearance.MouseOverBackColor
                    : BackColor
            : MirinorTheme.Button;
        using (var brush = new SolidBrush(fill))
            e.Graphics.FillRectangle(brush, ClientRectangle);
        // Width - 1 and Height - 1 keep the one-pixel border inside the client area, since the pen
        // draws on the rectangle's right and bottom edges.
        using (var pen = new Pen(FlatAppearance.BorderColor))
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
            Enabled ? ForeColor : MirinorTheme.Muted,
            TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter |
            TextFormatFlags.VerticalCenter);
        // The focus rectangle is inset 4 pixels and drawn only when the keyboard focus cues are
        // shown.
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(e.Graphics,
                Rectangle.Inflate(ClientRectangle, -4, -4),
                MirinorTheme.SelectedBorder, fill);
    }
}
