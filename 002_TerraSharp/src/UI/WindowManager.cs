/*
 * Keeps every tool window in one list whose order is the draw order, back to front, so the last
 * open window under the cursor is the one that receives input. Draw runs once per frame: it clamps
 * positions, finds the topmost hovered window, raises it on click, moves a window being dragged,
 * draws each frame and body, and closes popups clicked outside. ConsumeInput reads the MouseOver
 * that Draw last computed, so clicks and scrolling do not reach the player, and it feeds typed
 * text into Focus. Show, Hide and Unfocus keep Open, the sounds and the single focus consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TerraSharp.Core;
using Terraria;
using Terraria.GameInput;
using Terraria.ID;

namespace TerraSharp.UI;

/// A window stack: windows can be dragged, close with their close button, and only
/// one input Focus exists at a time.
public static class WindowManager {
    public static readonly MainWindow Menu = new();
    public static readonly ItemBrowser Items = new();
    public static readonly BuffBrowser Buffs = new();
    public static readonly NpcBrowser Npcs = new();
    public static readonly ItemEditor Editor = new();
    public static readonly ItemPicker SellList = new("sellList", "Auto Sell List", new Vector2(680f, 130f), Settings.SellList);
    public static readonly ItemPicker ChestList = new("chestList", "Chest Finder Items", new Vector2(700f, 140f), Settings.ChestList);
    public static readonly StatsWindow Stats = new();
    public static readonly StatsConfig StatsSetup = new();
    public static readonly PlayerList Players = new();
    public static readonly PlayerInspector Inspector = new();
    public static readonly PartyFrames Party = new();

    /// <summary>
    /// The starting order runs from bottom to top. Show, or a click on a window, moves that window
    /// to the end, where it draws last and so sits on top.
    /// </summary>
    private static readonly List<Window> Stack = new(12) {
        Party, Items, Buffs, Npcs, Editor, SellList, ChestList, Stats, Players,
        Inspector, Menu, StatsSetup,
    };

    private const int TitleHeight = 40;
    private const int MaxInputLength = 40;

    /// <summary>
    /// Window that follows the mouse. DrawFrame sets it on a click on a drag handle, and Draw
    /// clears it once the button is up.
    /// </summary>
    private static Window dragging;
    /// <summary>
    /// Window position minus mouse position at grab time, which keeps the grab point under the
    /// cursor. A window at (100, 50) grabbed at (130, 60) stores (-30, -10), and it moves to (170,
    /// 80) when the mouse reaches (200, 90).
    /// </summary>
    private static Vector2 dragOffset;

    /// The text field currently accepting Terraria keyboard input.
    public static TextField Focus { get; set; }

    /// True when the mouse is over an open interactive window — gameplay must not also act.
    public static bool MouseOver { get; private set; }

    public static bool AnyOpen => Stack.Exists(w => w.Open && w.Interactive);
    public static IEnumerable<Window> All => Stack;

    public static bool Contains(Point point) {
        return Stack.Exists(w => w.Open && w.Interactive && w.Bounds.Contains(point));
    }

    /// <summary>
    /// The sound plays and OnOpen runs only when the window changes from closed to open; an already
    /// open window is just raised.
    /// </summary>
    public static void Show(Window window) {
        if (!window.Open) {
            window.Open = true;
            window.OnOpen();
            Widgets.Sound(SoundID.MenuOpen);
        }

        BringToFront(window);
    }

    /// <summary>
    /// Hiding any window drops keyboard focus, even when the focused field belongs to another
    /// window.
    /// </summary>
    public static void Hide(Window window) {
        if (!window.Open) {
            return;
        }

        window.Open = false;
        Widgets.Sound(SoundID.MenuClose);
        Unfocus();
        // Closing Menu also closes every Popup window by setting Open directly, without their own
        // close sound.
        if (window == Menu) {
            foreach (Window dependent in Stack) {
                if (dependent.Popup) {
                    dependent.Open = false;
                }
            }
        }
    }

    public static void Toggle(Window window) {
        if (window.Open) {
            Hide(window);
        } else {
            Show(window);
        }
    }

    /// <summary>
    /// Sets Open directly, so no close sound plays and the Popup handling in Hide is skipped.
    /// </summary>
    public static void HideAll() {
        foreach (Window window in Stack) {
            window.Open = false;
        }

        Unfocus();
    }

    private static void BringToFront(Window window) {
        Stack.Remove(window);
        Stack.Add(window);
    }

    /// Releases keyboard focus, keybind capture and text input.
    public static void Unfocus() {
        // The early return leaves Main.blockInput and the game's text input alone when neither a
        // field nor a keybind capture holds them.
        if (Focus == null && Hotkeys.Capturing == null) {
            return;
        }

        Focus = null;
        Hotkeys.Capturing = null;
        Main.blockInput = false;
        Main.clrInput();
    }

    /// Runs before gameplay: stops the open window's mouse from also driving the world,
    /// and captures keyboard input while a field has focus.
    public static void ConsumeInput(Player player) {
        // MouseOver is only set in Draw, so this uses the value from the most recent Draw.
        if (MouseOver) {
            player.mouseInterface = true;
            PlayerInput.ScrollWheelDelta = 0;
        }

        // Keybind capture blocks game input but reads no text.
        if (Hotkeys.Capturing != null) {
            Main.blockInput = true;
        }

        if (Focus == null) {
            return;
        }

        Main.blockInput = true;
        PlayerInput.WritingText = true;
        Main.instance.HandleIME();
        string text = Main.GetInputText(Focus.Text);
        // Input longer than 40 characters is cut to its first 40.
        Focus.Text = text.Length > MaxInputLength ? text[..MaxInputLength] : text;
        // Enter or Escape ends editing, and the text read in this call is kept.
        if (Main.inputTextEnter || Main.inputTextEscape) {
            Unfocus();
        }
    }

    /// <summary>
    /// Keeps the window inside the screen in UI units, and Math.Max(0, ...) pins a window larger
    /// than the screen at 0. With a 1920-pixel screen at UIScale 1.5 the width is 1280, so a
    /// 680-wide window gets X in [0, 600].
    /// </summary>
    private static Vector2 ClampPosition(Window window, Vector2 position) {
        return new Vector2(
            MathHelper.Clamp(position.X, 0f, Math.Max(0f, PlayerInput.RealScreenWidth / Main.UIScale - window.Width)),
            MathHelper.Clamp(position.Y, 0f, Math.Max(0f, PlayerInput.RealScreenHeight / Main.UIScale - window.Height)));
    }

    public static void Draw(SpriteBatch spriteBatch) {
        Widgets.SpriteBatch = spriteBatch;
        Widgets.Poll();
        // Clamping every window each frame keeps them on screen even after the screen size or
        // UIScale shrinks.
        foreach (Window window in Stack) {
            window.Pos = ClampPosition(window, window.Pos);
        }

        // FindLast picks the topmost match because later entries draw over earlier ones.
        Window top = Stack.FindLast(w => w.Open && w.Interactive && w.Bounds.Contains(Widgets.Mouse));
        MouseOver = Widgets.InputOk && top != null;

        // A click outside an open popup (e.g. the Main panel) closes it.
        Window[] outsideClickClose = Widgets.Click
            ? Stack.Where(w => w.Open && w.Popup && w != top).ToArray()
            : Array.Empty<Window>();

        // The popup list above is taken before raising and drawing, so those popups still draw
        // this frame and close afterwards. Windows opened while drawing are not caught by it. A
        // click on empty space drops focus.
        if (Widgets.Click) {
            if (top == null) {
                Unfocus();
            } else {
                BringToFront(top);
            }
        }

        // Releasing the button ends a drag.
        if (!Widgets.Down) {
            dragging = null;
        }

        if (dragging != null) {
            Vector2 target = new Vector2(Widgets.Mouse.X, Widgets.Mouse.Y) + dragOffset;
            dragging.Pos = ClampPosition(dragging, target);
        }

        // Iterates a copy because Show reorders Stack, so a Show reached while drawing cannot
        // break the loop.
        foreach (Window window in Stack.ToArray()) {
            if (window.Open) {
                // Only the topmost hovered window takes widget input, and no window takes it while
                // a drag is in progress.
                Widgets.Blocked = window != top || dragging != null;
                DrawFrame(window);
            }
        }

        Widgets.Blocked = false;
        foreach (Window window in outsideClickClose) {
            window.Open = false;
        }

        // The tooltip shows only while the mouse is over a window.
        if (Widgets.Tooltip != null && MouseOver) {
            Main.instance.MouseText(Widgets.Tooltip);
        }
    }

    private static void DrawFrame(Window window) {
        Rectangle bounds = window.Bounds;
        // Frameless windows get no panel, title or close button. When Draggable, the whole bounds
        // is the drag handle, and the body gets the full bounds.
        if (window.Frameless) {
            bool handle = Widgets.Hot(bounds) && window.Draggable;
            if (handle) {
                Widgets.Tooltip = "Drag to move";
            }

            if (handle && Widgets.Click) {
                dragging = window;
                dragOffset = window.Pos - new Vector2(Widgets.Mouse.X, Widgets.Mouse.Y);
            }

            window.DrawBody(bounds);
            return;
        }

        Render.Fill(Widgets.SpriteBatch, new Rectangle(bounds.X + 4, bounds.Y + 4, bounds.Width - 8, bounds.Height - 8),
            new Color(16, 20, 40) * 0.92f);
        Widgets.Panel(bounds, Widgets.WindowBg);

        bool titled = window.Title.Length > 0;
        // Titled windows start content 10 below the 40-high title bar, with a 12 margin on the
        // other sides. A titled 680 by 130 window gets 656 by 68 of content.
        int topPad = titled ? 50 : 12;
        Rectangle contentBounds = new(bounds.X + 12, bounds.Y + topPad, bounds.Width - 24, bounds.Height - topPad - 12);

        Rectangle titleBar = new(bounds.X, bounds.Y, bounds.Width, TitleHeight);
        if (titled) {
            Render.TextMid(Widgets.SpriteBatch, Render.Ellipsize(window.Title, 1f, bounds.Width - 64),
                new Rectangle(bounds.X + 16, bounds.Y + 2, bounds.Width, TitleHeight), Color.White, 1f);
            Widgets.Separator(bounds.X + 10, bounds.Y + TitleHeight, bounds.Width - 20);
        }

        // Close affordance on the title bar.
        bool close = false;
        if (titled) {
            // A 28-square button inside the title bar, ending 12 from the right edge.
            Rectangle closeRect = new(bounds.Right - 40, bounds.Y + 7, 28, 28);
            close = Widgets.Hot(closeRect);
            if (close) {
                Widgets.Panel(closeRect, Widgets.ButtonHot, Widgets.Yellow);
                Widgets.Tooltip = "Close";
            }

            Widgets.Icon(GameTextures.Request("Images/UI/SearchCancel"),
                new Rectangle(closeRect.X + 4, closeRect.Y + 4, 20, 20), null, 2f,
                close ? Widgets.Yellow : Color.White);

            if (close && Widgets.Click) {
                // Returning skips the drag test and the body for the frame in which the window
                // closes.
                Hide(window);
                return;
            }
        }

        // Untitled windows drag from the margin around the content, or from content points that
        // DragHandle accepts. Hovering the close button never starts a drag.
        bool drag = !close && (titled
            ? Widgets.Hot(titleBar)
            : Widgets.Hot(bounds) && (!contentBounds.Contains(Widgets.Mouse) || window.DragHandle(contentBounds, Widgets.Mouse)));
        if (drag) {
            Widgets.Tooltip = "Drag to move";
        }

        if (drag && Widgets.Click) {
            dragging = window;
            dragOffset = window.Pos - new Vector2(Widgets.Mouse.X, Widgets.Mouse.Y);
        }

        window.DrawBody(contentBounds);
    }
}
