// Compile-only stand-in for the wizard controls of the Extended.Wpf.Toolkit package
// (Xceed.Wpf.Toolkit): only what 003_InstallationTool's MainWindow.xaml uses. It does not run.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit;

public enum WizardPageType
{
    Exterior,
    Interior
}

public class Wizard : ItemsControl
{
    public static readonly RoutedEvent FinishEvent = EventManager.RegisterRoutedEvent(
        "Finish", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Wizard));

    public event RoutedEventHandler Finish
    {
        add { AddHandler(FinishEvent, value); }
        remove { RemoveHandler(FinishEvent, value); }
    }
}

public class WizardPage : ContentControl
{
    public WizardPageType PageType { get; set; }

    public string Title { get; set; }

    public bool CanFinish { get; set; }
}
