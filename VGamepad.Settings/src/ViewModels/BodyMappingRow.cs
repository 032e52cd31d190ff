using CommunityToolkit.Mvvm.ComponentModel;
using VGamepad.Core.Settings;

namespace VGamepad.Settings.ViewModels;

public partial class BodyMappingRow : ViewModelBase
{
    [ObservableProperty]
    private string _selectedButton;

    public BodyMappingRow(string pose, string poseLabel, string selectedButton)
    {
        Pose = pose;
        PoseLabel = poseLabel;
        _selectedButton = selectedButton;
    }

    public string Pose { get; }

    public string PoseLabel { get; }

    public string[] AvailableButtons => BodyTrackerConfig.ButtonChoices;
}
