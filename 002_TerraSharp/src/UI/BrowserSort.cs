using System;

namespace TerraSharp.UI;

/// <summary>
/// A named way to order the grid of a <see cref="GridBrowser"/>.
/// </summary>
public sealed record BrowserSort(string Name, Comparison<int> Order);
