/*
 * Common base giving every view model ObservableObject's change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace VGamepad.Settings.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
