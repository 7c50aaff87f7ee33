using System;

namespace TerraSharp.UI;

/// <summary>A named slice of a browser's results with its own icon.</summary>
public sealed record BrowserCategory(string Name, Func<int, bool> Fits, int Icon = -1, BrowserCategory[] Subcategories = null);

/// <summary>A named ordering of a browser's results.</summary>
public sealed record BrowserSort(string Name, Comparison<int> Order);
