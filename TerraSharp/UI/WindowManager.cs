/*
 * Keeps a fixed set of overlay windows in one list whose order is both the drawing order and the
 * priority for mouse hits, and runs them each frame. Show, Hide, Toggle and HideAll flip each
 * window's Open flag, and showing a window also moves it to the end of the list. Draw keeps every
 * window on screen, finds the topmost open interactive window under the mouse, handles clicks,
 * dragging and popup dismissal, then draws each open window with input blocked for all but that
 * one. ConsumeInput relies on the MouseOver value from the latest Draw, and Focus, hotkey capture
 * and Main.blockInput are shared state that Unfocus clears together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terraria;
using Terraria.GameInput;
using Terraria.ID;
using Terraria.UI;
using TerraSharp.Core;

namespace TerraSharp.UI
{
    /// <summary>
    /// The shared windows. Each exists once here and stays alive for the whole session,
    /// so its state carries across toggles. The order of the stack is the drawing order;
    /// the last window is on top.
    /// </summary>
    public static class WindowManager
    {
        public static readonly MainWindow Menu = new();
        public static readonly ItemBrowser Items = new();
        public static readonly BuffBrowser Buffs = new();
        public static readonly NpcBrowser Npcs = new();
        public static readonly ItemEditor Editor = new();
        public static readonly ItemPicker SellList = new("sellList", "Auto Sell List", new Vector2(680, 130), Settings.SellList);
        public static readonly ItemPicker ChestList = new("chestList", "Chest Finder Items", new Vector2(700, 140), Settings.ChestList);
        public static readonly StatsWindow Stats = new();
        public static readonly StatsConfig StatsSetup = new();
        public static readonly PlayerList Players = new();
        public static readonly PlayerInspector Inspector = new();
        public static readonly PartyFrames Party = new();

        private const int TitleHeight = 40;
        private const int MaxInputLength = 40;
        /// <summary>
        /// Party is listed first so it draws beneath everything; this starting order holds until a
        /// window is shown or clicked.
        /// </summary>
        private static readonly List<Window> Stack = new()
        {
            Party, Items, Buffs, Npcs, Editor, SellList, ChestList, Stats, Players, Inspector, Menu, StatsSetup
        };

        /// <summary>The text field currently taking keyboard input.</summary>
        public static TextField Focus { get; set; }

        /// <summary>Whether the mouse is over any open window this frame. Read by ConsumeInput.</summary>
        public static bool MouseOver { get; private set; }

        /// <summary>
        /// Only interactive windows count, so an open window that is not interactive leaves this
        /// false.
        /// </summary>
        public static bool AnyOpen => Stack.Exists(w => w.Open && w.Interactive);

        public static IEnumerable<Window> All => Stack;

        /// <summary>Whether a point on screen falls inside any open interactive window.</summary>
        public static bool Contains(Point point) =>
            Stack.Exists(w => w.Open && w.Interactive && w.Bounds.Contains(point));

        /// <summary>
        /// OnOpen and the sound run only when a closed window opens; an already open window is just
        /// raised to the top.
        /// </summary>
        public static void Show(Window window)
        {
            if (!window.Open)
            {
                window.Open = true;
                window.OnOpen();
                Widgets.Sound(SoundID.MenuOpen);
            }
            BringToFront(window);
        }

        /// <summary>
        /// A closed window returns at once with no sound, and any text focus is dropped whichever
        /// window owns it.
        /// </summary>
        public static void Hide(Window window)
        {
            if (!window.Open)
                return;
            window.Open = false;
            Widgets.Sound(SoundID.MenuClose);
            Unfocus();
            // Closing the main menu closes the popups attached to it. Nothing else does.
            if (ReferenceEquals(window, Menu))
                foreach (var popup in Stack)
                    if (popup.Popup)
                        popup.Open = false;
        }

        public static void Toggle(Window window)
        {
            if (window.Open)
                Hide(window);
            else
                Show(window);
        }

        /// <summary>
        /// Flags are set directly, so no sound plays and no per-window close logic runs.
        /// </summary>
        public static void HideAll()
        {
            foreach (var window in Stack)
                window.Open = false;
            Unfocus();
        }

        /// <summary>
        /// Remove then Add moves the window to the end, which is the top; a window not yet in the
        /// list is appended.
        /// </summary>
        private static void BringToFront(Window window)
        {
            Stack.Remove(window);
            Stack.Add(window);
        }

        /// <summary>Stops text entry and hotkey capture and releases Main.blockInput.</summary>
        public static void Unfocus()
        {
            // Returning early keeps clrInput from wiping the game's own text input when nothing
            // was captured.
            if (Focus == null && Hotkeys.Capturing == null)
                return;
            Focus = null;
            Hotkeys.Capturing = null;
            Main.blockInput = false;
            Main.clrInput();
        }

        /// <summary>Tells Terraria the windows are handling the mouse, and feeds typed text to the focused field.</summary>
        public static void ConsumeInput(Player player)
        {
            if (MouseOver)
            {
                player.mouseInterface = true;
                // Zeroing the wheel delta keeps the game from also acting on this frame's scroll.
                PlayerInput.ScrollWheelDelta = 0;
            }

            // While a hotkey is being captured, game input stays blocked every frame until
            // Unfocus.
            if (Hotkeys.Capturing != null)
                Main.blockInput = true;

            if (Focus == null)
                return;
            Main.blockInput = true;
            PlayerInput.WritingText = true;
            // Standard text input pipeline: Enter to commit, Escape to cancel, IME. The cap keeps
            // a long paste from eating the visible row.
            Main.instance.HandleIME();
            string text = Main.GetInputText(Focus.Text);
            // A 45-character paste keeps only its first 40 characters.
            Focus.Text = text.Length > MaxInputLength ? text[..MaxInputLength] : text;
            // Escape also keeps the text typed so far, because Focus.Text was already updated
            // above.
            if (Main.inputTextEnter || Main.inputTextEscape)
                Unfocus();
        }

        /// <summary>
        /// Screen size is divided by UIScale to get UI units; at 1920 wide and scale 1.5 a 400-wide
        /// window gets X in 0..880. Math.Max pins a window larger than the screen to 0.
        /// </summary>
        private static Vector2 ClampPosition(Window window, Vector2 position) => new(
            MathHelper.Clamp(position.X, 0, Math.Max(0, PlayerInput.RealScreenWidth / Main.UIScale - window.Width)),
            MathHelper.Clamp(position.Y, 0, Math.Max(0, PlayerInput.RealScreenHeight / Main.UIScale - window.Height)));

        public static void Draw(SpriteBatch spriteBatch)
        {
            Widgets.SpriteBatch = spriteBatch;
            Widgets.Poll();
            // Keep every window on screen. A resolution change or a layout that grew must never
            // leave a window half off the edge with no reachable way to drag it back.
            foreach (var window in Stack)
                window.Pos = ClampPosition(window, window.Pos);
            // FindLast returns the last match, which is the topmost window under the mouse.
            var top = Stack.FindLast(w => w.Open && w.Interactive && w.Bounds.Contains(Widgets.Mouse));
            // When Widgets.InputOk is false the mouse counts as outside every window.
            MouseOver = Widgets.InputOk && top != null;
            // Collected before raising and drawing, from the window under the click: a click
            // inside a popup keeps it, a click anywhere else lists it for closing.
            var dismissed = Widgets.Click
                ? Stack.Where(w => w.Open && w.Popup && !ReferenceEquals(w, top)).ToArray()
                : Array.Empty<Window>();
            if (Widgets.Click)
            {
                // Clicking empty screen drops text focus; clicking a window raises it and leaves
                // focus alone.
                if (top == null)
                    Unfocus();
                else
                    BringToFront(top);
            }

            // Releasing the button ends a drag before the position update below.
            if (!Widgets.Down)
                _dragging = null;
            if (_dragging != null)
            {
                // With the window at (100,50) grabbed at (130,60) the offset is (-30,-10); moving
                // the mouse to (200,100) puts the window at (170,90).
                var position = new Vector2(Widgets.Mouse.X, Widgets.Mouse.Y) + _dragOffset;
                _dragging.Pos = ClampPosition(_dragging, position);
            }

            // A copy is looped over because drawing a body may call Show, which reorders the list.
            foreach (var window in Stack.ToArray())
            {
                if (!window.Open)
                    continue;
                // Widgets below the topmost window only see a blocked mouse, so an overlapping
                // window still stops clicks behind it.
                Widgets.Blocked = !ReferenceEquals(window, top) || _dragging != null;
                DrawFrame(window);
            }
            // Reset so widgets drawn later this frame see an unblocked mouse.
            Widgets.Blocked = false;

            // Popups clicked away from are closed after drawing.
            foreach (var window in dismissed)
                window.Open = false;

            // The collected tooltip is shown only while the mouse is over a window.
            if (Widgets.Tooltip != null && MouseOver)
                Main.instance.MouseText(Widgets.Tooltip);
        }

        /// <summary>
        /// Window position minus mouse position at the moment of the grab.
        /// </summary>
        private static Vector2 _dragOffset;
        /// <summary>
        /// The window being dragged; null when no drag is active.
        /// </summary>
        private static Window _dragging;

        /// <summary>
        /// Draws the frame and then the body; a click on the close box hides the window and skips
        /// the body for this frame.
        /// </summary>
        private static void DrawFrame(Window window)
        {
            var bounds = window.Bounds;
            if (window.Frameless)
            {
                // Bare overlay: no shadow, panel, title or close box. Drags from anywhere on it
                // when the window allows dragging.
                var handle = Widgets.Hot(bounds) && window.Draggable;
                if (handle)
                    Widgets.Tooltip = "Drag to move";
                if (handle && Widgets.Click)
                {
                    _dragging = window;
                    _dragOffset = window.Pos - new Vector2(Widgets.Mouse.X, Widgets.Mouse.Y);
                }
                window.DrawBody(bounds);
                return;
            }
            // Drop shadow.
            Render.Fill(Widgets.SpriteBatch, new Rectangle(bounds.X + 4, bounds.Y + 4, bounds.Width - 8, bounds.Height - 8), new Color(16, 20, 40) * 0.92f);
            Widgets.Panel(bounds, Widgets.WindowBg);

            bool hasTitle = window.Title.Length > 0;
            // A 400 by 300 window with a title gets a 376 by 238 content area at offset (12,50);
            // without a title it starts at 12.
            int contentY = hasTitle ? TitleHeight + 10 : 12;
            var content = new Rectangle(bounds.X + 12, bounds.Y + contentY, bounds.Width - 24, bounds.Height - contentY - 12);
            var titleBar = new Rectangle(bounds.X, bounds.Y, bounds.Width, TitleHeight);
            if (hasTitle)
            {
                // The title is shortened to leave room for the close box at the right.
                Render.TextMid(Widgets.SpriteBatch, Render.Ellipsize(window.Title, 1f, bounds.Width - 64), new Rectangle(bounds.X + 16, bounds.Y + 2, bounds.Width, TitleHeight),
                    Color.White, 1f);
                Widgets.Separator(bounds.X + 10, bounds.Y + TitleHeight, bounds.Width - 20);
            }

            bool onClose = false;
            if (hasTitle)
            {
                // Only titled windows get a close box, 28 pixels square and 40 pixels in from the
                // right edge.
                var closeBox = new Rectangle(bounds.Right - 40, bounds.Y + 7, 28, 28);
                onClose = Widgets.Hot(closeBox);
                if (onClose)
                {
                    Widgets.Panel(closeBox, Widgets.ButtonHot, Widgets.Yellow);
                    Widgets.Tooltip = "Close";
                }
                Widgets.Icon(GameTextures.Request("Images/UI/SearchCancel"),
                    new Rectangle(closeBox.X + 4, closeBox.Y + 4, 20, 20), null, 2f, onClose ? Widgets.Yellow : Color.White);
                if (onClose && Widgets.Click)
                {
                    Hide(window);
                    return;
                }
            }

            // The title strip drags the window. A window without one drags from its border,
            // or from any point of its body the window itself marks as a drag handle.
            bool drag = !onClose && (hasTitle ? Widgets.Hot(titleBar) : Widgets.Hot(bounds) && (!content.Contains(Widgets.Mouse) || window.DragHandle(content, Widgets.Mouse)));
            if (drag)
                Widgets.Tooltip = "Drag to move";
            if (drag && Widgets.Click)
            {
                // The new position applies from the next Draw, since the drag update ran before
                // drawing.
                _dragging = window;
                _dragOffset = window.Pos - new Vector2(Widgets.Mouse.X, Widgets.Mouse.Y);
            }

            window.DrawBody(content);
        }
    }
}
