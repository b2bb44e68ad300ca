using System.ComponentModel;
using System.Runtime.CompilerServices;
using AzureDevOpsCockpit.Api.Models;

namespace AzureDevOpsCockpit.UI.Controls;

/// <summary>
/// View model wrapping a single work item for display in the categorized toggle grid.
/// </summary>
public sealed class WorkItemRow : INotifyPropertyChanged
{
    private Bucket _selectedBucket;

    public AdoWorkItem Item { get; }

    /// <summary>Raised whenever the selected bucket of this row changes.</summary>
    public event System.Action BucketChanged;

    public WorkItemRow(AdoWorkItem item, Bucket bucket)
    {
        Item = item;
        // Sets the field directly, so neither event fires for the initial bucket.
        _selectedBucket = bucket;
    }

    public int    Id         => Item.Id;
    public string Type       => Item.Type;
    public string Title      => Item.Title;
    public string State      => Item.State;
    /// <summary>
    /// Null, empty or whitespace-only names all show as "(unassigned)".
    /// </summary>
    public string AssignedTo => string.IsNullOrWhiteSpace(Item.AssignedTo) ? "(unassigned)" : Item.AssignedTo;
    public string AssignedToEmail => Item.AssignedToEmail;

    /// <summary>Story points, or an explicit "none" when the source field is empty.</summary>
    public string PointsDisplay => Item.HasStoryPoints ? Num(Item.Points) : "— (none)";

    public Bucket SelectedBucket
    {
        get => _selectedBucket;
        set
        {
            // Reassigning the same bucket raises no events.
            if (_selectedBucket == value) return;
            _selectedBucket = value;
            OnPropertyChanged();
            // PropertyChanged fires first, so bindings already hold the new bucket when
            // BucketChanged listeners run.
            BucketChanged?.Invoke();
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private static string Num(double v)
        => v == System.Math.Floor(v) ? ((long)v).ToString() : v.ToString("0.##");
}
