/*
 * Keeps an ordered list of panels, each with a button that flips its collapsed flag and a 24 px
 * top band that can be dragged to move the panel up or down the list. Adding, toggling, retitling,
 * reordering and releasing a drag each end in a call to Apply. The three drag fields are shared by
 * every panel's mouse handlers, so only one drag can be active at a time.
 */
namespace AutocadMcpAi;

/// <summary>
/// Tumpukan panel ber-accordion: setiap panel punya tombol — / + untuk
/// menggulung/membuka kontennya, dan handle di judulnya untuk di-drag ke posisi
/// baru.
/// </summary>
sealed partial class PanelStack
{
    public const string CollapsedMark = "+";
    public const string ExpandedMark = "–";

    private readonly Form _form;
    private readonly Panel _stackHost;
    private readonly Font _titleFont;
    private readonly Padding _outerMargin;
    private readonly List<Item> _items = new();
    private bool _applying;
    private bool _dragging;
    private Control? _dragHandle;
    private int _dragOffsetY;

    public PanelStack(Form form, Panel stackHost, Font titleFont, Padding outerMargin)
    {
        _form = form;
        _stackHost = stackHost;
        _titleFont = titleFont;
        _outerMargin = outerMargin;
    }

    public bool AnyCollapsed => _items.Any(i => i.Collapsed);

    public int Count => _items.Count;

    /// <summary>
    /// Each panel starts expanded, with CurrentHeight equal to expandedHeight. The toggle is added
    /// inside the panel itself and is not positioned here.
    /// </summary>
    public void Add(Control panel, string title, int expandedHeight, int collapsedHeight = 32)
    {
        var item = new Item
        {
            Panel = panel,
            Title = title,
            ExpandedHeight = expandedHeight,
            CollapsedHeight = collapsedHeight,
            CurrentHeight = expandedHeight
        };
        _items.Add(item);
        panel.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
        var btn = new Button
        {
            Text = ExpandedMark,
            Width = 26,
            Height = 20,
            FlatStyle = FlatStyle.System,
            Font = _titleFont,
            TabStop = false,
            Cursor = Cursors.Hand
        };
        // The lambda captures this panel, so Toggle later finds its item by reference.
        btn.Click += (_, _) => Toggle(panel);
        panel.Controls.Add(btn);
        // Keeps the button above the panel's other child controls.
        btn.BringToFront();
        item.Toggle = btn;
        HookDragHandle(panel);
    }

    public void SetTitle(Control panel, string title)
    {
        var item = _items.FirstOrDefault(i => i.Panel == panel);
        if (item == null) return;
        item.Title = title;
        Apply();
    }

    private void HookDragHandle(Control panel)
    {
        // Handle = area judul (24 px pertama). Klik-tarik di situ mengubah urutan.
        panel.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            // Presses below the header band are ignored, so clicks on the panel's content never
            // start a drag.
            if (e.Y > HeaderBand()) return;
            _dragging = true;
            _dragHandle = panel;
            _dragOffsetY = e.Y;
            // Capture keeps MouseMove and MouseUp coming to this panel even after the pointer
            // leaves it.
            panel.Capture = true;
            panel.Cursor = Cursors.SizeAll;
        };
        panel.MouseMove += (_, e) =>
        {
            if (!_dragging || _dragHandle != panel) return;
            ReorderByDrag(panel, e.Y);
        };
        panel.MouseUp += (_, _) =>
        {
            // Only the panel that started the drag ends it.
            if (_dragHandle != panel) return;
            _dragging = false;
            _dragHandle = null;
            panel.Capture = false;
            panel.Cursor = Cursors.Default;
            Apply();
        };
    }

    private static int HeaderBand() => 24;

    private void ReorderByDrag(Control dragged, int localY)
    {
        if (_items.Count < 2) return;
        var di = _items.FindIndex(i => i.Panel == dragged);
        if (di < 0) return;
        // The pointer's Y is moved into the host's coordinates by adding the panel's Top.
        var globalY = dragged.Top + localY;
        var target = di;
        // For example, with three 100 px panels at tops 0, 100 and 200, dragging index 2 with
        // globalY 40 hits idx 0 first (midpoint 50), so the target is 0. Earlier panels stop at
        // the first midpoint below the pointer, while later panels keep the last midpoint above
        // it.
        for (var idx = 0; idx < _items.Count; idx++)
        {
            var other = _items[idx].Panel;
            if (other == dragged) continue;
            var mid = other.Top + other.Height / 2;
            if (idx < di && globalY < mid) { target = idx; break; }
            if (idx > di && globalY > mid) target = idx;
        }
        if (target == di) return;
        var item = _items[di];
        // After the removal, inserting at target puts a panel that moves down just after the panel
        // it passed. For example, moving A from [A,B,C] to target 1 gives [B,A,C].
        _items.RemoveAt(di);
        _items.Insert(target, item);
        Apply();
    }

    public void Toggle(Control panel)
    {
        var item = _items.FirstOrDefault(i => i.Panel == panel);
        if (item == null) return;
        item.Collapsed = !item.Collapsed;
        Apply();
    }

    public string Describe()
    {
        // For example, a collapsed panel shows as "Layers=kuncup", and an expanded one as its
        // title followed by "=200px". Titles are cut to 22 characters.
        return string.Join(", ", _items.Select(i => Short(i.Title) + "=" + (i.Collapsed ? "kuncup" : i.CurrentHeight + "px")));
    }

    private static string Short(string s) => s.Length <= 22 ? s : s[..22];

    private sealed class Item
    {
        public required Control Panel { get; init; }
        public string Title { get; set; } = string.Empty;
        public required int ExpandedHeight { get; init; }
        public required int CollapsedHeight { get; init; }
        public Button? Toggle { get; set; }
        public bool Collapsed { get; set; }
        public int CurrentHeight { get; set; }
    }
}
