/*
 * Keeps an eased scroll offset for one region and draws a draggable scrollbar beside it. Each
 * frame calls Begin, draws content offset by the returned y, then End with the content height;
 * Begin clamps against the height stored by the previous End. The wheel moves a target that the
 * position eases toward, while dragging sets both at once.
 */
using System;
using Microsoft.Xna.Framework;

namespace TerraSharp.UI;

/// <summary>
/// Eased vertical scrolling with the game's own scrollbar art. Keep one per
/// scrollable region so positions do not fight each other.
/// </summary>
public sealed class Scroll
{
    private float _position;
    private float _target;
    private int _contentHeight;
    private float? _grab;

    public float Position => _position;

    /// <summary>Begins a clipped, scrolled region. Returns the y to offset content by.</summary>
    public int Begin(Rectangle area)
    {
        // Uses the content height from the previous End, so nothing scrolls on the first frame.
        int max = Math.Max(0, _contentHeight - area.Height);

        if (Widgets.Hot(area) && Widgets.Wheel != 0 && Widgets.ActiveSlider == null)
        {
            // Ignored while a slider is held; every 120 units of wheel delta move 60px, positive
            // delta lowering the offset.
            _target -= Widgets.Wheel / 120f * 60f;
        }

        _target = MathHelper.Clamp(_target, 0f, max);
        // Closes 35% of the gap per frame and snaps within half a pixel so it settles.
        _position = MathHelper.Lerp(_position, _target, 0.35f);
        if (Math.Abs(_position - _target) < 0.5f)
        {
            _position = _target;
        }

        Widgets.BeginClip(area);
        return area.Y - (int)_position;
    }

    public void End(Rectangle area, int contentHeight)
    {
        _contentHeight = contentHeight;
        Widgets.EndClip();

        // The grab ends as soon as the button is up, even off the track.
        if (!Widgets.Down)
        {
            _grab = null;
        }

        if (_contentHeight <= area.Height)
        {
            return;
        }

        int max = _contentHeight - area.Height;
        Rectangle track = new(area.Right + 4, area.Y, 16, area.Height);
        Widgets.ScrollBar("Images/UI/Scrollbar", track, Color.White);

        // Knob length follows the visible fraction, at least 28. Example: track and area 200,
        // content 800 gives 192 * 200 / 800 = 48, travel 144.
        int size = Math.Max(28, (track.Height - 8) * area.Height / _contentHeight);
        int range = track.Height - 8 - size;
        int knobY = track.Y + 4 + (int)(range * (_position / max));

        bool hot = Widgets.Hot(track);

        if (hot && Widgets.Click && Widgets.ActiveSlider == null)
        {
            // Clicking the knob keeps the cursor's offset inside it; clicking bare track centres
            // the knob under the cursor.
            _grab = Widgets.Mouse.Y >= knobY && Widgets.Mouse.Y < knobY + size
                ? Widgets.Mouse.Y - knobY
                : size / 2f;
        }

        if (_grab is { } grab && range > 0)
        {
            // Sets target too, so dragging follows the mouse without easing; range above zero
            // guards the division.
            _position = _target = MathHelper.Clamp((Widgets.Mouse.Y - grab - track.Y - 4f) / range * max, 0f, max);
            knobY = track.Y + 4 + (int)(range * (_position / max));
        }

        Widgets.ScrollBar("Images/UI/ScrollbarInner",
            new Rectangle(track.X + 3, knobY, track.Width - 6, size),
            Color.White * (hot || _grab != null ? 1f : 0.85f));
    }

    public void Reset()
    {
        _position = _target = 0f;
    }
}
