/*
 * Lets a freshly loaded build replace a running one: Load runs the previous build's unload action
 * stored in the AppDomain, waits for it, then installs hooks. Load and RequestUnload only set
 * flags, and the next Tick call carries out setup or teardown. Unload runs the teardown steps,
 * then disposes hooks on a background thread and signals Unloaded, which a waiting successor
 * blocks on.
 */
using System;
using System.Threading;
using Terraria;
using TerraSharp.Patches;
using TerraSharp.UI;

namespace TerraSharp.Core;

public static class Plugin
{
    public const string Id = "terrasharp";

    /// <summary>
    /// Stored in AppDomain data so every loaded build locks the same object, serializing Load
    /// across builds.
    /// </summary>
    private static readonly object ReloadLock = GetReloadLock();
    private const string ReloadKey = "TerraSharp.Unload";

    private static readonly object SyncLock = new();
    private static HookRegistry? _hooks;
    private static volatile bool _installPending;
    private static volatile bool _unloadPending;
    /// <summary>
    /// Starts signaled, so a successor that waits before anything was installed proceeds at once.
    /// </summary>
    private static readonly ManualResetEventSlim Unloaded = new(true);
    private static volatile bool _active;

    public static bool Active => _active;

    private static object GetReloadLock()
    {
        lock (AppDomain.CurrentDomain)
        {
            object reloadLock = AppDomain.CurrentDomain.GetData("TerraSharp.ReloadLock") ?? new object();
            AppDomain.CurrentDomain.SetData("TerraSharp.ReloadLock", reloadLock);
            return reloadLock;
        }
    }

    public static void Load()
    {
        lock (ReloadLock)
        {
            if (Active)
            {
                return;
            }
            (AppDomain.CurrentDomain.GetData(ReloadKey) as Action)?.Invoke();

            lock (SyncLock)
            {
                _hooks = HookRegistry.Install();
                Unloaded.Reset();
                _active = true;
                _installPending = true;
                AppDomain.CurrentDomain.SetData(ReloadKey, (Action)UnloadForReload);
            }
        }
    }

    public static void RequestUnload()
    {
        _unloadPending = true;
    }

    private static void UnloadForReload()
    {
        if (Active)
        {
            RequestUnload();
        }
        if (!Unloaded.Wait(TimeSpan.FromSeconds(10)))
        {
            throw new TimeoutException("The previous TerraSharp build did not finish unloading.");
        }
    }

    public static void Tick()
    {
        if (_installPending)
        {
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
        {
            return;
        }
        // Cleared first so a second Unload returns early; each step runs under its own Guard.Run
        // label.
        _active = false;

        Guard.Run("Unload settings", Settings.Flush);
        Guard.Run("Unload windows", WindowManager.HideAll);
        Guard.Run("Unload mouse", InterfaceLayers.Unblock);
        Guard.Run("Unload layers", InterfaceLayers.Uninstall);
        Guard.Run("Unload item overrides", Features.HeldItemOverrides.Restore);
        Guard.Run("Unload player overrides", Features.PlayerFeatures.OnUnload);

        // Hooks are disposed off this thread while holding SyncLock, the lock Load takes to
        // install; Unloaded is set only if disposal succeeds.
        HookRegistry? hooks = _hooks;
        new Thread(() =>
        {
            lock (SyncLock)
            {
                try
                {
                    hooks.Dispose();
                    _hooks = null;
                    Unloaded.Set();
                }
                catch (Exception exception)
                {
                    Log.Error("Unload hooks", exception);
                }
            }
        })
        { IsBackground = true }.Start();
    }
}
