/*
 * Holds an input box's current text, starting empty, and the fixed placeholder given at
 * construction.
 */
namespace TerraSharp.UI;

/// <summary>
/// The text of an input box and the placeholder it shows.
/// </summary>
public sealed class TextField
{
    public TextField(string placeholder) => Placeholder = placeholder;

    public string Text { get; set; } = "";
    public string Placeholder { get; }
}
