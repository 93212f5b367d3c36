/*
 * Builds a fixed-size dark install window and runs the install when its main button is clicked.
 * The constructor lays out the controls. The small builder helpers add each control to the form as
 * they create it. The install itself runs in Program.Install on a background task, and a progress
 * callback marshals updates back to the UI thread. After a successful run, the main button becomes
 * FINISH and a second click closes the form.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FenmeTia;

// WinForms setup wizard: dark body, violet accent on the install button.
internal sealed class SetupForm : Form
{
    /// <summary>
    /// Palette shared by the builders; Amber is actually violet and is used only for the install
    /// button's fill and border.
    /// </summary>
    static readonly Color Bg = Color.FromArgb(6, 7, 13);
    static readonly Color Fg = Color.FromArgb(240, 240, 245);
    static readonly Color Dim = Color.FromArgb(122, 128, 148);
    static readonly Color Line = Color.FromArgb(46, 49, 68);
    static readonly Color Amber = Color.FromArgb(124, 92, 255);

    /// <summary>
    /// Kept as fields because RunInstall reads and toggles them long after the constructor returns.
    /// </summary>
    readonly TextBox _dir, _bridgeDir;
    readonly CheckBox _desktop, _start, _bridge, _launch;
    readonly Button _install, _cancel;
    readonly ProgressBar _bar;
    readonly Label _status;

    public SetupForm()
    {
        Text = "TorsaVan";
        Icon = Program.AppIcon();
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 400);
        BackColor = Bg;
        ForeColor = Fg;
        Font = new Font("Segoe UI", 9.5f);

        // ---- header: logo, brand and tag line ------------------------------
        var brand = new Label { Text = "SELVOLOR TERMINAL", Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                                AutoSize = true, Location = new Point(96, 22) };
        var tag = new Label { Text = "v3.0.0 · order-flow terminal for ATAS X", ForeColor = Dim,
                              AutoSize = true, Location = new Point(98, 56) };
        // If the icon is null, the PictureBox gets no image; otherwise the 64px size is chosen and
        // Zoom scales it into the 60px box.
        var appIcon = Program.AppIcon();
        var logo = new PictureBox
        {
            Image = appIcon != null ? new Icon(appIcon, 64, 64).ToBitmap() : null,
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(60, 60),
            Location = new Point(24, 20)
        };

        // ---- configuration -------------------------------------------------
        L("INSTALL TO", 100);
        // Box, L, Btn and Chk add themselves to Controls, so only the header and progress controls
        // need the AddRange below.
        _dir = Box(Program.DefaultDir, 120);
        Btn("…", new Point(452, 118), 84).Click += (_, _) =>
        {
            using var d = new FolderBrowserDialog { SelectedPath = _dir.Text };
            // Appends a fixed subfolder name, so the install goes one level below the folder the
            // user picks, not into it.
            if (d.ShowDialog(this) == DialogResult.OK) _dir.Text = Path.Combine(d.SelectedPath, "SELVOLOR TERMINAL");
        };
        _start = Chk("Start Menu shortcut", 158, true);
        _desktop = Chk("Desktop shortcut", 182, true);
        var found = Program.BridgeFolder();
        var bridgeHint = "Install the ATAS X add-on (SELVOLOR Bridge + SELVOLOR Wave Clusters indicators)";
        // Checked by default only when a folder was detected; otherwise the label gets a hint
        // appended and starts unchecked.
        _bridge = Chk(found != null ? bridgeHint : bridgeHint + " (ATAS X not found, set the folder)", 206, found != null);
        _bridgeDir = Box(found ?? Program.DefaultBridgeFolder, 230);
        _bridge.CheckedChanged += (_, _) => _bridgeDir.Enabled = _bridge.Checked;
        // Set once here because CheckedChanged fires only on later changes, not for the initial
        // state.
        _bridgeDir.Enabled = _bridge.Checked;

        _launch = Chk("Launch SELVOLOR TERMINAL and open the setup guide", 266, true);

        _bar = new ProgressBar { Location = new Point(24, 304), Width = 512, Height = 8, Style = ProgressBarStyle.Continuous };
        _status = new Label { Text = "Nothing is installed system-wide; no administrator rights needed.", ForeColor = Dim,
                              AutoSize = false, Width = 512, Height = 20, Location = new Point(24, 318) };

        _install = Btn("INSTALL", new Point(332, 352), 100);
        _install.ForeColor = Color.White; _install.BackColor = Amber; _install.FlatAppearance.BorderColor = Amber;
        _cancel = Btn("CANCEL", new Point(438, 352), 98);
        _cancel.Click += (_, _) => Close();
        _install.Click += async (_, _) => await RunInstall();

        Controls.AddRange(new Control[] { brand, tag, logo, _bar, _status });
        // Pressing Enter anywhere in the form triggers the same handler as clicking INSTALL.
        AcceptButton = _install;
    }

    async System.Threading.Tasks.Task RunInstall()
    {
        // The install button doubles as the finish button after success, so a click in that state
        // only closes the form.
        if (_install.Text == "FINISH") { Close(); return; }
        // All inputs are read here on the UI thread, because the background task below must not
        // touch controls.
        var dir = _dir.Text.Trim();
        var bridge = _bridge.Checked ? _bridgeDir.Text.Trim() : null;
        var desk = _desktop.Checked;
        var start = _start.Checked;
        // Cancel is disabled too, so the window can't be dismissed through it mid-install; on
        // success only the install button is re-enabled.
        foreach (Control c in Controls)
            if (c is TextBox or CheckBox or Button) c.Enabled = false;
        try
        {
            await System.Threading.Tasks.Task.Run(() => Program.Install(dir, desk, start, bridge,
                (p, s) => BeginInvoke(new Action(() => { _bar.Value = Math.Max(0, Math.Min(100, p)); _status.Text = s; })), true));
            _status.ForeColor = Color.FromArgb(167, 139, 250);
            _status.Text = bridge != null
                ? "Installed. In ATAS X: restart it, then on a chart add the SELVOLOR Bridge indicator (and SELVOLOR Wave Clusters)."
                : "Installed.";
            // The executable is started from the chosen install folder with that folder as its
            // working directory; an exception here also lands in the catch below.
            if (_launch.Checked) Process.Start(new ProcessStartInfo(Path.Combine(dir, "SelvolorTerminal.exe")) { WorkingDirectory = dir, UseShellExecute = true });
            _install.Text = "FINISH";
            _install.Enabled = true;
            _cancel.Visible = false;
        }
        catch (Exception ex)
        {
            // The button text stays INSTALL on failure, so clicking again reruns the whole install
            // with the current inputs.
            _status.ForeColor = Color.FromArgb(240, 98, 146);
            _status.Text = "Install failed: " + ex.Message;
            foreach (Control c in Controls)
                if (c is TextBox or CheckBox or Button) c.Enabled = true;
        }
    }

    // ---- small UI builders -------------------------------------------------
    Label L(string text, int y)
    {
        var l = new Label { Text = text, ForeColor = Dim, AutoSize = true, Location = new Point(24, y) };
        Controls.Add(l);
        return l;
    }
    TextBox Box(string text, int y)
    {
        // The width of 420 from x 24 ends at 444, leaving room for the browse button placed at x
        // 452.
        var t = new TextBox { Text = text, Location = new Point(24, y), Width = 420,
                              BackColor = Color.FromArgb(16, 17, 28), ForeColor = Fg, BorderStyle = BorderStyle.FixedSingle };
        Controls.Add(t);
        return t;
    }
    Button Btn(string text, Point at, int w)
    {
        var b = new Button { Text = text, Location = at, Width = w, Height = 28, FlatStyle = FlatStyle.Flat,
                             BackColor = Bg, ForeColor = Fg };
        // Every flat button gets the dim Line border; the install button overrides it with the
        // accent afterwards.
        b.FlatAppearance.BorderColor = Line;
        Controls.Add(b);
        return b;
    }
    CheckBox Chk(string text, int y, bool on)
    {
        var c = new CheckBox { Text = text, Checked = on, AutoSize = true, Location = new Point(24, y), ForeColor = Fg };
        Controls.Add(c);
        return c;
    }
}
