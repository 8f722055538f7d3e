/*
 * Runs a desktop control panel that ties together a local MCP server, AutoCAD and AI clients. The
 * constructor builds fixed-size group boxes and hands them to a PanelStack. It then starts timers
 * that poll AutoCAD through BridgeService every 3 s and the loopback health endpoint every 1.5 s.
 * The Shown event moves content below the menu, applies the saved UI scale, starts the licence and
 * update checks and auto-starts a child MCP process running this same executable. Text typed into
 * the LISP box, or a JSON plan compiled by PlanCompiler, goes out through the bridge's Forward
 * call, and AppendLog is the shared log sink that marshals onto the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using AutocadMcpAi.AutoCAD;
using AutocadMcpAi.CAD;
using AutocadMcpAi.Licensing;

namespace AutocadMcpAi;

/// <summary>
/// Main window; it owns the bridge, the optional child MCP process, four WinForms timers and the
/// licence gate, and it releases the bridge and the child process when the form closes.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Single AutoCAD bridge used by the status poll, the LISP runner, plan chunk sending and the
    /// drawing-state copy; it is disposed in FormClosed.
    /// </summary>
    private readonly BridgeService _bridge;
    /// <summary>
    /// Assigned in BuildUi before anything reads it; ApplyLanguage resets its text on every
    /// language change.
    /// </summary>
    private Label _stackHint = null!;
    /// <summary>
    /// Client currently picked in the desktop combo, or null when the enabled list is empty or
    /// nothing is selected; OnDesktopClientChanged keeps it in step with the combo index.
    /// </summary>
    private DesktopClientConfig.Client? _desktopClient;
    private MenuStrip? _menuBar;
    private ToolStripMenuItem? _languageMenu;
    private ToolStripMenuItem? _licenceMenu;
    /// <summary>
    /// Set while CheckForUpdatesAsync runs so that the daily timer, the delayed startup check and
    /// the menu command cannot open two update dialogs at once.
    /// </summary>
    private bool _updateCheckRunning;
    /// <summary>
    /// Last AutoCAD state written to the log; null means nothing has been logged yet, so the first
    /// poll logs whichever state it finds.
    /// </summary>
    private bool? _lastAutoCadReported;
    /// <summary>
    /// Makes sure an AutoCAD error message is logged only once per outage; a successful poll clears
    /// it.
    /// </summary>
    private bool _autoCadErrorLogged;
    /// <summary>
    /// Form-wide font; ApplyLanguage replaces it when the language's family or the scaled size
    /// changes and disposes the previous instance.
    /// </summary>
    private Font? _uiFont;
    private const float UiFontSize = 9.5f;
    /// <summary>
    /// Child MCP process started by this window. It stays null when the server was found already
    /// running or was started elsewhere.
    /// </summary>
    private Process? _localMcpProcess;
    private const string LocalBaseUrl = "http://127.0.0.1:8765";
    private const string LocalMcpUrl = "http://127.0.0.1:8765/mcp";
    private const string LocalHealthUrl = "http://127.0.0.1:8765/health";
    /// <summary>
    /// Design-size minimum client area; ApplyUiScale multiplies these by the UI scale, so 0.75
    /// gives 825×600.
    /// </summary>
    private const int DesignMinWidth = 1100;
    private const int DesignMinHeight = 800;
    /// <summary>
    /// Makes ApplyUiScale run only once, because it multiplies current positions and sizes and a
    /// second pass would shrink or grow them again.
    /// </summary>
    private bool _scaleApplied;
    /// <summary>
    /// Re-entrancy guard; SyncWindowToContent sets ClientSize, which raises Resize, and this flag
    /// stops the Resize handler and nested syncs from running the stack layout mid-update.
    /// </summary>
    private bool _syncing;
    private Panel? _stackHost;
    private PanelStack? _stack;

    private readonly TextBox _logBox = new();
    private readonly Label _mcpStatus = new();
    private readonly Label _mcpDetail = new();
    private readonly Label _mcpProcess = new();
    private readonly TextBox _mcpUrlBox = new();
    private readonly Label _acadStatus = new();
    private readonly Label _lastResult = new();
    private readonly TextBox _lispBox = new();
    private readonly Label _lispResult = new();
    private readonly Label _aiWebDetail = new();
    private readonly Label _aiDesktopDetail = new();
    private readonly Label _aiClientStatus = new();
    private readonly Label _aiExeLabel = new();
    private readonly ComboBox _aiClientCombo = new();
    private readonly List<DesktopClientConfig.Client> _desktopClients = new();
    private readonly System.Windows.Forms.Timer _acadTimer = new();
    private readonly System.Windows.Forms.Timer _mcpTimer = new();
    private readonly LicenceGate _licence = new();
    private readonly System.Windows.Forms.Timer _licenceTimer = new();
    private readonly System.Windows.Forms.Timer _updateTimer = new();
    /// <summary>
    /// Time of the last start attempt; StartLocalMcp ignores a new attempt within 10 s of it.
    /// MinValue lets the first attempt through.
    /// </summary>
    private DateTime _lastMcpStartUtc = DateTime.MinValue;
    /// <summary>
    /// Menu items paired with their text keys so that ApplyLanguage can reset their text after a
    /// language switch.
    /// </summary>
    private readonly List<(ToolStripItem Item, string Key)> _localizedItems = new();
    /// <summary>
    /// Default used only until the constructor loads the saved scale from GuiSettings.
    /// </summary>
    private float _uiScale = 0.75f;
    /// <summary>
    /// Stack panels in display order, each with its title key and its height at build time; used
    /// for retitling, scaling and window sizing.
    /// </summary>
    private readonly List<(string Key, Control Panel, int NaturalH)> _stackPanels = new();

    public MainForm()
    {
        this.Text = "AutoCAD MCP AI — For ALL AI (Web + Desktop)";
        this.Width = 1240;
        this.Height = 1240;
        this.MinimumSize = new Size(1000, 520);
        this.StartPosition = FormStartPosition.CenterScreen;
        this.BackColor = Color.FromArgb(245, 246, 248);
        this.AutoScroll = false;
        this.MaximizeBox = true;
        this.MinimizeBox = true;
        // Keeps a maximised window inside the working area. Any failure from Screen lookup is
        // ignored so construction can go on.
        try { this.MaximizedBounds = Screen.FromControl(this).WorkingArea; } catch { }
        // While SyncWindowToContent is resizing the window it sets _syncing, and this handler
        // skips the relayout that sync does itself at the end.
        this.Resize += (_, _) => { if (_syncing) return; _stack?.Apply(); };

        // The scale must be known before the font is built, because the form font size is
        // UiFontSize times the scale, for example 9.5 × 0.75 = 7.125 pt.
        _uiScale = GuiSettings.LoadUiScale();
        _uiFont = new Font("Segoe UI", UiFontSize * _uiScale);
        this.Font = _uiFont;

        // Initialised before BuildUi and ApplyLanguage, which both read from Localization.
        Localization.Initialize();
        _bridge = new BridgeService(new AutoCadComAdapter());

        // BuildUi comes before ApplyLanguage because ApplyLanguage relabels the controls and menu
        // items that BuildUi creates and registers.
        BuildUi();
        ApplyLanguage();
        Localization.Changed += ApplyLanguage;

        // Layout work waits for Shown, when the menu bar has its real height. ApplyMenuBarLayout
        // runs before ApplyUiScale, so the shifted positions are the ones that get scaled.
        this.Shown += async (_, _) =>
        {
            ApplyMenuBarLayout();
            ApplyUiScale();
            AppendLog("AutoCAD MCP AI " + Application.ProductVersion);
            // The licence init and the delayed update check are not awaited, so AutoCAD checking
            // and MCP auto-start go ahead without waiting for them.
            _ = InitLicenceAsync();
            _ = CheckForUpdatesAfterDelayAsync();
            AppendLog("Any Web AI - MCP - AutoCAD");
            AppendLog("Golden v0.9.4.9 core preserved.");
            AppendLog("No Cloudflare tunnel or public MCP URL is required.");
            CheckAutoCad();
            // Auto-start is awaited before the first status read, so the status labels reflect the
            // start attempt.
            await AutoStartLocalMcpAsync();
            await UpdateLocalMcpStatusAsync();
        };

        // Stops the two polling timers first so that no tick touches the bridge after it is
        // disposed; the child process is killed without a log line because the form is going away.
        this.FormClosed += (_, _) =>
        {
            _acadTimer.Stop();
            _mcpTimer.Stop();
            StopLocalMcp(false);
            _bridge.Dispose();
        };

        _acadTimer.Interval = 3000;
        // The first timed AutoCAD check comes 3 s after construction; Shown also runs one check
        // straight away.
        _acadTimer.Tick += (_, _) => CheckAutoCad();
        _acadTimer.Start();
        _mcpTimer.Interval = 1500;
        // The 900 ms request timeout in UpdateLocalMcpStatusAsync is shorter than this 1.5 s
        // interval, so a poll normally ends before the next tick starts one.
        _mcpTimer.Tick += async (_, _) => await UpdateLocalMcpStatusAsync();

        _licenceTimer.Interval = 21600000; // 6h heartbeat
        _licenceTimer.Tick += async (_, _) =>
        {
            // The timer fires on its fixed interval, but a network refresh happens only when the
            // licence gate reports that a heartbeat is due.
            if (_licence.NeedsHeartbeat) await _licence.RefreshAsync();
        };
        _licenceTimer.Start();
        // Raised by the licence gate possibly off the UI thread; OnLicenceChanged marshals back
        // before touching the menu.
        _licence.Changed += OnLicenceChanged;

        _updateTimer.Interval = 86400000; // 24h update check
        _updateTimer.Tick += async (_, _) => await CheckForUpdatesAsync(manual: false);
        _updateTimer.Start();

        // Started last, after every handler it depends on is attached.
        _mcpTimer.Start();
    }

    /// <summary>
    /// Builds the menu bar, the header labels and a host panel, then adds the five section group
    /// boxes to a PanelStack that stacks them inside the host.
    /// </summary>
    private void BuildUi()
    {
        _menuBar = BuildMenuBar();
        Controls.Add(_menuBar);

        Controls.Add(new Label { Text = Localization.T("ui.header"), Font = new Font("Segoe UI", 23, FontStyle.Bold), AutoSize = true, Location = new Point(28, 18) });
        Controls.Add(new Label { Text = Localization.T("ui.subtitle"), AutoSize = true, ForeColor = Muted, Location = new Point(31, 58) });
        _stackHint = new Label { Text = Localization.T("ui.stack.hint"), AutoSize = true, ForeColor = Muted, Location = new Point(31, 76) };
        Controls.Add(_stackHint);

        // Placed at design coordinates; ApplyMenuBarLayout later moves it down by the menu height
        // and SyncWindowToContent sets its height from the panels.
        _stackHost = new Panel { Location = new Point(0, 96), Size = new Size(1180, 1000), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, BackColor = Color.Transparent };
        Controls.Add(_stackHost);

        // The order of this array is the order of the panels in the stack, and each entry keeps
        // the title key so the titles can change with the language.
        var sections = new (GroupBox Box, string TitleKey)[]
        {
            (BuildAiSurfaceGroup(), "ui.section.ai"),
            (BuildLocalMcpGroup(), "ui.section.localmcp"),
            (BuildAutoCadGroup(), "ui.section.autocad"),
            (BuildLispGroup(), "ui.section.lisp"),
            (BuildLogGroup(), "ui.log.title"),
        };
        // The stack reads the form font, falling back to Font when _uiFont is null, and uses the
        // given padding around the panels.
        _stack = new PanelStack(this, _stackHost, _uiFont ?? Font, new Padding(28, 0, 28, 8));
        foreach (var s in sections)
        {
            var box = s.Box;
            _stackHost.Controls.Add(box);
            // Docking and position are cleared because PanelStack, not the design coordinates,
            // decides where each box sits.
            box.Dock = DockStyle.None;
            box.Left = 0;
            box.Top = 0;
            // The title is passed separately from the box's own Text so the stack can later
            // retitle it through SetTitle.
            _stack.Add(box, Localization.T(s.TitleKey), box.Height, 32);
            // Stores the height at build time; ApplyUiScale and SyncWindowToContent read the
            // panel's live height later.
            _stackPanels.Add((s.TitleKey, box, box.Height));
        }
    }

    /// <summary>
    /// Retitles each stack panel from its stored key after a language change, then refits the
    /// window because the panel set or its heights may have shifted.
    /// </summary>
    private void RescanStackPanels()
    {
        if (_stack == null) return;
        foreach (var (titleKey, box, _) in _stackPanels)
            _stack.SetTitle(box, Localization.T(titleKey));
        SyncWindowToContent();
    }

    /// <summary>
    /// Builds the two-column AI section, with web AI on the left at x 18 and desktop AI clients on
    /// the right at x 600, plus shared status labels below. The sizes are design pixels.
    /// </summary>
    private GroupBox BuildAiSurfaceGroup()
    {
        var g = new GroupBox { Text = Localization.T("ui.section.ai"), Location = new Point(28, 88), Size = new Size(1180, 306), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        g.Controls.Add(new Label { Text = Localization.T("ui.ai.desc"), Location = new Point(18, 24), Size = new Size(1120, 34), ForeColor = Muted });
        // ---- left column: Web AI ----
        g.Controls.Add(new Label { Text = Localization.T("ui.ai.web.title"), Location = new Point(18, 64), Size = new Size(555, 22), Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Green });
        g.Controls.Add(new Label { Text = Localization.T("ui.ai.web.how"), Location = new Point(18, 88), Size = new Size(555, 40), ForeColor = Muted });
        g.Controls.Add(new Label { Text = Localization.T("ui.ai.toolsWeb"), Location = new Point(18, 130), Size = new Size(555, 22), Font = new Font("Segoe UI", 9, FontStyle.Bold) });
        _aiWebDetail.Location = new Point(18, 156); _aiWebDetail.Size = new Size(555, 24); _aiWebDetail.ForeColor = Muted;
        g.Controls.Add(_aiWebDetail);
        Button b2 = MakeButton(Localization.T("btn.copyUrl"), 18, 186, 130, 34);
        b2.Click += (_, _) => CopyLocalMcpUrl();
        g.Controls.Add(b2);
        Button b3 = MakeButton(Localization.T("btn.selectSites"), 156, 186, 150, 34);
        b3.Click += (_, _) => OpenAiSiteSelector();
        g.Controls.Add(b3);
        Button b4 = MakeButton(Localization.T("btn.openExtensionFolder"), 314, 186, 150, 34);
        b4.Click += (_, _) => OpenExtensionFolder();
        g.Controls.Add(b4);
        // ---- right column: Desktop AI ----
        g.Controls.Add(new Label { Text = Localization.T("ui.ai.desktop.title"), Location = new Point(600, 64), Size = new Size(558, 22), Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Green });
        g.Controls.Add(new Label { Text = Localization.T("ui.ai.desktop.how"), Location = new Point(600, 88), Size = new Size(558, 40), ForeColor = Muted });
        g.Controls.Add(new Label { Text = Localization.T("ui.ai.toolsDesktop"), Location = new Point(600, 130), Size = new Size(558, 22), Font = new Font("Segoe UI", 9, FontStyle.Bold) });
        // DropDownList keeps the user from typing a value, so the selected index always maps into
        // _desktopClients.
        _aiClientCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        _aiClientCombo.Location = new Point(600, 156); _aiClientCombo.Size = new Size(250, 26);
        _aiClientCombo.SelectedIndexChanged += (_, _) => OnDesktopClientChanged();
        g.Controls.Add(_aiClientCombo);
        Button cc = MakeButton(Localization.T("btn.copyConfig"), 860, 152, 140, 34);
        cc.Click += (_, _) => CopyDesktopConfig();
        g.Controls.Add(cc);
        Button wc = MakeButton(Localization.T("btn.writeConfig"), 1006, 152, 150, 34);
        wc.Click += (_, _) => WriteDesktopConfig();
        g.Controls.Add(wc);
        Button od = MakeButton(Localization.T("btn.openConfigFolder"), 600, 192, 170, 34);
        od.Click += (_, _) => OpenDesktopConfigFolder();
        g.Controls.Add(od);
        Button dc = MakeButton(Localization.T("btn.selectClients"), 778, 192, 160, 34);
        dc.Click += (_, _) => OpenDesktopClientSelector();
        g.Controls.Add(dc);
        _aiClientStatus.Location = new Point(600, 234); _aiClientStatus.Size = new Size(558, 40); _aiClientStatus.ForeColor = Muted;
        g.Controls.Add(_aiClientStatus);
        _aiExeLabel.Location = new Point(18, 234); _aiExeLabel.Size = new Size(555, 40); _aiExeLabel.ForeColor = Muted;
        g.Controls.Add(_aiExeLabel);

        // ---- targets (bottom) ----
        Button bt = MakeButton(Localization.T("btn.openAiTargets"), 948, 192, 208, 34);
        bt.Click += (_, _) => OpenAiTargets();
        g.Controls.Add(bt);
        return g;
    }

    /// <summary>
    /// Reloads the enabled desktop clients, refills the combo and tries to keep the previous
    /// selection. If loading throws, the error is logged and the list is left empty.
    /// </summary>
    private void RefreshAiSurface()
    {
        _desktopClients.Clear();
        try
        {
            // Enabled ids are compared case-insensitively, so an enabled "abc" matches a client
            // with Id "ABC".
            var enabled = new HashSet<string>(DesktopClientConfig.LoadEnabled(), StringComparer.OrdinalIgnoreCase);
            foreach (var c in DesktopClientConfig.LoadClients().Where(c => enabled.Contains(c.Id)))
                _desktopClients.Add(c);
        }
        catch (Exception ex)
        {
            AppendLog("DESKTOP CLIENT LIST ERROR: " + ex.Message);
        }

        // Captured before the combo is cleared, because clearing can reset the selection and
        // through the change handler null out _desktopClient.
        var previousId = _desktopClient?.Id;
        _aiClientCombo.Items.Clear();
        foreach (var c in _desktopClients)
            _aiClientCombo.Items.Add(c.Label);

        // With no previous choice the first item is picked. Otherwise the same Id is searched for,
        // and a previous id that is no longer in the list falls back to 0, so with clients [a, b]
        // and previous "x" the combo shows a.
        var select = previousId == null
            ? (_desktopClients.Count > 0 ? 0 : -1)
            : _desktopClients.FindIndex(c => string.Equals(c.Id, previousId, StringComparison.OrdinalIgnoreCase));
        if (select < 0 && _desktopClients.Count > 0)
            select = 0;
        if (select >= 0)
            _aiClientCombo.SelectedIndex = select;
        else
            _desktopClient = null;

        // Called directly so the labels are refreshed even when no selection-change event fired,
        // for example when the list is empty and no index was set.
        OnDesktopClientChanged();
    }

    /// <summary>
    /// Syncs _desktopClient with the combo and rewrites the three status labels: the stdio exe path
    /// with a warning when the file is absent, the web extension state, and the chosen client's
    /// config path, install hint and note.
    /// </summary>
    private void OnDesktopClientChanged()
    {
        var i = _aiClientCombo.SelectedIndex;
        // The bounds check turns a -1 or stale index into null instead of throwing.
        _desktopClient = i >= 0 && i < _desktopClients.Count ? _desktopClients[i] : null;

        var exe = DesktopClientConfig.ResolveExePath();
        _aiExeLabel.Text = "stdio exe: " + exe + (File.Exists(exe) ? "" : "   (AMARAN: tidak dijumpai)");
        try
        {
            // Site config failures only change the label text, so a bad site file does not stop
            // the desktop client status from being drawn.
            var en = AiSiteConfig.LoadEnabled().Count;
            _aiWebDetail.Text = Localization.T("ui.ai.extStatusFmt", AiSiteConfig.CurrentVersion(), en) + "   |   http://127.0.0.1:8765/mcp";
        }
        catch (Exception ex)
        {
            _aiWebDetail.Text = Localization.T("msg.configInvalid") + ex.Message;
        }

        if (_desktopClient == null)
        {
            _aiClientStatus.Text = Localization.T("msg.clientsEmpty");
            return;
        }

        string resolved;
        // If the config path cannot be resolved, the raw configured string is shown and tested
        // instead.
        try { resolved = DesktopClientConfig.ResolvePath(_desktopClient.Config); }
        catch { resolved = _desktopClient.Config; }

        // The not-installed line is added only when the resolved config file does not exist; the
        // note line is added only when the client has a non-blank note.
        _aiClientStatus.Text = Localization.T("ui.ai.selectedClientFmt", _desktopClient.Label, resolved)
            + (File.Exists(resolved) ? "" : Environment.NewLine + Localization.T("msg.clientNotInstalled").TrimEnd())
            + (string.IsNullOrWhiteSpace(_desktopClient.Note) ? "" : Environment.NewLine + _desktopClient.Note);
    }

    /// <summary>
    /// Builds the local MCP section: a status line, a process line, the read-only loopback URL and
    /// buttons that start, stop, check and copy. Both the health and verify buttons run the same
    /// status check with logging on.
    /// </summary>
    private GroupBox BuildLocalMcpGroup()
    {
        GroupBox group = new GroupBox { Text = Localization.T("ui.section.localmcp"), Location = new Point(28, 404), Size = new Size(1180, 300), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        group.Controls.Add(new Label { Text = Localization.T("ui.localmcp.desc"), Location = new Point(18, 24), Size = new Size(1120, 34), ForeColor = Muted });
        _mcpStatus.Text = Localization.T("ui.status.stopped");
        _mcpStatus.Location = new Point(18, 70);
        _mcpStatus.Size = new Size(430, 30);
        _mcpStatus.Font = new Font("Segoe UI", 11, FontStyle.Bold);
        _mcpStatus.ForeColor = Red;
        group.Controls.Add(_mcpStatus);
        _mcpProcess.Text = Localization.T("ui.process.label");
        _mcpProcess.Location = new Point(18, 108);
        _mcpProcess.Size = new Size(650, 26);
        _mcpProcess.ForeColor = Muted;
        group.Controls.Add(_mcpProcess);

        // This label uses a fixed bold font at UiFontSize, so it does not follow the language font
        // family.
        group.Controls.Add(new Label { Text = Localization.T("ui.btn.loopback"), Location = new Point(18, 150), AutoSize = true, Font = new Font("Segoe UI", UiFontSize, FontStyle.Bold) });
        _mcpUrlBox.Location = new Point(115, 146);
        _mcpUrlBox.Size = new Size(490, 30);
        _mcpUrlBox.ReadOnly = true;
        _mcpUrlBox.Text = LocalMcpUrl;
        group.Controls.Add(_mcpUrlBox);
        Button StartBtn = MakeButton(Localization.T("btn.start"), 625, 142, 155, 38);
        StartBtn.Click += (_, _) => StartLocalMcp();
        group.Controls.Add(StartBtn);
        Button StopBtn = MakeButton(Localization.T("btn.stop"), 790, 142, 90, 38);
        // Passing true makes the stop visible in the log, unlike the silent stop used on form
        // close.
        StopBtn.Click += (_, _) => StopLocalMcp(true);
        group.Controls.Add(StopBtn);
        Button healthBtn = MakeButton(Localization.T("btn.health"), 890, 142, 125, 38);
        healthBtn.Click += async (_, _) => await UpdateLocalMcpStatusAsync(true);
        group.Controls.Add(healthBtn);
        Button CopyBtn = MakeButton(Localization.T("btn.copyUrl"), 1025, 142, 115, 38);
        CopyBtn.Click += (_, _) => CopyLocalMcpUrl();
        group.Controls.Add(CopyBtn);
        Button copyStdioBtn = MakeButton(Localization.T("btn.copyStdio"), 18, 195, 170, 38);
        copyStdioBtn.Click += (_, _) => CopyLocalStdioConfig();
        group.Controls.Add(copyStdioBtn);
        Button openFolderBtn = MakeButton(Localization.T("btn.openAppFolder"), 198, 195, 150, 38);
        openFolderBtn.Click += (_, _) => OpenAppFolder();
        group.Controls.Add(openFolderBtn);
        Button guideBtn = MakeButton(Localization.T("btn.localGuide"), 358, 195, 145, 38);
        guideBtn.Click += (_, _) => OpenLocalGuide();
        group.Controls.Add(guideBtn);
        Button verifyBtn = MakeButton(Localization.T("btn.verify"), 518, 195, 120, 38);
        verifyBtn.Click += async (_, _) => await UpdateLocalMcpStatusAsync(true);
        group.Controls.Add(verifyBtn);
        _mcpDetail.Text = Localization.T("msg.localmcp.notRunning");
        _mcpDetail.Location = new Point(18, 248);
        _mcpDetail.Size = new Size(1120, 28);
        _mcpDetail.ForeColor = Muted;
        group.Controls.Add(_mcpDetail);
        return group;
    }

    /// <summary>
    /// Builds the AutoCAD section, which has a status label that CheckAutoCad updates and a button
    /// to run that check on demand.
    /// </summary>
    private GroupBox BuildAutoCadGroup()
    {
        GroupBox group = new GroupBox { Text = Localization.T("ui.section.autocad"), Location = new Point(28, 714), Size = new Size(1180, 80), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        _acadStatus.Text = Localization.T("ui.status.disconnected");
        _acadStatus.Location = new Point(18, 27);
        _acadStatus.Size = new Size(850, 25);
        _acadStatus.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        _acadStatus.ForeColor = Red;
        group.Controls.Add(_acadStatus);
        Button checkButton = MakeButton(Localization.T("btn.checkAcad"), 900, 21, 150, 40);
        checkButton.Click += (_, _) => CheckAutoCad();
        group.Controls.Add(checkButton);
        return group;
    }

    /// <summary>
    /// Builds the LISP section: a monospace input box, run, clear and upload buttons, buttons that
    /// copy the AI brief and the drawing state, and a result label shared by those actions.
    /// </summary>
    private GroupBox BuildLispGroup()
    {
        GroupBox group = new GroupBox { Text = Localization.T("ui.section.lisp"), Location = new Point(28, 804), Size = new Size(1180, 214), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        _lispBox.Multiline = true;
        _lispBox.ScrollBars = ScrollBars.Both;
        _lispBox.WordWrap = false;
        _lispBox.Font = new Font("Consolas", UiFontSize);
        _lispBox.Location = new Point(18, 26);
        _lispBox.Size = new Size(1000, 100);
        _lispBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        group.Controls.Add(_lispBox);
        Button lispRunButton = MakeButton(Localization.T("btn.run"), 1030, 26, 132, 38);
        lispRunButton.Click += (_, _) => RunLisp();
        group.Controls.Add(lispRunButton);
        Button lispClearButton = MakeButton(Localization.T("btn.clear"), 1030, 68, 132, 28);
        // Clear empties both the input and the result label, so an old result is not left next to
        // an empty box.
        lispClearButton.Click += (_, _) => { _lispBox.Clear(); _lispResult.Text = string.Empty; };
        group.Controls.Add(lispClearButton);
        Button uploadButton = MakeButton(Localization.T("btn.upload"), 1030, 100, 132, 28);
        uploadButton.Click += (_, _) => UploadLisp();
        group.Controls.Add(uploadButton);
        Button copyBriefButton = MakeButton(Localization.T("btn.copyBrief"), 1030, 132, 132, 28);
        copyBriefButton.Click += (_, _) => CopyAiBrief();
        group.Controls.Add(copyBriefButton);
        Button copyStateButton = MakeButton(Localization.T("btn.copyState"), 1030, 164, 132, 28);
        copyStateButton.Click += (_, _) => CopyDrawingState();
        group.Controls.Add(copyStateButton);
        _lispResult.Text = Localization.T("msg.ready");
        _lispResult.Location = new Point(18, 168);
        _lispResult.Size = new Size(1000, 40);
        _lispResult.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _lispResult.ForeColor = Muted;
        group.Controls.Add(_lispResult);
        return group;
    }

    /// <summary>
    /// Sends the input to AutoCAD. Trimmed text that starts with '{' is treated as a plan and goes
    /// to RunPlan, text that starts with '(' is forwarded as one LISP expression, and anything else
    /// is rejected with a hint.
    /// </summary>
    private void RunLisp()
    {
        string text = _lispBox.Text.Trim();
        if (text.Length == 0)
        {
            _lispResult.Text = Localization.T("msg.nothingToRun");
            _lispResult.ForeColor = Color.Orange;
            return;
        }

        if (text.StartsWith('{'))
        {
            RunPlan(text);
            return;
        }

        string command = text;
        if (!command.StartsWith('('))
        {
            _lispResult.Text = Localization.T("msg.mustStartWith");
            _lispResult.ForeColor = Color.Orange;
            return;
        }

        _lispResult.Text = Localization.T("msg.sending");
        _lispResult.ForeColor = Muted;
        // Pumps messages so the "sending" text paints before the blocking Forward call holds the
        // UI thread.
        Application.DoEvents();

        try
        {
            // Line breaks are flattened so a multi-line reply fits the one-line result label and
            // log entry: "A\r\nB" becomes "A   |  B".
            string result = _bridge.Forward(command).Replace("\r", " ").Replace("\n", "  |  ").Trim();
            _lispResult.Text = Localization.T("msg.lispDispatchedFmt", command.Length, result);
            _lispResult.ForeColor = Color.Green;
            AppendLog(Localization.T("msg.lispDispatchedFmt", command.Length, result));
        }
        catch (Exception ex)
        {
            _lispResult.Text = Localization.T("msg.error") + ex.Message;
            _lispResult.ForeColor = Color.Red;
            AppendLog(Localization.T("msg.lispErrorPrefix", ex.Message));
        }
    }

    /// <summary>
    /// Loads a chosen file into the LISP box and reports its name and character count. Nothing is
    /// run until the user presses Run.
    /// </summary>
    private void UploadLisp()
    {
        using OpenFileDialog dialog = new OpenFileDialog
        {
            Title = Localization.T("dlg.lisp.title"),
            Filter = Localization.T("dlg.lisp.filter"),
            CheckFileExists = true,
            Multiselect = false,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            string content = File.ReadAllText(dialog.FileName);
            _lispBox.Text = content;
            string name = Path.GetFileName(dialog.FileName);
            _lispResult.Text = Localization.T("msg.lispLoadedFmt", name, content.Length);
            _lispResult.ForeColor = Muted;
            AppendLog("LISP dimuatkan daripada fail: " + dialog.FileName + " (" + content.Length + " aksara)");
        }
        catch (Exception ex)
        {
            _lispResult.Text = Localization.T("msg.readFailed") + ex.Message;
            _lispResult.ForeColor = Color.Red;
            AppendLog(Localization.T("msg.lispUploadFailed", ex.Message));
        }
    }

    /// <summary>
    /// Compiles a JSON plan with PlanCompiler and, if it compiles, sends the resulting chunks to
    /// AutoCAD in order through the bridge, updating the result label per chunk.
    /// </summary>
    private void RunPlan(string planJson)
    {
        _lispResult.Text = Localization.T("msg.compiling");
        _lispResult.ForeColor = Muted;
        Application.DoEvents();

        PlanCompiler.CompileResult result = new PlanCompiler().Compile(planJson);

        // When compilation fails, nothing is sent; the label shows the error count and each error
        // goes to the log.
        if (!result.Ok)
        {
            _lispResult.Text = Localization.T("msg.planRejected") + Localization.T("msg.planErrorsFmt", result.Errors.Count);
            _lispResult.ForeColor = Color.Red;
            foreach (string error in result.Errors)
                AppendLog(Localization.T("log.planError", error));
            return;
        }

        AppendLog(Localization.T("msg.planCompiledFmt",
            result.Entities, result.Layers, result.TextStyles, result.DimensionStyles,
            result.Chunks.Count, result.CharacterCount));
        // Extents are optional; when present, the first four values are logged with up to two
        // decimals, so 1234.5 shows as "1234.5".
        if (result.Extents != null)
        {
            double[] e = result.Extents;
            AppendLog(Localization.T("msg.extentsFmt",
                e[0].ToString("0.##"), e[1].ToString("0.##"), e[2].ToString("0.##"), e[3].ToString("0.##")));
        }

        // Chunks go out one by one in order, and DoEvents repaints the "part i of n" text between
        // blocking calls.
        for (int i = 0; i < result.Chunks.Count; i++)
        {
            _lispResult.Text = Localization.T("msg.sendingPartFmt", i + 1, result.Chunks.Count);
            Application.DoEvents();
            try
            {
                string reply = _bridge.Forward(result.Chunks[i]);
                AppendLog(Localization.T("log.partProgress", i + 1, result.Chunks.Count, reply.Replace("\r", " ").Replace("\n", "  |  ").Trim()));
            }
            catch (Exception ex)
            {
                _lispResult.Text = Localization.T("msg.partFailedFmt", i + 1, ex.Message);
                _lispResult.ForeColor = Color.Red;
                AppendLog(Localization.T("log.partFailedFmt", i + 1, ex.Message));
                // The first failing chunk ends the run; chunks already sent stay applied and the
                // rest are not sent.
                return;
            }
        }

        _lispResult.Text = Localization.T("msg.lispDoneFmt", result.Chunks.Count, result.Entities);
        _lispResult.ForeColor = Color.Green;
    }

    /// <summary>
    /// Instruction text for an external AI describing the plan JSON that RunPlan passes to
    /// PlanCompiler; CopyAiBrief puts it on the clipboard word for word.
    /// </summary>
    private const string AiBriefEn = @"I am using a local AutoCAD plan compiler. Do NOT write AutoLISP. Do NOT give
command-line sequences. Instead, give me a PLAN as JSON, and the compiler will
turn it into AutoCAD entities deterministically.

Reply with ONE JSON object of this exact shape:

{""plan"":[ ...ops... ]}

Supported ops (ONLY these - any other op is rejected, never guessed):

  {""op"":""style"",""name"":""ARIAL"",""font"":""arial.ttf"",""widthFactor"":1.0}
      Creates a TEXT STYLE. ""font"" may be a TrueType file (arial.ttf, isocp.ttf)
      or an SHX font (isocp.shx). This is how the FONT TYPE is chosen.

  {""op"":""dimstyle"",""name"":""MCP-DIM"",""arrowSize"":2.5,""textHeight"":3.5,
   ""textGap"":1.0,""extensionLineExtend"":1.25,""decimals"":0,""scale"":1.0}
      Creates a DIMENSION STYLE. ""arrowSize"" is the arrow size (DIMASZ).
      ""textHeight"" is the dimension text height (DIMTXT).

  {""op"":""layer"",""name"":""A-WALL"",""color"":7,""linetype"":""Continuous""}
      Creates a layer. Colours are AutoCAD indices (1 red, 2 yellow, 3 green,
      4 cyan, 5 blue, 6 magenta, 7 white/black, 8 grey).

  {""op"":""line"",""from"":[x,y],""to"":[x,y],""layer"":""0""}
  {""op"":""polyline"",""points"":[[x,y],...],""closed"":true,""layer"":""0""}
  {""op"":""rect"",""at"":[x,y],""width"":W,""height"":H,""layer"":""0""}

  {""op"":""wall"",""from"":[x,y],""to"":[x,y],""thickness"":200,""layer"":""A-WALL"",
   ""capEnds"":false}
      ONE wall segment. Give the wall AXIS (centre line); the compiler draws
      the TWO parallel faces, offsetting by thickness/2 each side.
      WARNING: a lone wall segment cannot know about its neighbours, so at
      corners its faces OVERSHOOT and cross. Use ""wallLoop"" for rooms.

  {""op"":""wallLoop"",""points"":[[x,y],[x,y],[x,y],[x,y]],""closed"":true,
   ""thickness"":200,""layer"":""A-WALL""}
      PREFERRED FOR ROOMS. Give the wall AXIS as a closed polyline (the
      centre lines of the walls, one point per corner) and the compiler
      MITERS every corner: it solves the true intersection of the two wall
      faces meeting at each vertex, producing exactly two clean closed
      polylines - an outer face and an inner face - with NO overshoot and
      NO gaps. Use this instead of one ""wall"" per side whenever walls meet.

  {""op"":""circle"",""center"":[x,y],""radius"":R,""layer"":""0""}

  {""op"":""text"",""at"":[x,y],""height"":250,""text"":""BILIK A"",
   ""style"":""ARIAL"",""layer"":""A-TEXT"",""rotation"":0}
      ""height"" is the TEXT SIZE in drawing units. ""style"" selects the font.

  {""op"":""dimlinear"",""from"":[x,y],""to"":[x,y],""at"":[x,y],
   ""dimStyle"":""MCP-DIM"",""style"":""ARIAL"",""layer"":""A-DIMS""}
  {""op"":""dimaligned"",""from"":[x,y],""to"":[x,y],""at"":[x,y],""dimStyle"":""MCP-DIM""}
      ""from""/""to"" are the measured points; ""at"" is where the dimension line sits.

  {""op"":""zoom""}
      Zooms to extents. Put this last.

NAMED RECTANGLES AND RELATIVE PLACEMENT - the compiler does the arithmetic
for you, so you never have to compute coordinates yourself:

  {""op"":""rect"",""named"":""roomA"",""at"":[0,0],""width"":3000,""height"":2500}
  {""op"":""rect"",""named"":""roomB"",
   ""relative"":{""to"":""roomA"",""edge"":""right"",""gap"":200},
   ""width"":3000,""height"":2500}
      Places roomB so its LEFT edge is 200 units right of roomA's RIGHT edge.
      ""edge"" may be right, left, top or bottom. You may also give ""width"" and
      ""height"" or let them default to the reference room's size.

MANDATORY RULES:
  1. Use ONLY the ops listed above. If you need something else, SAY SO -
     do not invent an op.
  2. Give real numbers. Never write a formula, a variable name, or a placeholder.
  3. Prefer ""named"" + ""relative"" over computing absolute coordinates. The
     compiler never makes arithmetic mistakes; you can.
  4. Use drawn dimensions, not text, for measurements.
  5. Create the text style before any text that uses it, and the dimension
     style before any dimension that uses it.
  6. Units are whatever the drawing uses (commonly millimetres). State the unit
     you are assuming at the top of your reply.
  7. Output the JSON in ONE fenced code block and nothing else in that block.

Example of a complete, valid plan:

{""plan"":[
  {""op"":""style"",""name"":""ARIAL"",""font"":""arial.ttf""},
  {""op"":""dimstyle"",""name"":""MCP-DIM"",""arrowSize"":2.5,""textHeight"":3.5,""decimals"":0},
  {""op"":""layer"",""name"":""A-WALL"",""color"":7},
  {""op"":""layer"",""name"":""A-TEXT"",""color"":3},
  {""op"":""rect"",""named"":""roomA"",""at"":[0,0],""width"":3000,""height"":2500,""layer"":""A-WALL""},
  {""op"":""rect"",""named"":""roomB"",
   ""relative"":{""to"":""roomA"",""edge"":""right"",""gap"":200},""width"":3000,""height"":2500,
   ""layer"":""A-WALL""},
  {""op"":""text"",""at"":[200,1200],""height"":250,""text"":""BILIK A"",""style"":""ARIAL"",
   ""layer"":""A-TEXT""},
  {""op"":""dimaligned"",""from"":[0,0],""to"":[3000,0],""at"":[1500,-600],
   ""dimStyle"":""MCP-DIM"",""style"":""ARIAL"",""layer"":""A-WALL""},
  {""op"":""zoom""}
]}";

    /// <summary>
    /// Copies the plan brief to the clipboard and reports its length. Clipboard failures show on
    /// the result label and are not logged.
    /// </summary>
    private void CopyAiBrief()
    {
        try
        {
            Clipboard.SetText(AiBriefEn);
            _lispResult.Text = Localization.T("msg.briefCopiedFmt", AiBriefEn.Length);
            _lispResult.ForeColor = Color.Green;
            AppendLog(Localization.T("msg.briefCopiedFmt", AiBriefEn.Length));
        }
        catch (Exception ex)
        {
            _lispResult.Text = Localization.T("msg.copyFailed") + ex.Message;
            _lispResult.ForeColor = Color.Red;
        }
    }

    /// <summary>
    /// Reads the current state from the bridge and copies it with two short instructions for an AI.
    /// If the bridge throws, nothing is copied and the label shows the error.
    /// </summary>
    private void CopyDrawingState()
    {
        try
        {
            string state = _bridge.Status();
            Clipboard.SetText(
                "Current AutoCAD state:" + Environment.NewLine +
                state + Environment.NewLine +
                "Ask the user for the drawing units and the area to work in if you need them." + Environment.NewLine +
                "Report all coordinates in the same units the drawing uses.");
            _lispResult.Text = Localization.T("msg.stateCopied");
            _lispResult.ForeColor = Color.Green;
            AppendLog("Keadaan lukisan disalin: " + state.Replace("\n", " | "));
        }
        catch (Exception ex)
        {
            _lispResult.Text = Localization.T("msg.stateCopyFailed") + ex.Message;
            _lispResult.ForeColor = Color.Red;
        }
    }

    /// <summary>
    /// Builds the log section. The read-only box is anchored on all sides so it grows with the
    /// panel, and the buttons and last-result label are pinned to the right.
    /// </summary>
    private GroupBox BuildLogGroup()
    {
        GroupBox group = new GroupBox { Text = Localization.T("ui.log.title"), Location = new Point(28, 1022), Size = new Size(1180, 190), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        _logBox.Multiline = true;
        _logBox.ReadOnly = true;
        _logBox.ScrollBars = ScrollBars.Both;
        _logBox.WordWrap = false;
        _logBox.Font = new Font("Consolas", UiFontSize);
        _logBox.BackColor = Color.White;
        _logBox.Location = new Point(18, 27);
        _logBox.Size = new Size(950, 150);
        _logBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        group.Controls.Add(_logBox);
        Button clearLogButton = MakeButton(Localization.T("btn.clearLog"), 990, 27, 140, 35);
        clearLogButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        clearLogButton.Click += (_, _) => _logBox.Clear();
        group.Controls.Add(clearLogButton);
        Button saveLogButton = MakeButton(Localization.T("btn.saveLog"), 990, 68, 140, 35);
        saveLogButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        saveLogButton.Click += (_, _) => SaveLog();
        group.Controls.Add(saveLogButton);
        _lastResult.Text = Localization.T("ui.status2.ready");
        _lastResult.Location = new Point(990, 118);
        _lastResult.Size = new Size(160, 65);
        _lastResult.ForeColor = Muted;
        _lastResult.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        group.Controls.Add(_lastResult);
        return group;
    }

    /// <summary>
    /// Starts this same executable as a hidden child with the "--mcp-http-local" argument. The
    /// licence must allow MCP, and repeated presses within 10 s of the last attempt are dropped.
    /// </summary>
    private void StartLocalMcp()
    {
        if (!EnsureLicenceForMcp()) return;
        // The timestamp is set before the try, so a failed start also blocks another attempt for
        // 10 s; at 12:00:00 a press at 12:00:07 is ignored and one at 12:00:11 goes through.
        if (DateTime.UtcNow - _lastMcpStartUtc < TimeSpan.FromSeconds(10)) return;
        _lastMcpStartUtc = DateTime.UtcNow;
        try
        {
            // A live child counts as already running. A server started elsewhere is not seen here
            // and is only picked up by the health check.
            if (_localMcpProcess is { HasExited: false })
            {
                AppendLog("LOCAL MCP: already running");
                return;
            }

            string exePath = Environment.ProcessPath ?? string.Empty;
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                throw new InvalidOperationException("Autocad_MCP_Ai.exe tidak ditemui.");

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = "--mcp-http-local",
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // Process.Start can return null, in which case the log shows an empty PID and the next
            // status poll decides what is shown.
            _localMcpProcess = Process.Start(psi);
            AppendLog($"LOCAL MCP STARTED: PID {_localMcpProcess?.Id}");
            AppendLog("LOCAL MCP ENDPOINT: http://127.0.0.1:8765/mcp");
            _lastResult.Text = Localization.T("ui.status2.starting");
        }
        catch (Exception ex)
        {
            AppendLog("LOCAL MCP START ERROR");
            AppendLog(ex.Message);
            MessageBox.Show(this, ex.Message, Localization.T("dlg.localmcp.title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Stops the child MCP process and its whole process tree, waiting up to 2.5 s for it to exit.
    /// The log flag lets the form-close path stop it silently.
    /// </summary>
    private void StopLocalMcp(bool log)
    {
        try
        {
            var process = _localMcpProcess;
            // The field is cleared before the kill, so a status poll running meanwhile does not
            // report the dying process as live.
            _localMcpProcess = null;
            if (process == null) return;
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(2500);
            }
            process.Dispose();
            if (log) AppendLog("LOCAL MCP STOPPED");
            _lastResult.Text = Localization.T("ui.status2.stopped");
        }
        catch (Exception ex)
        {
            if (log)
            {
                AppendLog("LOCAL MCP STOP ERROR");
                AppendLog(ex.Message);
            }
        }
    }

    /// <summary>
    /// Updates the MCP labels from a GET on the loopback health URL. Any failure, including a
    /// timeout, a refused connection or a non-success status, falls into the offline branch.
    /// </summary>
    private async Task UpdateLocalMcpStatusAsync(bool logResult = false)
    {
        try
        {
            // An exited child is disposed and forgotten here, so a crashed server is not shown
            // with a stale PID.
            if (_localMcpProcess is { HasExited: true })
            {
                _localMcpProcess.Dispose();
                _localMcpProcess = null;
            }

            using HttpClient client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(900) };
            using HttpResponseMessage response = await client.GetAsync(LocalHealthUrl);
            string health = await response.Content.ReadAsStringAsync();
            // A non-success status is turned into an exception so that it shares the offline
            // branch with network errors.
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {health}");

            _mcpStatus.Text = Localization.T("ui.status.running");
            _mcpStatus.ForeColor = Green;
            _mcpDetail.Text = "Loopback only | http://127.0.0.1:8765/mcp | local full MCP tool surface active.";
            // A healthy endpoint with no live child is shown as an external worker, which covers a
            // server that was already running before this window started.
            _mcpProcess.Text = _localMcpProcess is { HasExited: false }
                ? $"Process: PID {_localMcpProcess.Id} | health OK"
                : "Process: external/local worker | health OK";
            _lastResult.Text = Localization.T("ui.status2.healthy");
            if (logResult) AppendLog("LOCAL MCP HEALTH: OK");
        }
        catch
        {
            _mcpStatus.Text = Localization.T("ui.status.offline");
            _mcpStatus.ForeColor = Red;
            _mcpDetail.Text = Localization.T("msg.loopback.inactive");
            // When the endpoint is down but the child is alive, the server is reported as still
            // starting.
            _mcpProcess.Text = _localMcpProcess is { HasExited: false }
                ? $"Process: PID {_localMcpProcess.Id} | starting / health not ready"
                : Localization.T("ui.process.label");
            _lastResult.Text = Localization.T("ui.status2.offline");
            if (logResult) AppendLog("LOCAL MCP HEALTH: OFFLINE");
        }
    }

    private void CopyLocalMcpUrl()
    {
        Clipboard.SetText(LocalMcpUrl);
        AppendLog("LOCAL MCP URL COPIED: http://127.0.0.1:8765/mcp");
    }

    private static string ResolveStdioExePath() => DesktopClientConfig.ResolveExePath();

    /// <summary>
    /// Copies the stdio MCP config snippet and shows it. A missing exe is only noted in the log;
    /// the snippet is copied anyway.
    /// </summary>
    private void CopyLocalStdioConfig()
    {
        string exe = ResolveStdioExePath();
        string config = DesktopClientConfig.BuildStdioConfig();

        Clipboard.SetText(config);
        AppendLog("LOCAL STDIO MCP CONFIG COPIED: " + exe + (File.Exists(exe) ? " (exe wujud)" : " (AMARAN: exe TIDAK dijumpai pada laluan ini)"));
        MessageBox.Show(this, config, Localization.T("dlg.stdio.title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Copies and shows the config snippet for the selected desktop client, or explains that no
    /// client is selected.
    /// </summary>
    private void CopyDesktopConfig()
    {
        var c = _desktopClient;
        if (c == null)
        {
            MessageBox.Show(this, Localization.T("msg.clientsEmpty"), Localization.T("dlg.clients.title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var snippet = DesktopClientConfig.BuildSnippet(c);
        Clipboard.SetText(snippet);
        AppendLog($"DESKTOP AI CONFIG COPIED: {c.Label} (rootKey={c.RootKey})");
        MessageBox.Show(this, snippet, c.Label, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Asks DesktopClientConfig to write the selected client's config. The log line and message box
    /// carry the returned path and message whether it worked or not, with a different icon for each
    /// case.
    /// </summary>
    private void WriteDesktopConfig()
    {
        var c = _desktopClient;
        if (c == null)
        {
            MessageBox.Show(this, Localization.T("msg.clientsEmpty"), Localization.T("dlg.clients.title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var (ok, message, path) = DesktopClientConfig.Write(c);
        AppendLog($"DESKTOP AI CONFIG {(ok ? "WRITTEN" : "FAILED")}: {c.Label} -> {path} ({message})");
        MessageBox.Show(this, (ok ? Localization.T("msg.clientWriteOk") : Localization.T("msg.clientWriteFailed")) + path
            + Environment.NewLine + message + Environment.NewLine + Environment.NewLine + Localization.T("msg.desktopRestart"),
            c.Label, MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Opens the folder of the selected client's config file. When that folder does not exist yet,
    /// it tells the user and opens the parent folder instead; if the parent is missing too, nothing
    /// opens.
    /// </summary>
    private void OpenDesktopConfigFolder()
    {
        var c = _desktopClient;
        if (c == null) return;
        string resolved;
        try { resolved = DesktopClientConfig.ResolvePath(c.Config); }
        catch { resolved = c.Config; }
        string? folder = Path.GetDirectoryName(resolved);
        if (string.IsNullOrWhiteSpace(folder)) return;
        if (!Directory.Exists(folder))
        {
            MessageBox.Show(this, Localization.T("msg.clientNotInstalled") + resolved
                + Localization.T("msg.clientNotInstalledHint"),
                c.Label, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Buka folder induk jika folder konfig belum wujud.
            var parent = Path.GetDirectoryName(folder);
            if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent)) folder = parent;
            else return;
        }
        Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
    }

    private void OpenAppFolder()
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = AppContext.BaseDirectory,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Opens the local MCP guide file from the app folder through the shell, or reports it missing.
    /// The file name comes from GuideFileName.
    /// </summary>
    private void OpenLocalGuide()
    {
        string file = Localization.GuideFileName("LOCAL_MCP_GUI_GUIDE", ".md");
        string path = Path.Combine(AppContext.BaseDirectory, file);
        if (!File.Exists(path))
        {
            MessageBox.Show(this, file + " — " + Localization.T("msg.fileMissing"), Localization.T("menu.help.localguide"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    /// <summary>
    /// Builds the settings, language, licence and help menus. Items made through Localized or
    /// LocalizedDrop are registered so ApplyLanguage can relabel them.
    /// </summary>
    private MenuStrip BuildMenuBar()
    {
        var bar = new MenuStrip { Dock = DockStyle.Top, BackColor = Color.White };

        // ---- Tetapan (site, klien, folder) ----
        var settings = Localized(new ToolStripMenuItem(), "menu.settings");
        LocalizedDrop(settings, "menu.settings.sites", (_, _) => OpenAiSiteSelector());
        LocalizedDrop(settings, "menu.settings.clients", (_, _) => OpenDesktopClientSelector());
        LocalizedDrop(settings, "menu.settings.targets", (_, _) => OpenAiTargets());
        LocalizedDrop(settings, "menu.settings.extfolder", (_, _) => OpenExtensionFolder());
        settings.DropDownItems.Add(new ToolStripSeparator());
        LocalizedDrop(settings, "upd.menu", async (_, _) => await CheckForUpdatesAsync(manual: true));
        LocalizedDrop(settings, "upd.menu.reset", (_, _) =>
        {
            UpdateService.ClearSkipped();
            AppendLog(Localization.T("upd.menu.resetDone"));
        });

        // ---- Language ----
        _languageMenu = Localized(new ToolStripMenuItem(), "menu.language");
        foreach (UiLanguage lang in Localization.Languages)
        {
            // Language items show each language's native name and are not registered for
            // relabelling; the Tag holds the code that ApplyLanguage uses to set the check mark.
            var item = new ToolStripMenuItem(lang.NativeName) { Tag = lang.Code };
            // Copied into a local so each click handler captures its own language code.
            string code = lang.Code;
            item.Click += (_, _) => Localization.SetLanguage(code);
            _languageMenu.DropDownItems.Add(item);
        }

        // ---- Akaun (lesen) ----
        _licenceMenu = new ToolStripMenuItem(Localization.T("lic.menu"));
        LocalizedDrop(_licenceMenu, "lic.menu.status", (_, _) => OpenLicenceDialog());
        LocalizedDrop(_licenceMenu, "lic.menu.activate", (_, _) => OpenLicenceDialog());
        LocalizedDrop(_licenceMenu, "lic.menu.buy", (_, _) => OpenBuyPage());
        _licenceMenu.DropDownItems.Add(new ToolStripSeparator());
        LocalizedDrop(_licenceMenu, "lic.menu.check", async (_, _) => await RefreshLicenceAsync());

        // ---- Help ----
        var help = Localized(new ToolStripMenuItem(), "menu.help");
        LocalizedDrop(help, "menu.tutorial", (_, _) => OpenGuideFile(Localization.GuideFileName("TUTORIAL_2_BUTANG", ".html")));
        help.DropDownItems.Add(new ToolStripSeparator());
        LocalizedDrop(help, "menu.help.guide", (_, _) => OpenGuideFile(Localization.GuideFileName("PANDUAN_PENGGUNA", ".html")));
        LocalizedDrop(help, "menu.help.guidemd", (_, _) => OpenGuideFile(Localization.GuideFileName("PANDUAN_PENGGUNA", ".md")));
        help.DropDownItems.Add(new ToolStripSeparator());
        LocalizedDrop(help, "menu.help.localguide", (_, _) => OpenLocalGuide());
        LocalizedDrop(help, "menu.help.appfolder", (_, _) => OpenAppFolder());
        LocalizedDrop(help, "menu.help.savelog", (_, _) => SaveLog());
        help.DropDownItems.Add(new ToolStripSeparator());
        LocalizedDrop(help, "menu.help.about", (_, _) => ShowAbout());

        bar.Items.Add(settings);
        bar.Items.Add(_languageMenu);
        bar.Items.Add(_licenceMenu);
        bar.Items.Add(help);
        // Registering the strip as the main menu lets WinForms treat it as the form's menu for
        // keyboard handling.
        MainMenuStrip = bar;
        return bar;
    }

    /// <summary>
    /// Scales top-level controls and stack panels by the saved UI scale, once. A scale of 1, or
    /// zero or below, leaves the layout alone.
    /// </summary>
    private void ApplyUiScale()
    {
        if (_scaleApplied) return;
        _scaleApplied = true;
        float k = _uiScale;
        if (k <= 0f || Math.Abs(k - 1f) < 0.001f) return;
        SuspendLayout();
        try
        {
            // With k = 0.75 the minimum size becomes 825×600.
            MinimumSize = new Size((int)Math.Round(DesignMinWidth * k), (int)Math.Round(DesignMinHeight * k));
            foreach (Control c in Controls)
            {
                // The docked menu and the stack host are skipped; the host is sized later by
                // SyncWindowToContent and its panels are scaled below.
                if (c == _menuBar || c == _stackHost) continue;
                bool auto = c.AutoSize;
                // AutoSize is turned off while assigning the new size so the assignment is not
                // overridden, then put back to its old value.
                c.AutoSize = false;
                c.Location = new Point((int)Math.Round(c.Left * k), (int)Math.Round(c.Top * k));
                // Sizes are clamped to at least 1 pixel, so a 1-pixel control at 0.5 stays 1
                // rather than rounding to 0.
                c.Size = new Size(Math.Max(1, (int)Math.Round(c.Width * k)), Math.Max(1, (int)Math.Round(c.Height * k)));
                c.AutoSize = auto;
                ScaleFonts(c, k);
            }
            foreach (var (_, panel, _) in _stackPanels)
            {
                panel.Size = new Size(Math.Max(1, (int)Math.Round(panel.Width * k)), Math.Max(1, (int)Math.Round(panel.Height * k)));
                ScaleFonts(panel, k);
            }
            // Label petunjuk juga diletakkan terus pada Controls pengguna (lihat BuildUi).
            if (_stackHint != null) ScaleFonts(_stackHint, k);
        }
        finally { ResumeLayout(true); }
        // The window is refitted once after ResumeLayout so the new panel heights decide the
        // client size.
        SyncWindowToContent();
        AppendLog($"UI SCALE: {k:0.00}  |  tetingkap {Width}x{Height} (skrin kerja {Screen.FromControl(this).WorkingArea.Width}x{Screen.FromControl(this).WorkingArea.Height})");
    }

    /// <summary>
    /// Sizes the window to the stacked panels within the screen working area, then lays out the
    /// stack.
    /// </summary>
    private void SyncWindowToContent()
    {
        if (_stackHost == null || _stack == null) return;
        if (_syncing) return;
        _syncing = true;
        try
        {
            int contentH = 0;
            // Each panel adds its height plus a 6-pixel gap, so heights of 306, 300, 80, 214 and
            // 190 give 1120, and the host becomes 1128.
            foreach (var (_, panel, _) in _stackPanels)
                contentH += panel.Height + 6;
            int top = _stackHost.Top;
            int menuH = _menuBar?.Height ?? 0;
            var work = Screen.FromControl(this).WorkingArea;
            _stackHost.Height = contentH + 8;
            // The width is the widest panel plus 68 pixels of margin, capped to the working area;
            // a 1180 panel wants 1248, and a 1200-wide screen gives 1200. It is never smaller than
            // MinimumSize.Width.
            int want = Math.Min(
                ((_stackPanels.Count > 0 ? _stackPanels.Max(p => p.Panel.Width) : 1180) + 56 + 12),
                work.Width);
            int wantOuterH = Math.Min(top + _stackHost.Height + menuH + 8, work.Height);
            // The menu height is added to the wanted height and then taken away from the client
            // height, and the client height is kept at 300 or more.
            ClientSize = new Size(Math.Max(want, MinimumSize.Width), Math.Max(wantOuterH - menuH, 300));
            // If the screen cap leaves the host shorter than the room below its top, the host
            // grows to fill the client area rather than leaving a gap.
            int hostH = ClientSize.Height - _stackHost.Top;
            if (hostH > _stackHost.Height)
                _stackHost.Height = hostH;
            _stack.Apply();
        }
        finally { _syncing = false; }
    }

    /// <summary>
    /// Multiplies the font size of every descendant of root, but not root's own font. Sizes below 1
    /// pt, and changes of 0.05 pt or less, are left alone; at 0.75 a 10 pt font becomes 7.5 pt.
    /// </summary>
    private static void ScaleFonts(Control root, float scale)
    {
        foreach (Control c in root.Controls)
        {
            if (c.Font != null)
            {
                float size = c.Font.Size * scale;
                if (size >= 1f && Math.Abs(size - c.Font.Size) > 0.05f)
                    c.Font = new Font(c.Font.FontFamily, size, c.Font.Style);
            }
            ScaleFonts(c, scale);
        }
    }

    /// <summary>
    /// Moves every non-menu top-level control down by the menu height plus 4, since the controls
    /// were placed from y 0 while the menu is docked on top. Running it twice would move them
    /// twice.
    /// </summary>
    private void ApplyMenuBarLayout()
    {
        if (_menuBar == null) return;
        int dy = _menuBar.Height + 4;
        if (dy <= 0) return;
        foreach (Control c in Controls)
        {
            if (c == _menuBar) continue;
            c.Top += dy;
        }
        SyncWindowToContent();
    }

    /// <summary>
    /// Sets the item's text from the key and records the pair, so later language changes can reset
    /// it.
    /// </summary>
    private T Localized<T>(T item, string key) where T : ToolStripItem
    {
        item.Text = Localization.T(key);
        _localizedItems.Add((item, key));
        return item;
    }

    /// <summary>
    /// Creates a registered menu item under parent and attaches the click handler.
    /// </summary>
    private ToolStripMenuItem LocalizedDrop(ToolStripMenuItem parent, string key, EventHandler handler)
    {
        var item = Localized(new ToolStripMenuItem(), key);
        item.Click += handler;
        parent.DropDownItems.Add(item);
        return item;
    }

    /// <summary>
    /// Applies the current language: right-to-left flag, font family, window title, menu texts,
    /// language check marks, licence menu text, AI surface, hint text and stack titles. It runs
    /// once at construction and again on each Localization change.
    /// </summary>
    private void ApplyLanguage()
    {
        UiLanguage lang = Localization.Current;
        RightToLeft = lang.RightToLeft ? RightToLeft.Yes : RightToLeft.No;

        string family = lang.FontFamily;
        // A new font is made only when the family differs, compared case-insensitively, or the
        // size differs from UiFontSize × scale by more than 0.05 pt; otherwise the current
        // instance is kept.
        if (_uiFont == null ||
            !string.Equals(_uiFont.FontFamily.Name, family, StringComparison.OrdinalIgnoreCase) ||
            Math.Abs(_uiFont.Size - UiFontSize * _uiScale) > 0.05f)
        {
            Font? old = _uiFont;
            _uiFont = new Font(family, UiFontSize * _uiScale);
            this.Font = _uiFont;
            // The old font is disposed only after the form holds the new one, so no control is
            // left pointing at a disposed font.
            old?.Dispose();
        }

        Text = Localization.T("app.title");

        foreach (var (item, key) in _localizedItems) item.Text = Localization.T(key);

        if (_languageMenu != null)
        {
            foreach (ToolStripItem item in _languageMenu.DropDownItems)
            {
                if (item is ToolStripMenuItem menu && menu.Tag is string code)
                    menu.Checked = string.Equals(code, Localization.CurrentCode, StringComparison.OrdinalIgnoreCase);
            }
        }

        UpdateLicenceMenu();
        // This reloads the desktop client list from config as well as relabelling, so a language
        // change also picks up changes made to that config.
        RefreshAiSurface();
        if (_stackHint != null) _stackHint.Text = Localization.T("ui.stack.hint");
        RescanStackPanels();
    }

    // ---------------- Licensing ----------------

    private bool EnsureLicenceForMcp()
    {
        if (_licence.State == LicenceState.Unknown) _licence.Initialize();
        if (_licence.CanRunMcp) return true;

        AppendLog(Localization.T("lic.log.blocked") + ": " + LicenceText.Describe(_licence));
        using (var dlg = new LicenceForm(_licence))
            dlg.ShowDialog(this);

        if (_licence.CanRunMcp)
        {
            AppendLog(Localization.T("lic.log.activated"));
            return true;
        }

        MessageBox.Show(this, LicenceText.Describe(_licence), Localization.T("lic.dlg.title"),
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
    }

    /// <summary>
    /// Handles licence changes that may be raised off the UI thread by re-posting to it.
    /// BeginInvoke errors, such as a form without a handle, are swallowed.
    /// </summary>
    private void OnLicenceChanged()
    {
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(OnLicenceChanged)); } catch (Exception) { }
            return;
        }
        UpdateLicenceMenu();
    }

    private void UpdateLicenceMenu()
    {
        if (_licenceMenu == null) return;
        _licenceMenu.Text = Localization.T("lic.menu") + " — " + LicenceText.Short(_licence);
    }

    /// <summary>
    /// Initialises the licence asynchronously, logs its state, and when MCP is allowed and renewal
    /// is near logs a trial or renewal reminder.
    /// </summary>
    private async Task InitLicenceAsync()
    {
        try { await _licence.InitializeAsync(); } catch (Exception ex) { AppendLog("Licence: " + ex.Message); }
        UpdateLicenceMenu();
        AppendLog(Localization.T("lic.log.state") + ": " + LicenceText.Describe(_licence));

        if (_licence.CanRunMcp && _licence.ShouldRemindRenewal)
        {
            // A null day count is shown as 0.
            int days = _licence.DaysLeft ?? 0;
            AppendLog(Localization.T(_licence.State == LicenceState.Trial ? "lic.msg.trialEnding" : "lic.msg.renewSoon", days));
        }
    }

    /// <summary>Semak kemas kini aturcara.</summary>
    private async Task CheckForUpdatesAsync(bool manual)
    {
        // Later callers return at once while a check is running; the finally block clears the flag
        // even when the dialog or the check throws.
        if (_updateCheckRunning) return;
        _updateCheckRunning = true;
        try
        {
            UpdateManifest? manifest = await UpdateService.CheckAsync(manual);
            if (manifest == null)
            {
                // A "no update" result is logged only for manual checks, so the daily and startup
                // checks stay quiet.
                if (manual) AppendLog(Localization.T("upd.none", UpdateService.CurrentText));
                return;
            }

            AppendLog(Localization.T("upd.log.available", manifest.Latest ?? "?"));
            using var dlg = new UpdateForm(manifest);
            dlg.Owner = this;
            dlg.ShowDialog(this);
            if (dlg.Skipped) AppendLog(Localization.T("upd.log.skipped", manifest.Latest ?? "?"));
        }
        catch (Exception ex)
        {
            AppendLog("Update: " + ex.Message);
        }
        finally
        {
            _updateCheckRunning = false;
        }
    }

    /// <summary>
    /// Waits 20 s after startup before the first automatic update check. Every failure, including
    /// one from the check, is swallowed.
    /// </summary>
    private async Task CheckForUpdatesAfterDelayAsync()
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(20));
            await CheckForUpdatesAsync(manual: false);
        }
        catch (Exception) { }
    }

    /// <summary>Hentikan pemasa dan proses MCP tempatan sebelum pemasang dilancar.</summary>
    public void PrepareForUpdateExit()
    {
        try
        {
            _updateTimer.Stop();
            _licenceTimer.Stop();
            _mcpTimer.Stop();
            if (_localMcpProcess is { HasExited: false })
                _localMcpProcess.Kill(entireProcessTree: true);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Refreshes the licence from the licence gate, then updates the menu text and logs the new
    /// state.
    /// </summary>
    private async Task RefreshLicenceAsync()
    {
        await _licence.RefreshAsync();
        UpdateLicenceMenu();
        AppendLog(Localization.T("lic.log.state") + ": " + LicenceText.Describe(_licence));
    }

    /// <summary>
    /// Shows the licence dialog modally and then refreshes the licence menu text, since the dialog
    /// may have changed the state.
    /// </summary>
    private void OpenLicenceDialog()
    {
        using (var dlg = new LicenceForm(_licence))
            dlg.ShowDialog(this);
        UpdateLicenceMenu();
    }

    /// <summary>
    /// Opens the purchase page in the default browser; failures are logged.
    /// </summary>
    private void OpenBuyPage()
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = LicenceClient.BuyUrl("tahunan"), UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppendLog("Buy page: " + ex.Message);
        }
    }

    /// <summary>
    /// Opens a help file from the app folder through the shell. A missing file is reported together
    /// with the folder searched, and launch errors are shown as a warning.
    /// </summary>
    private void OpenGuideFile(string fileName)
    {
        string path = Path.Combine(AppContext.BaseDirectory, fileName);
        if (!File.Exists(path))
        {
            MessageBox.Show(this, fileName + " — " + Localization.T("msg.fileMissing")
                + " (" + AppContext.BaseDirectory + ")",
                Localization.T("menu.help.guide"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            AppendLog(Localization.T("log.guideOpened") + ": " + fileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Localization.T("msg.guideOpenFailed") + ": " + ex.Message,
                Localization.T("menu.help.guide"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Opens the ai-web-targets.json file from the app folder with its associated program, or
    /// reports the folder when the file is missing.
    /// </summary>
    private void OpenAiTargets()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "ai-web-targets.json");
        if (!File.Exists(path))
        {
            MessageBox.Show(this, Localization.T("msg.targetsMissing") + AppContext.BaseDirectory,
                Localization.T("dlg.sites.title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Localization.T("dlg.sites.title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Tetingkap pemilihan site untuk sambungan Web AI (Chrome extension).</summary>
    private void OpenAiSiteSelector()
    {
        if (!File.Exists(AiSiteConfig.ManifestPath))
        {
            MessageBox.Show(this, Localization.T("msg.manifestMissing")
                + Environment.NewLine + AiSiteConfig.ExtensionFolder,
                Localization.T("dlg.sites.title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        List<AiSiteConfig.Site> sites;
        HashSet<string> enabled;
        try
        {
            sites = AiSiteConfig.LoadSites();
            enabled = new HashSet<string>(AiSiteConfig.LoadEnabled(), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Localization.T("msg.configInvalid") + ex.Message, Localization.T("dlg.sites.title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (sites.Count == 0)
        {
            MessageBox.Show(this, Localization.T("msg.sitesEmpty"), Localization.T("dlg.sites.title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var form = new Form
        {
            Text = Localization.T("dlg.sites.title"),
            Width = 580,
            Height = 500,
            StartPosition = FormStartPosition.CenterParent,
            Font = this.Font,
            MinimizeBox = false,
            MaximizeBox = false,
            FormBorderStyle = FormBorderStyle.FixedDialog,
        };

        var list = new CheckedListBox { Left = 16, Top = 16, Width = 530, Height = 360, CheckOnClick = true };
        // Items are added in the same order as sites, which lets an item's index map straight back
        // to its site below.
        for (int i = 0; i < sites.Count; i++)
            list.Items.Add(sites[i].Label + "   " + sites[i].Url, enabled.Contains(sites[i].Url));
        form.Controls.Add(list);
        form.Controls.Add(new Label { Left = 16, Top = 386, Width = 530, Height = 40, ForeColor = Muted,
            Text = Localization.T("dlg.sites.hint") });

        var save = new Button { Text = Localization.T("btn.save"), Left = 350, Top = 428, Width = 90, Height = 30, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = Localization.T("btn.cancel"), Left = 448, Top = 428, Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
        form.Controls.Add(save);
        form.Controls.Add(cancel);
        form.AcceptButton = save;
        form.CancelButton = cancel;

        if (form.ShowDialog(this) != DialogResult.OK) return;

        // Saving with nothing ticked is refused with a warning, so the enabled list cannot become
        // empty.
        var chosen = new List<string>();
        foreach (object item in list.CheckedItems)
        {
            int index = list.Items.IndexOf(item);
            if (index >= 0) chosen.Add(sites[index].Url);
        }

        if (chosen.Count == 0)
        {
            MessageBox.Show(this, Localization.T("msg.sitesNoneSelected"), Localization.T("dlg.sites.title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var (ok, msg) = AiSiteConfig.Apply(chosen);
        // The result message is logged whether saving worked or not; only a success adds the
        // next-step instructions.
        AppendLog(msg);
        if (!ok)
        {
            MessageBox.Show(this, msg, Localization.T("dlg.sites.title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        MessageBox.Show(this,
            msg + Environment.NewLine + Environment.NewLine + Localization.T("msg.nextStepsTitle") + Environment.NewLine
            + Localization.T("msg.nextStep1") + Environment.NewLine
            + Localization.T("msg.nextStep2") + Environment.NewLine
            + Localization.T("msg.nextStep3"),
            Localization.T("dlg.sites.title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Pemilihan klien Desktop AI.</summary>
    private void OpenDesktopClientSelector()
    {
        List<DesktopClientConfig.Client> clients;
        HashSet<string> enabled;
        try
        {
            clients = DesktopClientConfig.LoadClients();
            enabled = new HashSet<string>(DesktopClientConfig.LoadEnabled(), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Localization.T("msg.configInvalid") + ex.Message, Localization.T("dlg.clients.title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (clients.Count == 0)
        {
            MessageBox.Show(this, Localization.T("msg.clientsEmpty"), Localization.T("dlg.clients.title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var form = new Form
        {
            Text = Localization.T("dlg.clients.title"),
            Width = 760,
            Height = 500,
            StartPosition = FormStartPosition.CenterParent,
            Font = this.Font,
            MinimizeBox = false,
            MaximizeBox = false,
            FormBorderStyle = FormBorderStyle.FixedDialog,
        };

        var list = new CheckedListBox { Left = 16, Top = 16, Width = 710, Height = 360, CheckOnClick = true };
        foreach (var c in clients)
        {
            string resolved;
            try { resolved = DesktopClientConfig.ResolvePath(c.Config); }
            catch { resolved = c.Config; }
            list.Items.Add($"{c.Label}   [{c.RootKey}]   {(File.Exists(resolved) ? "ada" : "tiada")}   {resolved}", enabled.Contains(c.Id));
        }
        form.Controls.Add(list);
        form.Controls.Add(new Label { Left = 16, Top = 386, Width = 710, Height = 40, ForeColor = Muted,
            Text = Localization.T("dlg.clients.hint") });

        var save = new Button { Text = Localization.T("btn.save"), Left = 530, Top = 428, Width = 90, Height = 30, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = Localization.T("btn.cancel"), Left = 628, Top = 428, Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
        form.Controls.Add(save);
        form.Controls.Add(cancel);
        form.AcceptButton = save;
        form.CancelButton = cancel;

        if (form.ShowDialog(this) != DialogResult.OK) return;

        var chosen = new List<string>();
        foreach (object item in list.CheckedItems)
        {
            int index = list.Items.IndexOf(item);
            // The index is checked against both ends of clients, so an item that cannot be mapped
            // back is skipped.
            if (index >= 0 && index < clients.Count) chosen.Add(clients[index].Id);
        }
        if (chosen.Count == 0)
        {
            MessageBox.Show(this, Localization.T("msg.clientNoneSelected"), Localization.T("dlg.clients.title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var (ok, message) = DesktopClientConfig.SaveEnabled(chosen);
        // Logged and followed by a reload even when saving reports failure; the warning box
        // follows afterwards.
        AppendLog($"DESKTOP CLIENTS SAVED: {chosen.Count} -> {string.Join(", ", chosen)}");
        RefreshAiSurface();

        if (!ok) MessageBox.Show(this, message, Localization.T("dlg.clients.title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Opens the extension folder in the shell, or reports its path when it does not exist.
    /// </summary>
    private void OpenExtensionFolder()
    {
        string folder = AiSiteConfig.ResolveExtensionFolder();
        if (!Directory.Exists(folder))
        {
            MessageBox.Show(this, Localization.T("msg.extFolderMissing") + folder, "Extension", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
    }

    /// <summary>
    /// Shows version, endpoint and client details. If the client list cannot be read, a fixed
    /// fallback text replaces it.
    /// </summary>
    private void ShowAbout()
    {
        string clients;
        try
        {
            clients = string.Join(", ", DesktopClientConfig.LoadClients().Select(c => c.Label));
        }
        catch { clients = "(ai-web-targets.json tidak dapat dibaca)"; }

        string message =
            "AutoCAD MCP AI" + Environment.NewLine +
            Localization.T("about.version") + " : " + Application.ProductVersion + Environment.NewLine +
            Localization.T("about.tagline") + " : For ALL AI - MCP - AutoCAD" + Environment.NewLine + Environment.NewLine +
            "WEB AI (HTTP http://127.0.0.1:8765/mcp)" + Environment.NewLine +
            "  " + Localization.T("ui.ai.toolsWeb") + Environment.NewLine +
            "  Gemini, ChatGPT, Claude, DeepSeek, Copilot, Perplexity, Grok, Mistral, Qwen, AI Studio" + Environment.NewLine +
            "  Semua model di tapak itu - tapak tidak perlu tahu tentang MCP." + Environment.NewLine + Environment.NewLine +
            "DESKTOP AI (stdio --mcp)" + Environment.NewLine +
            "  " + Localization.T("ui.ai.toolsDesktop") + Environment.NewLine +
            "  " + clients + Environment.NewLine +
            "  ChatGPT Desktop TIDAK menyokong MCP (setakat ini)." + Environment.NewLine + Environment.NewLine +
            Localization.T("about.extension") + " : AutoCAD MCP Bridge" + Environment.NewLine +
            Localization.T("about.nativehost") + " : com.autocad.mcp.bridge" + Environment.NewLine +
            Localization.T("about.extid") + " : YOUR_EXTENSION_ID" + Environment.NewLine +
            Localization.T("about.endpoint") + " : http://127.0.0.1:8765/mcp" + Environment.NewLine +
            Localization.T("about.copyright") + " : Copyright@IxvaFen";

        MessageBox.Show(this, message, Localization.T("about.title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Starts the local MCP server at startup unless the health endpoint already answers within 2
    /// s. Starting still goes through StartLocalMcp, with its licence check and 10 s gap.
    /// </summary>
    private async Task AutoStartLocalMcpAsync()
    {
        bool healthy = false;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            using var response = await http.GetAsync(LocalHealthUrl);
            healthy = response.IsSuccessStatusCode;
        }
        catch (Exception) { healthy = false; }

        if (healthy)
        {
            AppendLog("LOCAL MCP: sihat - auto-start dilangkau");
            return;
        }

        AppendLog("LOCAL MCP: belum hidup - auto-start...");
        StartLocalMcp();
    }

    /// <summary>
    /// Polls AutoCAD through the bridge and updates the status label every time. It logs only
    /// changes between connected and disconnected, plus the first error message of each outage.
    /// </summary>
    private void CheckAutoCad()
    {
        try
        {
            string status = _bridge.Status();
            // Line breaks in the status text are turned into separators so it fits the single-line
            // label.
            _acadStatus.Text = Localization.T("ui.status.connected") + status.Replace("\r", " ").Replace("\n", " | ");
            _acadStatus.ForeColor = Green;
            // Cleared on success so the next outage logs its error again.
            _autoCadErrorLogged = false;
            if (_lastAutoCadReported != true)
            {
                AppendLog("AUTOCAD STATUS: CONNECTED");
                _lastAutoCadReported = true;
            }
        }
        catch (Exception ex)
        {
            _acadStatus.Text = Localization.T("ui.status.autocadOffline");
            _acadStatus.ForeColor = Red;
            if (_lastAutoCadReported != false)
            {
                AppendLog("AUTOCAD STATUS: DISCONNECTED");
                _lastAutoCadReported = false;
            }
            if (!_autoCadErrorLogged)
            {
                _autoCadErrorLogged = true;
                AppendLog("AUTOCAD ERROR: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Saves the log text to a file the user picks. The suggested name carries the current date and
    /// time, for example autocad_mcp_local_log_20240101_093000.txt.
    /// </summary>
    private void SaveLog()
    {
        using SaveFileDialog dialog = new SaveFileDialog
        {
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            FileName = $"autocad_mcp_local_log_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
        };

        if (dialog.ShowDialog() == DialogResult.OK)
        {
            File.WriteAllText(dialog.FileName, _logBox.Text);
        }
    }

    /// <summary>
    /// Creates a system-styled button at fixed design coordinates; callers attach the click
    /// handler.
    /// </summary>
    private static Button MakeButton(string text, int x, int y, int width, int height)
    {
        return new Button
        {
            Text = text,
            Location = new Point(x, y),
            Size = new Size(width, height),
            UseVisualStyleBackColor = true
        };
    }

    /// <summary>
    /// Appends a time-stamped line to the log and scrolls to it. Calls from other threads are
    /// re-posted to the UI thread, and calls after disposal are dropped.
    /// </summary>
    private void AppendLog(string text)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            // Errors from BeginInvoke are ignored, so a log call during shutdown cannot throw.
            try { BeginInvoke(new Action<string>(AppendLog), text); } catch { }
            return;
        }
        _logBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {text}{Environment.NewLine}");
        // The caret is moved to the end before scrolling so the newest line is visible.
        _logBox.SelectionStart = _logBox.TextLength;
        _logBox.ScrollToCaret();
    }

    private static readonly Color Green = Color.FromArgb(20, 125, 70);
    private static readonly Color Red = Color.FromArgb(175, 55, 55);
    private static readonly Color Amber = Color.FromArgb(180, 115, 15);
    private static readonly Color Muted = Color.FromArgb(80, 86, 95);
}
