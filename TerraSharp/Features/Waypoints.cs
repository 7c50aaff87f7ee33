/*
 * Keeps a list of Waypoint for each world key. AddHere appends the player's current position,
 * named by its number and tile coordinates. Save copies every world's list into SavedWaypoint
 * records, and Load replaces one world's list from such records.
 */
using System.Globalization;
using Microsoft.Xna.Framework;
using Terraria;

namespace TerraSharp.Features;

/// <summary>
/// Immutable pair of a name and a pixel position.
/// </summary>
public sealed class Waypoint(string name, Vector2 position)
{
    public string Name { get; } = name;
    public Vector2 Position { get; } = position;
}

/// <summary>Named player positions for each world, keyed by world id and name.
/// Save and Load turn them into plain records and back.</summary>
public static class Waypoints
{
    public sealed class SavedWaypoint
    {
        public string Name { get; set; } = "Waypoint";
        public float X { get; set; }
        public float Y { get; set; }
    }

    private static readonly Dictionary<string, List<Waypoint>> ByWorld = [];

    /// <summary>
    /// World id 7 named Forest gives the key "7:Forest".
    /// </summary>
    private static string WorldKey => Main.worldID.ToString(CultureInfo.InvariantCulture) + ":" + Main.worldName;
    public static List<Waypoint> Current => ListFor(WorldKey);

    private static List<Waypoint> ListFor(string world)
    {
        // Creates and stores an empty list on first use, so Current never returns null.
        if (!ByWorld.TryGetValue(world, out var list)) ByWorld[world] = list = [];
        return list;
    }

    public static void AddHere()
    {
        var player = Main.LocalPlayer;
        var list = Current;
        // For example, the third waypoint at pixel (1600, 800) is named "Waypoint 3  (100, 50)".
        list.Add(new Waypoint($"Waypoint {list.Count + 1}  ({(int)(player.position.X / 16f)}, {(int)(player.position.Y / 16f)})", player.position));
    }

    public static Dictionary<string, List<SavedWaypoint>> Save()
    {
        var data = new Dictionary<string, List<SavedWaypoint>>();
        foreach (var (world, list) in ByWorld)
            data[world] = list.ConvertAll(w => new SavedWaypoint { Name = w.Name, X = w.Position.X, Y = w.Position.Y });
        return data;
    }

    public static void Load(string world, List<SavedWaypoint> waypoints) =>
        ByWorld[world] = waypoints.ConvertAll(w => new Waypoint(w.Name, new Vector2(w.X, w.Y)));
}
