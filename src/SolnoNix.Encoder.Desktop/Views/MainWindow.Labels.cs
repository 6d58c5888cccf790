/*
 * Shows the entry assembly's product version and file date through bindings against the window
 * itself, read once at construction. A helper builds a rounded badge whose text comes from Label
 * and whose border and text brushes both come from one converter applied to Severity.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using SolnoNix.Encoder.Desktop.ViewModels;

namespace SolnoNix.Encoder.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Read once by the constructor. The window's data context stays the view model, so the
    /// labels are bound through the window itself.
    /// </summary>
    private void ReadBuildLabels()
    {
        var assembly = Assembly.GetEntryAssembly();
        if(assembly != null)
        {
            VersionLabel = FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion;
            // The build date is the file's last-write time, not a value stored inside the
            // assembly.
            BuildDateLabel = File.GetLastWriteTime(assembly.Location).ToString("yyyy-MM-dd");
        }
    }

    /// <summary>
    /// Empty defaults leave the labels blank when no entry assembly is found.
    /// </summary>
    public string VersionLabel { get; private set; } = "";
    public string BuildDateLabel { get; private set; } = "";

    private Control BuildSeverityBadge()
    {
        var severityBrush = this.FindResource("SeverityBrush") as IValueConverter;

        var badge = new Border
        {
            Background = this.FindResource("PanelBrush") as IBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 3),
            Margin = new Thickness(0, 0, 6, 6)
        };
        badge.Bind(Border.BorderBrushProperty, new Binding("Severity") { Converter = severityBrush });

        var text = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold
        };
        text.Bind(TextBlock.TextProperty, new Binding("Label"));
        text.Bind(TextBlock.ForegroundProperty, new Binding("Severity") { Converter = severityBrush });
        badge.Child = text;

        return badge;
    }
}
