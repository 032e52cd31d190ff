using Avalonia;
using Avalonia.Controls;
using VGamepad.Settings.ViewModels;

namespace VGamepad.Settings.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        MainViewModel vm = new MainViewModel();
        DataContext = vm;
        vm.SetOwner(this);
    }
}
