namespace XFtp.App.ViewModels;

using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

/// <summary>A slim ObservableCollection that supports bulk replacement. No MVVM toolkit, so no codegen.</summary>
public sealed class RangeObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>Replaces every item and raises ONE Reset — a 10k-entry listing must not fire 10k events.</summary>
    public void ReplaceWith(IEnumerable<T> items)
    {
        // Writing through Items bypasses the per-item notifications; the three raises below are
        // then the only events listeners get.
        this.Items.Clear();
        foreach (var item in items)
        {
            this.Items.Add(item);
        }

        this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.Count)));
        this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        // Reset tells bound views to re-read everything, so Count and the indexer are announced as
        // well to keep bindings on them current.
        this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
