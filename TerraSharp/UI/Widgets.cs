/*
 * Draws an immediate-mode UI for editor windows. Each frame, Poll snapshots the mouse and keyboard
 * into static properties. Each widget call then draws onto the shared SpriteBatch, hit-tests
 * against those snapshots, and returns any changed value to the caller. Hit tests go through Hot,
 * which also requires the cursor inside the current Clip and no Blocked flag. BeginClip and
 * EndClip restart the batch with a device scissor and must be paired, while Recover restarts a
 * batch left open by an exception. Window carries the position, size and behaviour flags that a
 * subclass draws its body within.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Terraria;
using Terraria.Audio;
using Terraria.ID;
using HookRegistry = TerraSharp.Patches.HookRegistry;

namespace TerraSharp.UI
{
    /// <summary>
    /// Immediate-mode controls drawn with the game's own panels and icons. Everything draws onto
    /// Widgets.SpriteBatch between that batch's Begin/End.
    /// </summary>
    public static class Widgets
    {
        public static readonly Color Yellow = new Color(255, 231, 69);      // hover and the selected tool
        /// <summary>
        /// Multiplying a Color by a float scales all four channels, alpha included, so these tints
        /// come out translucent under the alpha-blended batch rather than just darker.
        /// </summary>
        public static readonly Color WindowBg = new Color(33, 43, 79) * 0.96f;
        public static readonly Color InnerBg = new Color(22, 28, 56) * 0.9f;
        public static readonly Color ButtonBg = new Color(63, 82, 151) * 0.7f;
        public static readonly Color ButtonHot = new Color(73, 94, 171);
        public static readonly Color Header = new Color(205, 215, 255);
        public static readonly Color On = new Color(120, 235, 120);
        public static readonly Color Dim = new Color(175, 175, 200);
        public static readonly Color Orange = new Color(255, 150, 40);
        public static readonly Color Red = new Color(235, 60, 60);
        /// <summary>
        /// Slightly dims and fades slot textures so they sit behind whatever is drawn in the cell.
        /// </summary>
        private static readonly Color SlotTint = Color.White * 0.86f;

        /// <summary>
        /// Must be assigned and inside Begin before any widget draws; every draw call here goes
        /// through it.
        /// </summary>
        public static SpriteBatch SpriteBatch { get; set; } = null!;
        /// <summary>
        /// Sentinel meaning no clip is active: it spans far beyond any screen, so Clip.Contains in
        /// Hot passes anywhere, and RestoreScissor compares against it to tell whether a clip is
        /// open.
        /// </summary>
        private static readonly Rectangle NoClip = new Rectangle(-100000, -100000, 200000, 200000);
        /// <summary>The region the current spritebatch clips to.</summary>
        public static Rectangle Clip { get; private set; } = NoClip;
        /// <summary>
        /// The device scissor saved by BeginClip and put back by RestoreScissor.
        /// </summary>
        private static Rectangle _gameScissor;
        /// <summary>
        /// _state and _previous are the last two mouse snapshots; press edges and the wheel delta
        /// come from comparing them.
        /// </summary>
        private static MouseState _state;
        private static MouseState _previous;
        private static readonly RasterizerState Scissor = new RasterizerState { CullMode = CullMode.None, ScissorTestEnable = true };
        /// <summary>
        /// Started at type initialization and never reset, so Now is a monotonic count of seconds
        /// used for the caret blink.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        // Vanilla's legacy PlaySound(type, x, y, style, volume, pitch), reached by reflection.
        private static readonly Func<int, int, int, int, float, float, SoundEffectInstance> PlayLegacy =
            (Func<int, int, int, int, float, float, SoundEffectInstance>)Delegate.CreateDelegate(
                typeof(Func<int, int, int, int, float, float, SoundEffectInstance>),
                HookRegistry.Method(typeof(SoundEngine), "PlaySound", new[] { typeof(int), typeof(int), typeof(int), typeof(int), typeof(float), typeof(float) }));

        /// <summary>
        /// Taken from the game's cursor position rather than the raw mouse state, so it is in the
        /// same coordinates the widgets draw in.
        /// </summary>
        public static Point Mouse { get; private set; }
        public static bool InputOk { get; private set; }
        public static bool Down { get; private set; }
        /// <summary>
        /// True only on the frame the left button goes from released to pressed, so a held button
        /// clicks once.
        /// </summary>
        public static bool Click { get; private set; }
        public static bool RightClick { get; private set; }
        public static bool Shift { get; private set; }
        /// <summary>
        /// Scroll change since the previous Poll; zero when the wheel did not move.
        /// </summary>
        public static int Wheel { get; private set; }

        /// <summary>True while something modal is on screen that the windows should not react through.</summary>
        public static bool Blocked { get; set; }
        public static double Now => Clock.Elapsed.TotalSeconds;
        /// <summary>Hover text drawn at the cursor, last call wins. Clears each frame.</summary>
        public static string? Tooltip { get; set; }

        /// <summary>The numeric field currently being dragged.</summary>
        public static string? ActiveSlider { get; private set; }

        /// <summary>Read the mouse and keyboard once per frame.</summary>
        public static void Poll()
        {
            // Poll must run exactly once per frame before any widget: a second call would make
            // both snapshots equal, so Click, RightClick and Wheel would never fire.
            _previous = _state;
            _state = Microsoft.Xna.Framework.Input.Mouse.GetState();
            Mouse = new Point(Main.mouseX, Main.mouseY);
            // While the game window is not active, Down, Click and RightClick stay false and Hot
            // rejects everything; Wheel and Shift are still read.
            InputOk = Main.instance.IsActive;
            Down = InputOk && _state.LeftButton == ButtonState.Pressed;
            Click = Down && _previous.LeftButton == ButtonState.Released;
            RightClick = InputOk && _state.RightButton == ButtonState.Pressed && _previous.RightButton == ButtonState.Released;
            Wheel = _state.ScrollWheelValue - _previous.ScrollWheelValue;
            KeyboardState keys = Keyboard.GetState();
            Shift = keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift);
            // Cleared here so hover text only lasts for the frame a widget sets it.
            Tooltip = null;
            if (!Down)
                ActiveSlider = null;      // the drag ended, even outside any slider's hit area
        }

        /// <summary>
        /// Whether the mouse is over the bounds, inside the current clip, with input available and
        /// nothing modal blocking it.
        /// </summary>
        public static bool Hot(Rectangle bounds) =>
            InputOk && !Blocked && Clip.Contains(Mouse) && bounds.Contains(Mouse);

        /// <summary>Play a game sound through the legacy sound entry point.</summary>
        public static void Sound(int type, int x = -1, int y = -1, int style = 1)
        {
            // Full volume and no pitch shift; the x and y defaults of -1 are passed through
            // unchanged.
            PlayLegacy(type, x, y, style, 1f, 0f);
        }

        /// <summary>
        /// A window panel from the game's panel background and border art. Falls back to DrawInvBG
        /// when the background texture is missing.
        /// </summary>
        public static void Panel(Rectangle bounds, Color background, Color? border = null)
        {
            Texture2D? back = GameTextures.Request("Images/UI/PanelBackground");
            // A missing background means no panel art at all, so the game's inventory box is drawn
            // instead and the border is skipped too.
            if (back == null)
            {
                Utils.DrawInvBG(SpriteBatch, bounds, background);
                return;
            }
            // Background first so the border slices draw over its edges.
            NineSlice(back, bounds, background);
            Texture2D? edge = GameTextures.Request("Images/UI/PanelBorder");
            if (edge != null)
                NineSlice(edge, bounds, border ?? Color.Black);
        }

        /// <summary>
        /// Corners kept at their source size, the middle and the edges stretched. Degenerate
        /// rectangles are inflated to the corner size so they still draw.
        /// </summary>
        private static void NineSlice(Texture2D texture, Rectangle bounds, Color color, int corner = 12, int bar = 4)
        {
            // With corner 12, a 10 by 40 box is widened to 24 by 40, giving a zero-width centre
            // and two corner columns that touch.
            bounds.Width = Math.Max(bounds.Width, corner * 2);
            bounds.Height = Math.Max(bounds.Height, corner * 2);

            // For a 100 by 40 box at x 0: right is 88, centerWidth 76, centerHeight 16, and
            // midSource 16. The source art is therefore read as a 12-pixel corner, a 4-pixel
            // strip, and another 12-pixel corner, 28 pixels across.
            int right = bounds.Right - corner;
            int bottom = bounds.Bottom - corner;
            int centerWidth = bounds.Width - corner * 2;
            int centerHeight = bounds.Height - corner * 2;
            int midSource = corner + bar;

            // The four corners are copied at source size, one from each corner of the source.
            SpriteBatch.Draw(texture, new Rectangle(bounds.X, bounds.Y, corner, corner), new Rectangle(0, 0, corner, corner), color);
            SpriteBatch.Draw(texture, new Rectangle(right, bounds.Y, corner, corner), new Rectangle(midSource, 0, corner, corner), color);
            SpriteBatch.Draw(texture, new Rectangle(bounds.X, bottom, corner, corner), new Rectangle(0, midSource, corner, corner), color);
            SpriteBatch.Draw(texture, new Rectangle(right, bottom, corner, corner), new Rectangle(midSource, midSource, corner, corner), color);

            // Top, bottom, left and right edges stretch the 4-pixel strip along one axis only.
            SpriteBatch.Draw(texture, new Rectangle(bounds.X + corner, bounds.Y, centerWidth, corner), new Rectangle(corner, 0, bar, corner), color);
            SpriteBatch.Draw(texture, new Rectangle(bounds.X + corner, bottom, centerWidth, corner), new Rectangle(corner, midSource, bar, corner), color);
            SpriteBatch.Draw(texture, new Rectangle(bounds.X, bounds.Y + corner, corner, centerHeight), new Rectangle(0, corner, corner, bar), color);
            SpriteBatch.Draw(texture, new Rectangle(right, bounds.Y + corner, corner, centerHeight), new Rectangle(midSource, corner, corner, bar), color);

            // The centre stretches the 4 by 4 middle cell in both directions.
            SpriteBatch.Draw(texture, new Rectangle(bounds.X + corner, bounds.Y + corner, centerWidth, centerHeight),
                new Rectangle(corner, corner, bar, bar), color);
        }

        /// <summary>
        /// A scrollbar track or thumb from a texture: the top and bottom caps kept at their size,
        /// the middle stretched. Missing art falls back to a flat fill.
        /// </summary>
        public static void ScrollBar(string path, Rectangle bounds, Color color)
        {
            Texture2D? texture = GameTextures.Request(path);
            if (texture == null)
            {
                Render.Fill(SpriteBatch, bounds, color);
                return;
            }
            // Six-pixel cap, a stretched middle, six-pixel base.
            const int cap = 6;
            // The top 6 source rows keep their height and are stretched only across the width.
            SpriteBatch.Draw(texture, new Rectangle(bounds.X, bounds.Y, bounds.Width, cap),
                new Rectangle(0, 0, texture.Width, cap), color);
            // Source rows 6 to 9 are stretched to fill between the caps; below 12 pixels of height
            // the middle clamps to zero and the caps overlap.
            SpriteBatch.Draw(texture, new Rectangle(bounds.X, bounds.Y + cap, bounds.Width, Math.Max(0, bounds.Height - cap * 2)),
                new Rectangle(0, cap, texture.Width, 4), color);
            // The bottom cap reads the last 6 rows of the texture, whatever its height.
            SpriteBatch.Draw(texture, new Rectangle(bounds.X, bounds.Bottom - cap, bounds.Width, cap),
                new Rectangle(0, texture.Height - cap, texture.Width, cap), color);
        }

        /// <summary>Clip the spritebatch to a content box. Every BeginClip must be paired with an EndClip.</summary>
        public static void BeginClip(Rectangle bounds)
        {
            GraphicsDevice device = Main.instance.GraphicsDevice;
            float scale = Main.UIScale;
            // Bounds are in UI units but the scissor is in screen pixels. At UIScale 1.5, bounds
            // (10, 20, 101, 50) become (15, 30, 152, 75); the size is rounded up so the clip never
            // cuts off the last partial pixel.
            Rectangle screen = new Rectangle((int)(bounds.X * scale), (int)(bounds.Y * scale),
                (int)Math.Ceiling(bounds.Width * scale), (int)Math.Ceiling(bounds.Height * scale));

            // Ending first flushes sprites already queued, so they draw under the old scissor
            // before it changes.
            SpriteBatch.End();

            _gameScissor = device.ScissorRectangle;
            // Intersecting with the viewport keeps the scissor on screen when a box hangs off an
            // edge.
            device.ScissorRectangle = Rectangle.Intersect(screen, device.Viewport.Bounds);
            SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, Scissor, null, Main.UIScaleMatrix);
            // Clip stays in UI units so Hot can test it directly against Mouse.
            Clip = bounds;
        }

        public static void EndClip()
        {
            // Flushes the clipped sprites while the scissor still applies, then restores it before
            // the batch reopens with default states.
            SpriteBatch.End();
            RestoreScissor();
            SpriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, Main.UIScaleMatrix);
        }

        /// <summary>
        /// Put the device scissor back to what the game had before the clip began, and reset the
        /// recorded clip.
        /// </summary>
        private static void RestoreScissor()
        {
            // With no clip recorded, there is no saved scissor to put back, so the device scissor
            // is left alone.
            if (Clip == NoClip)
                return;
            Main.instance.GraphicsDevice.ScissorRectangle = _gameScissor;
            Clip = NoClip;
        }

        /// <summary>
        /// Private SpriteBatch fields looked up by name. If either is not found, the
        /// null-conditional uses below skip that step.
        /// </summary>
        private static readonly FieldInfo? InBeginEndPair = typeof(SpriteBatch).GetField("beginCalled", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? typeof(SpriteBatch).GetField("_beginCalled", BindingFlags.Instance | BindingFlags.NonPublic);   // MonoGame's name
        private static readonly FieldInfo? SpriteQueueCount = typeof(SpriteBatch).GetField("numSprites", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Put a spritebatch back into a state where it can begin, whatever an exception left:
        /// an open pair is ended with its queue dropped, and a stale device scissor is restored.
        /// </summary>
        public static void Recover(SpriteBatch spriteBatch, Matrix matrix)
        {
            try
            {
                // The `is true` test also covers a null field or a null value, which are treated
                // as not begun.
                if (InBeginEndPair?.GetValue(spriteBatch) is true)
                {
                    // Zeroing the queue count makes End draw nothing, so half-built frame content
                    // is dropped rather than flushed.
                    SpriteQueueCount?.SetValue(spriteBatch, 0);
                    spriteBatch.End();
                }
            }
            catch (Exception)
            {
                // SpriteBatch exposes no public IsReady; the private flag is the cheapest honest test.
            }
            // Also undoes a clip left open by the exception, so the next frame starts unclipped.
            RestoreScissor();
            // Reopens with default states and the caller's matrix, not the scissor rasterizer.
            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, matrix);
        }

        /// <summary>Text at a point, through the game's own font.</summary>
        public static void Text(string text, Vector2 position, Color color, float scale = 0.9f) =>
            Render.Text(SpriteBatch, text, position, color, scale);

        /// <summary>The game's menu separator: a dark groove with a one-pixel highlight under it.</summary>
        public static void Separator(int x, int y, int width)
        {
            // Two-pixel dark line with a faint one-pixel highlight directly beneath it.
            Render.Fill(SpriteBatch, new Rectangle(x, y, width, 2), Color.Black * 0.45f);
            Render.Fill(SpriteBatch, new Rectangle(x, y + 2, width, 1), Color.White * 0.08f);
        }

        /// <summary>A pill badge with shadowed text centred on the point, sized to its own text.</summary>
        public static void Badge(int centerX, int centerY, string text)
        {
            float scale = 0.6f;
            // Width is the text width plus 10, never under 18. Text measuring 30 gives a 40-wide
            // pill centred on centerX.
            float width = Math.Max(18f, Render.Measure(text, scale).X + 10f);
            // Fixed 18-pixel height, starting 9 above centerY so the pill is centred vertically.
            Rectangle pill = new Rectangle((int)(centerX - width / 2f), centerY - 9, (int)width, 18);
            // A black fill one pixel larger on every side, drawn first, forms the outline.
            Render.FillSoft(SpriteBatch, new Rectangle(pill.X - 1, pill.Y - 1, pill.Width + 2, pill.Height + 2), Color.Black * 0.8f);
            Render.FillSoft(SpriteBatch, pill, new Color(60, 150, 60));
            Render.TextCentered(SpriteBatch, text, pill, Color.White, scale);
        }

        /// <summary>
        /// A plain text button on a panel. Click plays the menu tick.
        /// Returns true on the frame it was clicked.
        /// </summary>
        public static bool Button(Rectangle bounds, string label, bool selected = false, float scale = 0.85f, bool enabled = true)
        {
            // The label is shortened to the width less 12, leaving room inside the panel edges.
            string fitted = Render.Ellipsize(label, scale, bounds.Width - 12);
            // A disabled button always returns false and never plays a sound; it only shows a
            // tooltip on hover.
            if (!enabled)
            {
                Panel(bounds, ButtonBg * 0.5f, Color.Black * 0.6f);
                Render.TextCentered(SpriteBatch, fitted, bounds, Dim * 0.5f, scale);
                if (Hot(bounds))
                    Tooltip = "Only available in-game";
                return false;
            }
            bool hot = Hot(bounds);
            // Selected and hovered share one look: hot background, yellow border and yellow text.
            bool active = selected || hot;
            Panel(bounds, active ? ButtonHot : ButtonBg, active ? Yellow : Color.Black);
            Render.TextCentered(SpriteBatch, fitted, bounds, active ? Yellow : Color.White, scale);

            // Drawn before the click test, so the frame that clicks already shows the hover look.
            if (hot && Click)
            {
                Sound(SoundID.MenuTick);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A boolean as a row with a tick box at its right. The whole row is the hit target;
        /// returns the (possibly changed) value either way.
        /// </summary>
        public static bool ToggleRow(Rectangle row, string label, bool value)
        {
            bool hot = Hot(row);
            // Flipped before drawing, so the box shows the new state on the same frame.
            if (hot && Click)
            {
                value = !value;
                Sound(SoundID.MenuTick);
            }

            // Hover yellow takes priority over the on green.
            Render.TextMid(SpriteBatch, label, row, hot ? Yellow : value ? On : Color.White, 0.85f);
            // A 24 by 24 box, 4 pixels in from the row's right edge and 2 down from its top.
            ToggleIcon(new Rectangle(row.Right - 28, row.Y + 2, 24, 24), value, hot);
            return value;
        }

        /// <summary>
        /// The game's own boolean control, drawn rather than hit-tested, with an "On"/"Off" label
        /// to its left. Images/UI/Settings_Toggle is a two-frame atlas: frame 0 off, frame 1 on.
        /// </summary>
        public static void ToggleIcon(Rectangle bounds, bool on, bool hot)
        {
            // The label sits in a 38-wide box that ends 6 pixels left of the icon.
            Render.TextRight(SpriteBatch, on ? "On" : "Off",
                new Rectangle(bounds.X - 44, bounds.Y, 38, bounds.Height),
                on ? On : Dim * 0.75f, 0.78f);

            Texture2D? atlas = GameTextures.Request("Images/UI/Settings_Toggle");
            if (atlas == null)
            {
                // Without the atlas, the inventory tick textures are stretched to the bounds; if
                // those are missing too, only the label is drawn.
                Texture2D? ticks = GameTextures.Get(on ? "InventoryTickOn" : "InventoryTickOff");
                if (ticks != null)
                    SpriteBatch.Draw(ticks, bounds, Color.White);
                return;
            }
            // maxScale 100 lets the frame scale up to fill the bounds, where Icon otherwise never
            // enlarges. An on toggle stays green even when hovered.
            Icon(atlas, bounds, GameTextures.Frame(atlas, 2, 1, on ? 1 : 0), maxScale: 100f,
                color: on ? On : hot ? Yellow : Color.White * 0.7f);
        }

        /// <summary>Risk as a coloured dot.</summary>
        public static void ImpactDot(Rectangle bounds, TerraSharp.Core.Impact impact)
        {
            // Any value outside the four named levels gets a faint dim colour.
            Color color = impact switch
            {
                Core.Impact.Negligible => On,
                Core.Impact.Low => Yellow,
                Core.Impact.Medium => Orange,
                Core.Impact.High => Red,
                _ => Dim * 0.35f,
            };
            // The black fill behind shows as a one-pixel border around the inset colour.
            Render.Fill(SpriteBatch, bounds, Color.Black * 0.6f);
            Render.Fill(SpriteBatch, new Rectangle(bounds.X + 1, bounds.Y + 1, bounds.Width - 2, bounds.Height - 2), color);
        }

        /// <summary>
        /// Vanilla's inventory-slot background. The selected and hovered cells are a different
        /// texture, not a tint; a missing texture falls back to a panel.
        /// </summary>
        public static void Slot(Rectangle bounds, bool hot, bool selected = false, string background = "InventoryBack")
        {
            // Selected wins over hovered, and both override the caller's background name.
            Texture2D? texture = GameTextures.Get(selected ? "InventoryBack14" : hot ? "InventoryBack15" : background);
            if (texture != null)
            {
                SpriteBatch.Draw(texture, bounds, SlotTint);
                return;
            }
            Panel(bounds, ButtonBg);
        }

        /// <summary>A texture centred in the bounds, shrunk to fit while keeping its own aspect ratio.</summary>
        public static void Icon(Texture2D? texture, Rectangle bounds, Rectangle? frame = null, float maxScale = 1f, Color? color = null)
        {
            if (texture == null)
                return;
            Rectangle source = frame ?? texture.Bounds;
            // Scale is the smaller of the two fit ratios, capped by maxScale. A 32 by 16 source in
            // a 24 by 24 box gives ratios 0.75 and 1.5, so scale 0.75.
            float scale = Math.Min(maxScale, Math.Min(bounds.Width / (float)source.Width, bounds.Height / (float)source.Height));
            Vector2 drawn = new Vector2(source.Width, source.Height) * scale;
            // That scaled source is 24 by 12, so it is offset 6 pixels down to centre it;
            // positions may be fractional.
            SpriteBatch.Draw(texture, new Vector2(bounds.X + (bounds.Width - drawn.X) / 2f, bounds.Y + (bounds.Height - drawn.Y) / 2f), source, color ?? Color.White, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
        }

        /// <summary>
        /// One-line text box with a search icon, a blinking caret while focused and a cancel icon
        /// that clears the text.
        /// </summary>
        public static void Field(TextField field, Rectangle bounds)
        {
            // Focus is held in WindowManager, so at most one field shows as focused at a time.
            bool focused = WindowManager.Focus == field;

            // A click on an already focused field does nothing; focus is only taken, never
            // released, here.
            if (Hot(bounds) && Click && !focused)
            {
                WindowManager.Focus = field;
                focused = true;
                // Clears the game's pending text input so keys typed before focusing do not land
                // in the field.
                Main.clrInput();
                Sound(SoundID.MenuTick);
            }

            Panel(bounds, focused ? ButtonHot : InnerBg, focused ? Yellow : Color.Black);

            // The search icon, then the text with a blinking caret while focused.
            Icon(GameTextures.Request("Images/UI/Bestiary/Button_Search"),
                new Rectangle(bounds.X + 6, bounds.Y + 4, bounds.Height - 8, bounds.Height - 8));

            // The text starts after a square the height of the box plus 2 pixels, and leaves 30
            // pixels at the right for the cancel icon.
            Rectangle textArea = new Rectangle(bounds.X + bounds.Height + 2, bounds.Y, bounds.Width - bounds.Height - 30, bounds.Height);
            if (field.Text.Length == 0 && !focused)
            {
                Render.TextMid(SpriteBatch, field.Placeholder, textArea, Dim * 0.8f, 0.85f);
            }
            else
            {
                // Now times 2.5 changes its integer part every 0.4 seconds, so the caret shows for
                // 0.4 seconds and hides for 0.4.
                string shown = focused && (int)(Now * 2.5) % 2 == 0 ? field.Text + "|" : field.Text;
                Render.TextMid(SpriteBatch, shown, textArea, Color.White, 0.85f);
            }

            if (field.Text.Length > 0)
            {
                // A 20 by 20 icon, 26 pixels in from the right edge and centred vertically.
                Rectangle clear = new Rectangle(bounds.Right - 26, bounds.Y + (bounds.Height - 20) / 2, 20, 20);
                bool clearHot = Hot(clear);
                Icon(GameTextures.Request("Images/UI/SearchCancel"), clear);
                if (clearHot)
                    Render.Outline(SpriteBatch, clear, Yellow * 0.6f, 1);
                // The clear icon lies inside the field, so one click on an unfocused field both
                // focuses it and clears it.
                if (clearHot && Click)
                {
                    field.Text = "";
                    Sound(SoundID.MenuTick);
                }
            }
        }

        /// <summary>
        /// The game's own value bar, drawn at the right end of the row. Dragging on the bar sets
        /// the value from where the bar reports the mouse; right-clicking the row resets it.
        /// </summary>
        public static float ValueBar(string id, Rectangle row, float value, float minimum, float maximum, float fallback, Utils.ColorLerpMethod? gradient = null)
        {
            bool rowHot = Hot(row);
            // The bar's width is taken from the ColorBar art, or 177 if that art is missing, then
            // scaled by 0.8, matching the scale passed to DrawValueBar. This gives the hit area of
            // the bar.
            float barWidth = (GameTextures.Get("ColorBar")?.Width ?? 177) * 0.8f;

            // The game's value bar draws from this shared position, so it must be set before every
            // DrawValueBar call.
            IngameOptions.valuePosition = new Vector2(row.Right, row.Y + row.Height / 2f);
            bool dragging = ActiveSlider == id;
            // State 1 while this slider is dragged. State 2 when the row is not hovered or another
            // slider is active. Otherwise 0.
            int state = dragging ? 1 : !rowHot || ActiveSlider != null ? 2 : 0;
            // The current value is passed as a 0 to 1 fraction, so maximum must exceed minimum.
            // The return value is read as the mouse's fraction along the bar.
            float drawn = IngameOptions.DrawValueBar(SpriteBatch, 0.8f, (value - minimum) / (maximum - minimum), state,
                gradient ?? Utils.ColorLerp_BlackToWhite);

            bool barHot = Hot(new Rectangle((int)(row.Right - barWidth), row.Y, (int)barWidth, row.Height));
            // A drag starts only when no other slider holds ActiveSlider, so two bars never move
            // together.
            if (barHot && Click && ActiveSlider == null)
            {
                ActiveSlider = id;
                dragging = true;
            }
            // Once started, the drag follows Down even after the cursor leaves the bar; Poll
            // clears ActiveSlider on release. With range 0 to 2 and a fraction of 0.25, the value
            // becomes 0.5.
            if (dragging && Down)
                value = MathHelper.Clamp(minimum + drawn * (maximum - minimum), minimum, maximum);

            // Checked last, so a right-click reset wins over a drag in the same frame.
            if (rowHot && RightClick)
            {
                value = fallback;
                Sound(SoundID.MenuTick);
            }
            return value;
        }
    }

    /// <summary>
    /// A window: position, size and open state, with the body drawn by the subclass.
    /// </summary>
    public abstract class Window
    {
        public string Id { get; }
        public virtual string Title { get; }
        public Vector2 Pos { get; set; }
        public int Width { get; }
        /// <summary>
        /// Width is fixed after construction, but subclasses may change Height.
        /// </summary>
        public int Height { get; protected set; }

        public virtual bool Open { get; set; }

        /// <summary>No frame, no drag, no resize.</summary>
        public virtual bool Frameless => false;
        /// <summary>A popup is owned by another window.</summary>
        public virtual bool Popup => false;
        /// <summary>A passive window lets everything pass through. Defaults to interactive.</summary>
        public virtual bool Interactive => true;
        public virtual bool Draggable => true;

        /// <summary>
        /// Receives the body rectangle and draws the window's contents into it.
        /// </summary>
        public abstract void DrawBody(Rectangle body);

        protected Window(string id, string title, Vector2 position, int width, int height)
        {
            Id = id;
            Title = title;
            Pos = position;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Pos is truncated to whole pixels; a position of 10.7 gives an x of 10.
        /// </summary>
        public Rectangle Bounds => new Rectangle((int)Pos.X, (int)Pos.Y, Width, Height);

        /// <summary>Whether the point is on a handle that moves the window.</summary>
        public virtual bool DragHandle(Rectangle body, Point mouse) => false;
        public virtual void OnOpen() { }
    }
}
