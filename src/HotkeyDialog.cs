/*
 * Modal dialog that records a new hotkey by catching key presses before the read-only text box
 * sees them. Each press that carries Ctrl, Alt or Shift replaces Result, shows it in the box and
 * enables OK. The caller reads Result after OK. The layout is a fixed-width, single-column table
 * holding the instruction, the display and right-aligned buttons, and the form sizes itself around
 * that table.
 */
namespace ShortcutFile;

internal sealed class HotkeyDialog : Form
{
    private const int ContentWidth = 340;

    private readonly TextBox display;
    private readonly Button ok;
    private readonly Button cancel;

    public Hotkey Result { get; private set; }

    public HotkeyDialog(Hotkey current)
    {
        display = new TextBox
        {
            ReadOnly = true,
            TextAlign = HorizontalAlignment.Center,
            Font = new Font("Segoe UI", 12f),
            Dock = DockStyle.Fill
        };
        // OK stays disabled until a combination has been recorded.
        ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Enabled = false, AutoSize = true, MinimumSize = new Size(88, 30) };
        cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(88, 30) };
        // Result starts as the current hotkey, so it holds a valid value even if nothing new is
        // pressed.
        Result = current;

        // Sizes and margins are written for 96 DPI and scaled by the monitor's DPI.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Change hotkey";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        AcceptButton = ok;
        CancelButton = cancel;

        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        Label instruction = new()
        {
            Text = "Press the new key combination. It needs Ctrl, Alt or Shift plus a key.",
            AutoSize = true,
            MaximumSize = new Size(ContentWidth, 0),
            Margin = new Padding(0, 0, 0, 10)
        };
        display.Text = current.ToString();
        display.Margin = new Padding(0, 0, 0, 14);

        FlowLayoutPanel buttons = new()
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            Margin = new Padding(0)
        };
        cancel.Margin = new Padding(8, 0, 0, 0);
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);

        TableLayoutPanel content = new()
        {
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(14, 14, 14, 12)
        };
        // The absolute column width matches the label's MaximumSize, so the instruction wraps at
        // ContentWidth and the form grows around 340 pixels plus padding.
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ContentWidth));
        content.Controls.Add(instruction);
        content.Controls.Add(display);
        content.Controls.Add(buttons);

        Controls.Add(content);
    }

    /// <summary>
    /// Returning true swallows the key, so it is neither typed into the box nor handled further.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // keyData packs both parts: Ctrl+Alt+C arrives as C|Control|Alt, which splits into key C
        // and modifiers Control|Alt.
        Keys key = keyData & Keys.KeyCode;
        Keys modifiers = keyData & Keys.Modifiers;

        // While the user is still holding modifiers there is nothing to record yet.
        if (key is Keys.Control or Keys.ControlKey or Keys.Alt or Keys.Menu or Keys.Shift or Keys.ShiftKey)
            return true;

        // Plain Enter/Esc keep working as the dialog buttons.
        if (modifiers == Keys.None && key is Keys.Enter or Keys.Escape)
            return base.ProcessCmdKey(ref msg, keyData);

        // A plain key such as F5, pressed without a modifier, is swallowed and changes neither
        // Result nor OK.
        if (modifiers != Keys.None)
        {
            Result = new Hotkey(modifiers, key);
            display.Text = Result.ToString();
            ok.Enabled = true;
        }
        return true;
    }
}
