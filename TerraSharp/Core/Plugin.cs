/*
 * Loads and unloads the add-on so that a newer build can take over from the running one. Load
 * calls the previous build's published unload callback, installs hooks, then leaves the settings,
 * interface-layer and menu work flagged for the next Tick. Tick performs pending installs and
 * unloads on the game loop. Unload removes the UI and overrides, then disposes the hooks on a
 * background thread and signals Unloaded, which the next build's Load waits on.
 */
using System;
using System.Threading;
using TerraSharp.Patches;
using TerraSharp.UI;

namespace TerraSharp.Core;

public static class Plugin
{
    public const string Id = "terrasharp";
    /// <summary>
    /// Taken from AppDomain data, so every loaded build of this class locks the same object and
    /// their Load calls run one at a time.
    /// </summary>
    private static readonly object ReloadLock = GetReloadLock();
    private static readonly object SyncLock = new();
    /// <summary>
    /// Starts signaled so a wait before any Load returns at once. Load resets it, and the
    /// background dispose sets it again.
    /// </summary>
    private static readonly ManualResetEventSlim Unloaded = new(true);
    private const string ReloadKey = "TerraSharp.Unload";

    private static HookRegistry _hooks;
    private static volatile bool _installPending, _unloadPending, _active;

    public static bool Active => _active;

    private static object GetReloadLock()
    {
        lock (AppDomain.CurrentDomain)
        {
            object value = AppDomain.CurrentDomain.GetData("TerraSharp.ReloadLock") ?? new();
            AppDomain.CurrentDomain.SetData("TerraSharp.ReloadLock", value);
            return value;
        }
    }

    public static void Load()
    {
        lock (ReloadLock)
        {
            if (Active)
                return;
            // The previous build's callback blocks for up to 10 seconds until its hooks are
            // disposed. On timeout it throws out of Load before anything is installed here.
            if (AppDomain.CurrentDomain.GetData(ReloadKey) is Action unloadPrevious)
                unloadPrevious();

            lock (SyncLock)
            {
                _hooks = HookRegistry.Install();
                Unloaded.Reset();
                _active = true;
                _installPending = true;
                // Publishes this build's callback for whichever build loads next.
                AppDomain.CurrentDomain.SetData(ReloadKey, (Action)UnloadForReload);
            }
        }
    }

    public static void RequestUnload() => _unloadPending = true;

    /// <summary>
    /// Only flags the unload, so the actual Unload still needs a Tick on the game loop during the
    /// wait below.
    /// </summary>
    private static void UnloadForReload()
    {
        if (Active)
            RequestUnload();
        if (!Unloaded.Wait(TimeSpan.FromSeconds(10)))
            throw new TimeoutException("The previous TerraSharp build did not finish unloading.");
    }

    public static void Tick()
    {
        if (_installPending)
        {
            // Cleared before the work so each request is handled once.
            _installPending = false;
            Settings.Load();
            InterfaceLayers.Install();
            WindowManager.Show(WindowManager.Menu);
        }

        if (_unloadPending)
        {
            _unloadPending = false;
            Unload();
        }
    }

    private static void Unload()
    {
        if (!Active)
            return;
        // Cleared first so a repeated Unload returns early and Load may run again.
        _active = false;
        Guard.Run("Unload settings", Settings.Flush);
        Guard.Run("Unload windows", WindowManager.HideAll);
        Guard.Run("Unload mouse", InterfaceLayers.Unblock);
        Guard.Run("Unload layers", InterfaceLayers.Uninstall);
        Guard.Run("Unload item overrides", Features.HeldItemOverrides.Restore);
        Guard.Run("Unload player overrides", Features.PlayerFeatures.OnUnload);
        // Copied to a local because the thread clears _hooks.
        HookRegistry hooks = _hooks;
        Thread thread = new(() =>
        {
            // Shares SyncLock with Load's install block, so a dispose and a new install never
            // interleave within this class.
            lock (SyncLock)
            {
                try
                {
                    hooks.Dispose();
                    _hooks = null;
                    // Reached only if Dispose succeeds. After an exception, Unloaded stays reset
                    // and a waiting UnloadForReload times out.
                    Unloaded.Set();
                }
                catch (Exception exception)
                {
                    Log.Error("Unload hooks", exception);
                }
            }
        })
        { IsBackground = true };
        thread.Start();
    }
}
