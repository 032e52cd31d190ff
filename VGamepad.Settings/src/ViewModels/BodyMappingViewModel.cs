using System.Linq;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VGamepad.Core.Settings;
using VGamepad.Settings.Views;

namespace VGamepad.Settings.ViewModels;

public partial class BodyMappingViewModel : ViewModelBase
{
    private readonly BodyTrackerConfig _config = new(AppSettings.Load().BodyTracker);
    private Window? _owner;
    private SimulatorWindow? _simulator;

    [ObservableProperty]
    private string _statusMessage = "";

    public BodyMappingViewModel()
    {
        Rows = BodyTrackerConfig.PressMappings
            .Select(m => new BodyMappingRow(m.Pose, m.Label, _config.GetDisplayChoice(m.Pose)))
            .ToArray();
    }

    public BodyMappingRow[] Rows { get; }

    public void SetOwner(Window owner)
    {
        _owner = owner;
    }

    [RelayCommand]
    private void Save()
    {
        foreach (var row in Rows)
        {
            _config.SetPressMapping(row.Pose, row.SelectedButton);
        }

        var cfg = AppSettings.Load();
        cfg.BodyTracker = _config.Blob;
        cfg.Save();
        StatusMessage = "Saved. The server uses it from its next start (Save in the main window restarts it).";
    }

    [RelayCommand]
    private void Reset()
    {
        _config.ResetToDefault();
        foreach (var row in Rows)
        {
            row.SelectedButton = _config.GetDisplayChoice(row.Pose);
        }

        StatusMessage = "Defaults shown. Click Apply to save them.";
    }

    [RelayCommand]
    private void Simulator()
    {
        // One window at a time: it holds the simulator's UDP port.
        if (_simulator != null)
        {
            _simulator.Activate();
            return;
        }

        var win = _simulator = new SimulatorWindow();
        win.Closed += (_, _) => _simulator = null;
        if (_owner != null)
        {
            win.Show(_owner);
        }
        else
        {
            win.Show();
        }
    }
}
