/*
 * Holds a text box's editable text, starting empty, and its fixed placeholder.
 */
namespace TerraSharp.UI;

/// <summary>State for one text box. The window decides which field has focus.</summary>
public sealed class TextField
{
    public TextField(string placeholder)
    {
        Text = "";
        Placeholder = placeholder;
    }

    public string Text { get; set; }

    public string Placeholder { get; }
}
