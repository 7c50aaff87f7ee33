/*
 * Keeps a smoothed scroll offset for one clipped area across frames. Each frame the caller calls
 * Begin, draws its content from the returned top inside the clip, then calls End with the height
 * that content used. End stores that height for the next frame's clamp and draws a bar with a
 * draggable thumb when the content overflows. The wheel moves a target and the shown position
 * eases toward it, while dragging the thumb sets both at once.
 */
using System;
using Microsoft.Xna.Framework;

namespace TerraSharp.UI;

/// <summary>
/// Vertical scrolling beyond the screen: a wheel offset applied to anything drawn inside the area,
/// clipped to it, with a bar of its own on whatever spills.
/// </summary>
public sealed class Scroll
{
    float _position;
    float _target;
    int _contentHeight;
    float? _grab;                       // where on the thumb a drag began, so it sticks where grabbed

    /// <summary>How far content has been carried up; subtract it from where the window column is.</summary>
    public float Position => _position;

    /// <summary>Call before drawing the content; returns the top to draw it from.</summary>
    public int Begin(Rectangle area)
    {
        // The limit uses the content height from the previous End, so a change in content is
        // clamped one frame late.
        int max = Math.Max(0, _contentHeight - area.Height);

        if (Widgets.Hot(area) && Widgets.Wheel != 0 && Widgets.ActiveSlider is null)
        {
            // One wheel notch of 120 moves the target 60 px.
            _target -= Widgets.Wheel / 120f * 60f;
        }

        _target = MathHelper.Clamp(_target, 0f, max);
        // The position covers 35% of the remaining distance each frame and snaps once within half
        // a pixel.
        _position = MathHelper.Lerp(_position, _target, 0.35f);
        if (Math.Abs(_position - _target) < 0.5f)
        {
            _position = _target;
        }

        Widgets.BeginClip(area);
        return area.Y - (int)_position;
    }

    /// <summary>Call after drawing with the height the content actually needed.</summary>
    public void End(Rectangle area, int contentHeight)
    {
        _contentHeight = contentHeight;
        Widgets.EndClip();
        if (!Widgets.Down)
        {
            // Releasing the button ends any drag.
            _grab = null;
        }

        if (_contentHeight <= area.Height)
        {
            return;
        }

        int max = _contentHeight - area.Height;
        Rectangle track = new(area.Right + 4, area.Y, 16, area.Height);
        Widgets.ScrollBar("Images/UI/Scrollbar", track, Color.White);

        // The thumb is proportional to the visible share, at least 28 px: track 300, area 300,
        // content 900 gives 292*300/900 = 97.
        int barHeight = Math.Max(28, (track.Height - 8) * area.Height / _contentHeight);
        int travel = track.Height - 8 - barHeight;
        int barY = track.Y + 4 + (int)(travel * (_position / max));
        bool over = Widgets.Hot(track);
        if (over && Widgets.Click && Widgets.ActiveSlider is null)
        {
            // A click on the thumb keeps the grab offset; a click elsewhere on the track centres
            // the thumb under the pointer.
            _grab = Widgets.Mouse.Y >= barY && Widgets.Mouse.Y < barY + barHeight ? Widgets.Mouse.Y - barY : barHeight / 2f;
        }

        if (_grab is float grab && travel > 0)
        {
            _position = _target = MathHelper.Clamp((Widgets.Mouse.Y - grab - track.Y - 4f) / travel * max, 0f, max);
            barY = track.Y + 4 + (int)(travel * (_position / max));
        }

        Widgets.ScrollBar("Images/UI/ScrollbarInner", new Rectangle(track.X + 3, barY, track.Width - 6, barHeight),
            Color.White * (over || _grab is not null ? 1f : 0.85f));
    }

    public void Reset() => _position = _target = 0f;
}
