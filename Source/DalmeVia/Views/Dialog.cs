using Avalonia.Controls;

namespace DalmeVia.Views;

public enum Tone { Plain, Warn, Danger }

/// <summary>A question with lines and an OK button, optionally with one input.</summary>
public static class Dialog
{
    /// <summary>Null when cancelled; the typed text when there is an input (secret hides it), else "".</summary>
    public static async Task<string?> Ask(Window owner, string head, string[] lines, string okText,
        Tone tone = Tone.Plain, string? label = null, string? value = null, bool secret = false)
    {
        bool input = secret || value != null;
        var answer = await FormDialog.Ask(owner, head, okText, lines,
            fields: input ? [new FormField("value", label ?? "", value ?? "", secret)] : null);
        return answer == null ? null : input ? answer.Fields["value"] : "";
    }
}
