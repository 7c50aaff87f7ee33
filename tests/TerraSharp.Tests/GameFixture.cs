/*
 * The one stand-in game all tests share. It is created on its own thread, which owns MonoGame's GL
 * context and runs the game's own loop; the plug-in is loaded once through Plugin.Load() before the
 * loop starts, as the example start does, with Main.SavePath pointed at a temporary folder. Tests
 * hand their work to that thread (Run) and wait for whole frames of the loop (Frames), so every job
 * runs through the same hooks as in the program. Mouse and keys go to the test display's window
 * through xdotool.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using TerraSharp.Core;
using TerraSharp.UI;
using Terraria;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TerraSharp.Tests;

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<GameFixture>
{
}

public sealed class GameFixture : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private readonly BlockingCollection<Action> _work = new();
    private readonly ManualResetEventSlim _started = new();
    private readonly Thread _thread;
    private Exception _startError;
    private long _frame, _draws;

    public Main Game { get; private set; }
    public string SavePath { get; } = Directory.CreateTempSubdirectory("terrasharp-tests").FullName;

    public GameFixture()
    {
        _thread = new Thread(() =>
        {
            try
            {
                Main.SavePath = SavePath;
                Game = new Main();
                Game.Components.Add(new Pump(this));
                Plugin.Load();
            }
            catch (Exception exception)
            {
                _startError = exception;
                _started.Set();
                return;
            }
            Game.Run();
        })
        { IsBackground = true, Name = "Game" };
        _thread.Start();
        if (!_started.Wait(Timeout) || _startError != null)
            throw new InvalidOperationException("The stand-in game did not start.", _startError);
        Frames(2);
    }

    /// <summary>Runs the action on the game thread between two frames and waits for it.</summary>
    public void Run(Action action) => Run<object>(() => { action(); return null; });

    public T Run<T>(Func<T> func)
    {
        T result = default;
        Exception error = null;
        using ManualResetEventSlim done = new();
        _work.Add(() =>
        {
            try { result = func(); }
            catch (Exception exception) { error = exception; }
            done.Set();
        });
        if (!done.Wait(Timeout))
            throw new TimeoutException("The game thread did not run the test's work.");
        if (error != null)
            throw new AggregateException(error);
        return result;
    }

    /// <summary>Waits until the game loop has run <paramref name="count"/> more updates.</summary>
    public void Frames(int count)
    {
        long target = Interlocked.Read(ref _frame) + count;
        Stopwatch clock = Stopwatch.StartNew();
        while (Interlocked.Read(ref _frame) < target)
        {
            if (clock.Elapsed > Timeout)
                throw new TimeoutException("The game loop stopped.");
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Waits for <paramref name="count"/> more draws: the camera is placed and the windows read the
    /// mouse when the game draws, and a slow loop runs several updates per draw.
    /// </summary>
    public long DrawCount => Interlocked.Read(ref _draws);

    public void Draws(int count)
    {
        long target = Interlocked.Read(ref _draws) + count;
        for (int i = 0; i < 300 && Interlocked.Read(ref _draws) < target; i++)
            Frames(1);
    }

    /// <summary>
    /// Presses and releases the left button at a window point, with Shift held if asked, waiting
    /// until a draw of the windows has seen each step.
    /// </summary>
    public void Press(int x, int y, bool shift = false)
    {
        Xdotool($"mousemove --window {{0}} {x} {y}");
        if (shift)
            Xdotool("keydown shift");
        Until(() => Widgets.Mouse == new Point(x, y) && !Widgets.Down);
        Xdotool("mousedown 1");
        Until(() => Widgets.Down);
        Xdotool("mouseup 1");
        if (shift)
            Xdotool("keyup shift");
        Until(() => !Widgets.Down);
        Draws(1);
    }

    /// <summary>Runs frames until the condition holds on the game thread, at most the given count.</summary>
    public bool Until(Func<bool> condition, int frames = 300)
    {
        for (int i = 0; i < frames && !Run(condition); i++)
            Frames(1);
        return Run(condition);
    }

    /// <summary>Runs xdotool with {0} standing for the game's window, e.g. "mousemove --window {0} 10 20".</summary>
    public string Xdotool(string arguments)
    {
        _windowId ??= Exec("search --sync --pid " + Environment.ProcessId).Split('\n').Last();
        return Exec(string.Format(arguments, _windowId));
    }

    private string _windowId;

    private static string Exec(string arguments)
    {
        using Process process = Process.Start(new ProcessStartInfo("xdotool", arguments) { RedirectStandardOutput = true })!;
        string output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return output;
    }

    public void Dispose()
    {
        try { Run(() => Game.Exit()); }
        catch (Exception) { }
    }

    /// <summary>Runs queued test work on the game thread once per update of the loop, and counts draws.</summary>
    private sealed class Pump(GameFixture fixture) : DrawableGameComponent(fixture.Game)
    {
        public override void Draw(GameTime gameTime) => Interlocked.Increment(ref fixture._draws);

        public override void Update(GameTime gameTime)
        {
            // Counted first, so a Frames call made after a Run waits for whole updates that
            // follow the Run's work.
            Interlocked.Increment(ref fixture._frame);
            fixture._started.Set();
            while (fixture._work.TryTake(out Action action))
                action();
        }
    }
}
