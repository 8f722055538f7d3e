namespace AutocadMcpAi;

sealed partial class PanelStack
{
    // Width each panel had when first laid out (its design width). The panels keep it, because
    // their controls keep their design positions; MainForm fits the window around them.
    private readonly Dictionary<Control, int> _designWidths = new();

    /// <summary>
    /// Lays the panels out top to bottom inside the host's margins, each at its expanded or
    /// collapsed height, with its title and its toggle button at the right of the title band.
    /// </summary>
    public void Apply()
    {
        // Setting bounds raises layout and resize events that may call back into Apply.
        if (_applying) return;
        _applying = true;
        _stackHost.SuspendLayout();
        try
        {
            int y = _outerMargin.Top;
            foreach (var item in _items)
            {
                var panel = item.Panel;
                if (!_designWidths.ContainsKey(panel)) _designWidths[panel] = panel.Width;
                int width = _designWidths[panel];
                item.CurrentHeight = item.Collapsed ? item.CollapsedHeight : item.ExpandedHeight;
                // The last panel stretches down to the visible bottom of the host (less its margin
                // and the gap MainForm counts after each panel) when there is room, as MainForm
                // expects of its log section.
                if (item == _items[_items.Count - 1] && !item.Collapsed)
                {
                    int bottom = Math.Min(_stackHost.ClientSize.Height, (_stackHost.Parent?.ClientSize.Height ?? 0) - _stackHost.Top);
                    item.CurrentHeight = Math.Max(item.CurrentHeight, bottom - _outerMargin.Bottom - 6 - y);
                }
                panel.SetBounds(_outerMargin.Left, y, width, item.CurrentHeight);
                panel.Text = item.Title;
                // A collapsed panel shows only its title band, so its content is hidden.
                foreach (Control child in panel.Controls)
                    if (child != item.Toggle) child.Visible = !item.Collapsed;
                if (item.Toggle != null)
                {
                    item.Toggle.Text = item.Collapsed ? CollapsedMark : ExpandedMark;
                    // The form's current font: MainForm disposes the font it replaces on a
                    // language change, which may be the title font the toggle got in Add.
                    item.Toggle.Font = _form.Font;
                    // Tall enough for one line of that font (Mono draws no text that does not fit).
                    item.Toggle.SetBounds(width - item.Toggle.Width - 8, 1, item.Toggle.Width, Math.Max(20, _form.Font.Height + 6));
                    item.Toggle.BringToFront();
                }
                y += item.CurrentHeight + 6;
            }
            // The host is widened to hold the widest panel inside its margins.
            int needed = _designWidths.Values.DefaultIfEmpty(0).Max() + _outerMargin.Horizontal;
            if (_stackHost.Width < needed) _stackHost.Width = needed;
        }
        finally
        {
            _stackHost.ResumeLayout(true);
            _applying = false;
        }
    }
}
