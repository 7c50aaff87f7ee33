/*
 * Draws a searchable, filterable grid over an IdIndex and leaves each slot's drawing and click
 * behaviour to subclasses. Each frame DrawSearchGrid lays out the search field, a toolbar with mod
 * and sort dropdowns, and category and subcategory tabs. It then has the index filter and sort the
 * ids and draws only the visible slots. The selection lives in the index fields _category,
 * _subcategory, _mod and _sort, which are turned into a cached predicate so that IdIndex.Filter
 * can return early when nothing changed. IdIndex loads names once, lists ids with non-empty names,
 * and ranks matches as exact id, then name prefix, then substring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terraria;
using Terraria.ID;

namespace TerraSharp.UI;

/// <summary>A grid of items or NPCs to pull from: a search field, category tabs and a scrolling grid of icons,
/// beside a texture atlas. Items and NPCs are plain numbers: <see cref="IdIndex" /> names the ids and says which
/// exist, subclasses draw one slot each and say what clicking it does. It lives in its own window so it can stay
/// open while its pane is open.</summary>
public abstract class GridBrowser : Window
{
    // Grid geometry. The slot is 44 in vanilla; the step leaves a 4px gap for highlights to show through.
    private const int SlotSize = 44;
    private const int Gap = 4;
    /// <summary>
    /// A slot plus its gap, so each column and each row advances 48px.
    /// </summary>
    private const int Step = SlotSize + Gap;

    // Main tabs show icons from vanilla's creative-menu atlas; a subcategory strip slots in under them.
    private const int TabHeight = 32;
    private const int SubTabHeight = 24;
    // Main icon tab cells are at most this wide; subcategories keep their text tabs.
    private const int IconTabWidth = TabHeight + 6;
    private const int ToolbarHeight = SubTabHeight + 4;
    private const int MenuRowHeight = 26;
    private const int MenuRows = 10;
    private const float MenuScale = 0.78f;

    /// <summary>
    /// None means no dropdown is showing; Mod and Sort choose which list DrawMenu shows and which
    /// index a pick writes.
    /// </summary>
    private enum Menu { None, Mod, Sort }

    private readonly string _noun;
    private readonly TextField _search;
    private readonly Scroll _scroll = new Scroll();
    private readonly Scroll _menuScroll = new Scroll();
    private readonly BrowserCategory[] _categories;
    /// <summary>
    /// One entry per main category: null when it has no subcategories, otherwise an "All" tab using
    /// the parent's predicate followed by the subcategories, so _subcategory 0 always means the
    /// whole category.
    /// </summary>
    private readonly BrowserCategory[][] _subTabs;
    private readonly BrowserSort[] _sorts;
    /// <summary>
    /// The query seen on the last frame; a change resets the grid scroll.
    /// </summary>
    private string _lastQuery = "";
    private int _category;
    private int _subcategory;
    private int _mod;
    private int _sort;
    /// <summary>
    /// Mod name per id, null for vanilla ids; the array itself stays null until LoadSources runs.
    /// </summary>
    private string[]? _sources;
    /// <summary>
    /// Dropdown rows: 0 is All mods, 1 is Terraria (Mod null, matching vanilla ids), then each mod
    /// alphabetically. It stays empty when no id has a mod, which hides the mod button.
    /// </summary>
    private (string? Mod, string Label, int Count)[] _mods = Array.Empty<(string?, string, int)>();
    /// <summary>
    /// The cached predicate and the selection it was built for. Handing back the same delegate
    /// instance is what lets IdIndex.Filter's reference comparison skip refiltering.
    /// </summary>
    private Func<int, bool>? _fits;
    private (int Category, int Subcategory, int Mod) _fitsKey;
    /// <summary>
    /// Per-tab counts for tooltips, valid only for the Version and mod in _countsKey; the starting
    /// (-1, -1) forces the first fill.
    /// </summary>
    private readonly Dictionary<BrowserCategory, int> _counts = new();
    private (int Version, int Mod) _countsKey = (-1, -1);

    private Menu _menu;
    /// <summary>
    /// The open dropdown's button rectangle, recorded while the button is drawn so DrawMenu can
    /// place the panel under it.
    /// </summary>
    private Rectangle _menuAnchor;
    /// <summary>
    /// True only on the frame the button was clicked, so DrawMenu doesn't read that same click as a
    /// click outside the panel.
    /// </summary>
    private bool _menuOpened;

    protected GridBrowser(string id, string title, Vector2 position, int width, int height,
        string placeholder, string noun, IdIndex index, BrowserCategory[] categories, BrowserSort[] sorts)
        : base(id, title, position, width, height)
    {
        _noun = noun;
        _categories = categories;
        _search = new TextField(placeholder);
        _subTabs = categories.Select(category => category.Subcategories is { } subs
            ? subs.Prepend(new BrowserCategory("All", category.Fits)).ToArray()
            : null).ToArray();
        var byId = new BrowserSort("ID", null);
        var byName = new BrowserSort("Name", (a, b) => string.Compare(index.Name(a), index.Name(b), StringComparison.OrdinalIgnoreCase));
        // ID has a null order, so Filter keeps its match order; Name compares case-insensitively
        // and Filter breaks ties by id; subclass sorts follow.
        _sorts = [byId, byName, .. sorts];
        Index = index;
    }

    protected IdIndex Index { get; }

    public override bool Open
    {
        get => base.Open;
        // Opening or closing the window always drops any open dropdown.
        set { base.Open = value; _menu = Menu.None; }
    }

    public sealed override void DrawBody(Rectangle body)
    {
        if (Main.gameMenu)
        {
            Render.TextCentered(Widgets.SpriteBatch, "Enter a world to use this.", body, Widgets.Dim, 0.9f);
            return;
        }

        // Drawn after so they stay on top; the content is frozen while a dropdown is open.
        bool blocked = Widgets.Blocked;
        // Blocking keeps tabs and slots from reacting to clicks meant for the dropdown; restoring
        // the saved value keeps any block the caller had set.
        if (_menu != Menu.None) Widgets.Blocked = true;
        DrawContent(body);
        Widgets.Blocked = blocked;

        if (_menu != Menu.None) DrawMenu(body);
    }

    protected abstract void DrawContent(Rectangle body);
    protected abstract void DrawSlot(int id, Rectangle bounds, bool hot);

    /// <summary>The mod an id belongs to, or null for vanilla. Only consulted for
    /// browsers with a mod filter.</summary>
    protected virtual string? ModOf(int id) => null;

    /// <summary>The search, category tabs and grid of ids, ready for browsers whose grid is exactly that.</summary>
    protected void DrawSearchGrid(Rectangle body, int top, int bottom)
    {
        // Runs before the toolbar so _mods is filled and the mod button shows on the first frame.
        LoadSources();

        Widgets.Field(_search, new Rectangle(body.X, top, body.Width, 36));

        int toolbarY = top + 42;
        // Each step returns the y where the next row begins.
        int tabsY = DrawToolbar(body, toolbarY);
        int gridY = DrawCategories(body, tabsY);

        // Called every frame; with unchanged arguments Filter returns at once.
        Index.Filter(_search.Text, CurrentFits(), _sorts[_sort].Order);
        if (_search.Text != _lastQuery)
        {
            _lastQuery = _search.Text;
            _scroll.Reset();
        }

        // Drawn after filtering so the count matches the current results, right-aligned on the
        // toolbar row.
        Render.TextRight(Widgets.SpriteBatch, $"{Index.Ids.Count} {_noun}", new Rectangle(body.X, toolbarY, body.Width - 2, ToolbarHeight), Widgets.Dim, 0.8f);

        var gridOuter = new Rectangle(body.X, gridY, body.Width, bottom - gridY);
        Widgets.Panel(gridOuter, Widgets.InnerBg);
        // The grid is inset 10px on the left, top and bottom and 24px on the right.
        DrawGrid(Index.Ids, new Rectangle(gridOuter.X + 10, gridOuter.Y + 10, gridOuter.Width - 34, gridOuter.Height - 20));
    }

    // Reads every name a mod filter can offer, once.
    private void LoadSources()
    {
        if (_sources != null) return;

        // All yields ascending ids, so the last one sizes the lookup: ids up to 5000 give a
        // 5001-entry array.
        int[] ids = Index.All().ToArray();
        _sources = new string[ids.Length == 0 ? 0 : ids[^1] + 1];
        var counts = new Dictionary<string, int>();
        foreach (int id in ids)
        {
            string? mod = ModOf(id);
            if (mod == null) continue;
            _sources[id] = mod;
            counts[mod] = counts.TryGetValue(mod, out int number) ? number + 1 : 1;
        }
        // With no modded ids, _mods stays empty and the mod filter is never drawn.
        if (counts.Count == 0) return;

        // For example, 100 ids of which 30 come from mods give "All mods" 100 and "Terraria" 70.
        var mods = new List<(string? Mod, string Label, int Count)>
        {
            (null, "All mods", ids.Length),
            (null, "Terraria", ids.Length - counts.Values.Sum()),
        };
        mods.AddRange(counts.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => ((string?)pair.Key, pair.Key, pair.Value)));
        _mods = mods.ToArray();
    }

    /// <summary>
    /// Ids past the array read as vanilla (null).
    /// </summary>
    private string? Source(int id) => id < _sources!.Length ? _sources[id] : null;

    private Func<int, bool> WithMod(Func<int, bool> fits)
    {
        // Row 0 (All mods) passes the category predicate through unchanged.
        if (_mod == 0) return fits;
        string? source = _mods[_mod].Mod;
        // On the Terraria row source is null, so only ids with no recorded mod pass.
        return id => Source(id) == source && fits(id);
    }

    private Func<int, bool> CurrentFits()
    {
        if (_fits != null && _fitsKey == (_category, _subcategory, _mod)) return _fits;

        _fitsKey = (_category, _subcategory, _mod);
        var subs = _subTabs[_category];
        // With subcategories, _subcategory indexes the strip including its prepended All tab;
        // otherwise the main category's own predicate is used.
        var category = subs != null ? subs[_subcategory] : _categories[_category];
        return _fits = WithMod(category.Fits);
    }

    private int CountOf(BrowserCategory tab)
    {
        // A Refresh bumps Version and a mod pick changes the key; either one discards every count.
        if (_countsKey != (Index.Version, _mod)) { _counts.Clear(); _countsKey = (Index.Version, _mod); }
        // Count walks every id, so each tab is counted once per key, and only when its tooltip
        // first shows.
        if (!_counts.TryGetValue(tab, out int n)) _counts[tab] = n = Index.Count(WithMod(tab.Fits));
        return n;
    }

    private int DrawToolbar(Rectangle body, int y)
    {
        int x = body.X;
        // MenuButton returns its right edge, so the sort button follows 6px after it.
        if (_mods.Length != 0)
            x = MenuButton(new Rectangle(x, y, 190, ToolbarHeight), Menu.Mod, "Images/UI/Bestiary/Button_Filtering", _mods[_mod].Label) + 6;
        MenuButton(new Rectangle(x, y, 150, ToolbarHeight), Menu.Sort, "Images/UI/Bestiary/Button_Sorting", "Sort: " + _sorts[_sort].Name);
        return y + ToolbarHeight + 6;
    }

    // Draws a dropdown's face and remembers where it was, so the panel can open under it.
    private int MenuButton(Rectangle bounds, Menu menu, string icon, string label)
    {
        bool open = _menu == menu;
        // A click opens this menu, or keeps it open with the list scrolled back to the top;
        // _menuOpened shields that click from the close-on-outside check.
        if (Widgets.Button(bounds, "", open, MenuScale)) { _menu = menu; _menuOpened = true; open = true; _menuScroll.Reset(); }
        if (open) _menuAnchor = bounds;

        Widgets.Icon(GameTextures.Request(icon), new Rectangle(bounds.X + 5, bounds.Y + 4, bounds.Height - 8, bounds.Height - 8));

        // The label starts right of the square icon area.
        var text = new Rectangle(bounds.X + bounds.Height + 2, bounds.Y, bounds.Width - bounds.Height - 8, bounds.Height);
        Render.TextMid(Widgets.SpriteBatch, Render.Ellipsize(label, MenuScale, text.Width), text,
            open || Widgets.Hot(bounds) ? Widgets.Yellow : Color.White, MenuScale);
        return bounds.Right;
    }

    private void DrawMenu(Rectangle body)
    {
        // Mod rows show their id count on the right; sort rows show none.
        var entries = _menu == Menu.Mod
            ? _mods.Select(mod => (Label: mod.Label, Count: mod.Count.ToString())).ToArray()
            : _sorts.Select(sort => (Label: sort.Name, Count: "")).ToArray();
        int selected = _menu == Menu.Mod ? _mod : _sort;

        // Wide enough for its longest row, and never narrower than the button it belongs to.
        int width = (int)entries.Max(entry => Render.Measure(entry.Label, MenuScale).X + Render.Measure(entry.Count, MenuScale).X);
        int content = entries.Length * MenuRowHeight;
        // The height fits at most ten rows plus 8px of padding and never runs past the body; 15
        // entries give min(268, the space below).
        var panel = new Rectangle(_menuAnchor.X, _menuAnchor.Bottom + 2,
            Math.Max(_menuAnchor.Width, width + 56),
            Math.Min(Math.Min(entries.Length, MenuRows) * MenuRowHeight + 8, body.Bottom - _menuAnchor.Bottom - 2));
        // With 15 rows, 390px of content against 260px inside means overflow, and the rows narrow
        // by 20px.
        bool overflow = content > panel.Height - 8;

        Widgets.Panel(panel, Widgets.WindowBg);
        var inner = new Rectangle(panel.X + 4, panel.Y + 4, panel.Width - 8 - (overflow ? 20 : 0), panel.Height - 8);
        int scroll = _menuScroll.Begin(inner);
        int chosen = -1;
        for (int i = 0; i < entries.Length; i++)
        {
            var row = new Rectangle(inner.X, scroll + i * MenuRowHeight, inner.Width, MenuRowHeight);
            // Rows wholly outside the visible list are skipped.
            if (row.Bottom < inner.Y || row.Y > inner.Bottom) continue;

            bool hot = Widgets.Hot(row);
            if (hot) Render.Fill(Widgets.SpriteBatch, row, Widgets.ButtonHot);
            var text = new Rectangle(row.X + 6, row.Y, row.Width - 12, row.Height);
            Render.TextMid(Widgets.SpriteBatch, entries[i].Label, text, hot || i == selected ? Widgets.Yellow : Color.White, MenuScale);
            Render.TextRight(Widgets.SpriteBatch, entries[i].Count, text, Widgets.Dim, MenuScale);
            if (hot && Widgets.Click) chosen = i;
        }
        _menuScroll.End(inner, content);

        if (chosen >= 0)
        {
            // A pick changes the filter or order, so the grid scroll returns to the top; the next
            // CurrentFits or Filter call sees the new key.
            if (_menu == Menu.Mod) _mod = chosen; else _sort = chosen;
            _menu = Menu.None;
            _scroll.Reset();
            Widgets.Sound(SoundID.MenuTick);
        }
        else if (Widgets.Click && !_menuOpened && !Widgets.Hot(panel))
        {
            // A click outside the panel closes it without changing the selection.
            _menu = Menu.None;
        }
        _menuOpened = false;
    }

    private int DrawCategories(Rectangle body, int y)
    {
        // Switching the main tab returns the strip to its All tab.
        if (DrawTabs(body, _categories, ref _category, y, TabHeight, MenuScale))
            _subcategory = 0;
        // Main tabs are 32 tall, so advancing by IconTabWidth (38) leaves a 6px gap.
        y += IconTabWidth;
        var subs = _subTabs[_category];
        if (subs == null) return y;
        DrawTabs(body, subs, ref _subcategory, y, SubTabHeight, 0.68f);
        return y + SubTabHeight + 6;
    }

    // One row of tabs. Tabs with an icon draw a cell from vanilla's "Infinite_Icons" atlas; the text cells share
    // the row's leftover width, wide enough for their own text. Returns whether the selection changed.
    private bool DrawTabs(Rectangle body, BrowserCategory[] tabs, ref int selected, int y, int height, float scale)
    {
        int iconTabs = tabs.Count(tab => tab.Icon >= 0);
        int TabWidth(BrowserCategory tab) => (int)Math.Ceiling(Render.Measure(tab.Name, scale).X) + 16;
        int textTabs = tabs.Length - iconTabs;
        int total = body.Width - Gap * (tabs.Length - 1);
        int textWidth = tabs.Where(tab => tab.Icon < 0).Sum(TabWidth);
        // Icon cells share what the text tabs leave, clamped to 24..38px.
        int iconWidth = iconTabs == 0 ? 0 : Math.Max(SubTabHeight, Math.Min(IconTabWidth, (total - textWidth) / iconTabs));
        // For example, width 400 with 3 icon tabs and 2 text tabs of 50 and 60 gives total 384,
        // icon 38 and extra (384-110-114)/2 = 80 for each text tab.
        int extra = textTabs == 0 ? 0 : (total - textWidth - iconTabs * iconWidth) / textTabs;
        var atlas = iconTabs > 0 ? GameTextures.Request("Images/UI/Creative/Infinite_Icons") : null;

        bool changed = false;
        int x = body.X;
        for (int i = 0; i < tabs.Length; i++)
        {
            var tab = tabs[i];
            bool iconic = tab.Icon >= 0;
            var cell = new Rectangle(x, y, iconic ? iconWidth : TabWidth(tab) + extra, height);
            x += cell.Width + Gap;

            // Clicking the already selected tab changes nothing.
            if (Widgets.Button(cell, iconic ? "" : tab.Name, i == selected, scale) && i != selected)
            {
                selected = i;
                changed = true;
                _scroll.Reset();
            }
            // Counts are computed on hover, through the CountOf cache.
            if (Widgets.Hot(cell)) Widgets.Tooltip = $"{tab.Name}: {CountOf(tab)} {_noun}";
            if (iconic && atlas != null)
            {
                // Infinite_Icons has no gap between its eleven cells; shrink the source width by a texel on
                // each side so LinearClamp sampling can't pick up the next tab's icon.
                var source = GameTextures.Frame(atlas, 11, 1, tab.Icon);
                source.X += 1;
                source.Width -= 2;
                Widgets.Icon(atlas, new Rectangle(cell.X + 4, cell.Y + 4, cell.Width - 8, cell.Height - 8),
                    source, 1, i == selected || Widgets.Hot(cell) ? Color.White : Color.White * 0.7f);
            }
        }
        return changed;
    }

    // Draws only the rows in view; the scroll is given the height of every row.
    private void DrawGrid(List<int> ids, Rectangle area)
    {
        // For example, a width of 300 gives (300+4)/48 = 6 columns, since 6 slots and 5 gaps take
        // 284px.
        int columns = Math.Max(1, (area.Width + Gap) / Step);
        int rows = (ids.Count + columns - 1) / columns;
        int offset = _scroll.Begin(area);

        // offset is the on-screen y of row 0, so these are the rows crossing the area, widened by
        // one on each side. With no ids, last is -1 and nothing draws.
        int first = Math.Max(0, (area.Y - offset) / Step - 1);
        int last = Math.Min(rows - 1, (area.Bottom - offset) / Step + 1);
        for (int row = first; row <= last; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                int index = row * columns + column;
                if (index >= ids.Count) break;

                var bounds = new Rectangle(area.X + column * Step, offset + row * Step, SlotSize, SlotSize);
                DrawSlot(ids[index], bounds, Widgets.Hot(bounds));
            }
        }

        // The full content height is passed so the scroll range covers every row, not just the
        // ones drawn.
        _scroll.End(area, rows * Step);
    }
}

/// <summary>Where something called by name is indexed: ids up to a count, each with a name. Both the count and
/// the names are read once, on first use, and cached.</summary>
public sealed class IdIndex
{
    private readonly Func<int> _count;
    private readonly Func<int, string?> _name;
    private string[]? _names;

    public IdIndex(Func<int> count, Func<int, string?> name)
    {
        _count = count;
        _name = name;
        Ids = new List<int>();
    }

    /// <summary>Human names for search and sorting, index = id. Empty marks a hole (a name-less prefix, one
    /// reserved for adding more) so the enumeration below never yields it.</summary>
    private string[] Names => _names ??= LoadNames();

    /// <summary>
    /// Id 0 and out-of-range ids read as empty.
    /// </summary>
    public string Name(int id) => id > 0 && id < Names.Length ? Names[id] : "";
    public IEnumerable<int> All()
    {
        var names = Names;
        // Starts at 1 and skips empty names, yielding ascending ids.
        for (int id = 1; id < names.Length; id++)
            if (names[id].Length > 0) yield return id;
    }

    public int Count(Func<int, bool> fits)
    {
        int total = 0;
        // Walks every id on each call.
        foreach (int id in All()) if (fits(id)) total++;
        return total;
    }

    /// <summary>Forces the next <see cref="Filter"/> to run again; <see cref="Version"/> lets callers drop their
    /// own caches, which nothing else watches.</summary>
    public void Refresh()
    {
        // A null last query never equals a trimmed string, so the next Filter always rebuilds; the
        // cached names are kept.
        _lastQuery = null;
        Version++;
    }

    /// <summary>The last <see cref="Filter"/> result, in display order.</summary>
    public List<int> Ids { get; }

    /// <summary>Bumps on every <see cref="Refresh"/>.</summary>
    public int Version { get; private set; }

    private string[] LoadNames()
    {
        var names = new string[_count()];
        for (int id = 1; id < names.Length; id++)
            names[id] = _name(id) ?? "";
        names[0] = ""; // 0 is air, not a blank slot
        return names;
    }

    // Unchanged arguments mean an unchanged result, and the grid redraws every frame it is open.
    private string? _lastQuery;
    private Func<int, bool>? _lastFits;
    private Comparison<int>? _lastOrder;

    /// <summary>Populates <see cref="Ids"/>: a numeric query matches the id exactly, then prefixes, then
    /// substrings. A deterministic sort is what keeps the grid still between one keystroke and the next.</summary>
    public void Filter(string query, Func<int, bool> fits, Comparison<int>? order)
    {
        query = query.Trim();
        // fits and order are compared by reference, so a caller only reaches this early return by
        // passing the same delegate instances.
        if (query == _lastQuery && fits == _lastFits && order == _lastOrder) return;

        _lastQuery = query;
        _lastFits = fits;
        _lastOrder = order;

        var names = Names;
        Ids.Clear();

        if (query.Length == 0)
        {
            foreach (int id in All()) if (fits(id)) Ids.Add(id);
        }
        else
        {
            // A number naming a listed id that fits goes first: "12" puts id 12 ahead of names
            // containing "12".
            if (int.TryParse(query, out int exact) && exact > 0 && exact < names.Length && names[exact].Length > 0 && fits(exact))
                Ids.Add(exact);
            // The first pass takes names starting with the query and the second takes names
            // containing it later, so no id is added twice; skipping exact avoids repeating the
            // exact match, and empty names never match.
            foreach (bool prefix in new[] { true, false })
                for (int id = 1; id < names.Length; id++)
                {
                    int at = names[id].IndexOf(query, StringComparison.OrdinalIgnoreCase);
                    if ((prefix ? at == 0 : at > 0) && id != exact && fits(id)) Ids.Add(id);
                }
        }

        if (order != null)
            Ids.Sort((a, b) => { int by = order(a, b); return by != 0 ? by : a.CompareTo(b); });
    }
}
