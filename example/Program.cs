/*
 * Does the host's part and no more: creates the stand-in game (--multiplayer starts it as a
 * multiplayer client), loads the plug-in, runs the game, and when the window closes asks the
 * plug-in to unload and gives it the one tick that carries the unload out, so its settings are
 * flushed as on a real unload.
 */
using TerraSharp.Core;

using var game = new Terraria.Main(multiplayer: args.Contains("--multiplayer"));
Plugin.Load();
game.Run();
Plugin.RequestUnload();
Plugin.Tick();
