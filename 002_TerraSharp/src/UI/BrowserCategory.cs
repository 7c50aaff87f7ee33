using System;

namespace TerraSharp.UI;

/// <summary>
/// A category filter of a grid browser. Choosing one restricts the grid
/// to the types that match it.
/// </summary>
public sealed record BrowserCategory(string Name, Func<int, bool> Fits, int Icon = -1, BrowserCategory[] Subcategories = null);
