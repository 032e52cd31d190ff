/*
 * Loads the body mapping window's layout, binds it to a new view model, and passes the window to
 * that model as owner.
 */
using Avalonia;
using Avalonia.Controls;
using VGamepad.Settings.ViewModels;

namespace VGamepad.Settings.Views;

public partial class BodyMappingWindow : Window
{
    public BodyMappingWindow()
    {
        InitializeComponent();
        // Each window instance gets its own new view model.
        BodyMappingViewModel vm = new BodyMappingViewModel();
        DataContext = vm;
        vm.SetOwner(this);
    }
}
