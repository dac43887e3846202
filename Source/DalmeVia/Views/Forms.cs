namespace DalmeVia.Views;

/// <summary>What FormDialog gave back: fields and table cells by key, the picked choice and the routes.</summary>
public sealed class FormAnswer
{
    public Dictionary<string, string> Fields { get; } = [];
    /// <summary>Row key → cell key → value.</summary>
    public Dictionary<string, Dictionary<string, string>> Table { get; } = [];
    public string Choice { get; set; } = "";
    public List<string> Routes { get; } = [];
}

/// <summary>A state badge over the form; State is ok, warn, bad or idle.</summary>
public sealed record FormBadge(string Text, string State);

/// <summary>A table row of the form, one text box per cell.</summary>
public sealed record FormRow(string Key, string Label, string Note, FormCell[] Cells);

public sealed record FormCell(string Key, string Value, int Width, string Hint);

public sealed record FormField(string Key, string Label, string Value, bool Secret = false);
