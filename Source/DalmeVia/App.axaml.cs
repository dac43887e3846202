using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace DalmeVia;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>A brush of the current theme by its resource key; plain text colour when the key is missing.</summary>
    public static IBrush Ink(string key) =>
        Current != null && Current.TryGetResource(key, Current.ActualThemeVariant, out var value) && value is IBrush brush
            ? brush : Brushes.Gray;

    /// <summary>A rim in the given colour; the weight thins it out from 1 (solid) towards 0 (invisible).</summary>
    public static IBrush Rim(Color colour, double weight) =>
        new SolidColorBrush(colour, Math.Clamp(weight, 0, 1));
}
