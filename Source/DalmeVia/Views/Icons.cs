using Avalonia.Controls;

namespace DalmeVia.Views;

/// <summary>Icons drawn in code: App.axaml gives a Path of class "icon" its geometry by Tag.</summary>
public static class Icons
{
    public static Control Sign(string name) => new Avalonia.Controls.Shapes.Path { Classes = { "icon" }, Tag = name };
}
