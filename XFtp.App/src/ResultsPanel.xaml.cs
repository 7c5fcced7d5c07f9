/*
 * Routes button and number-box events from the results dock to the queue of a ShellViewModel that
 * the host supplies through Attach. Until Attach runs, every handler returns without effect
 * because the shell is null. Per-item commands act on the QueueRowViewModel selected in
 * PendingList and do nothing when no such row is selected. Save and load pass the cancellation
 * token stored at attach time.
 */
namespace XFtp.App;

using System.Threading;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using XFtp.App.ViewModels;

/// <summary>Results dock bottom sheet: comparison results, search results, transfer queue.</summary>
public sealed partial class ResultsPanel : UserControl
{
    private ShellViewModel? _shell;
    /// <summary>
    /// Stays the default token until Attach runs, and a default token never cancels.
    /// </summary>
    private CancellationToken _lifetime;

    public ResultsPanel()
    {
        InitializeComponent();
    }

    public ShellViewModel? Shell
    {
        get { return _shell; }
    }

    /// <summary>Called by the host after it creates the view model.</summary>
    public void Attach(ShellViewModel shell, CancellationToken lifetime)
    {
        _shell = shell;
        _lifetime = lifetime;
        // Re-evaluates the compiled x:Bind bindings so they read the newly set Shell instead of
        // the null seen at construction.
        Bindings.Update();
    }

    private void OnStartQueue(object sender, RoutedEventArgs e)
    {
        _shell?.StartQueue();
    }

    private void OnStopQueue(object sender, RoutedEventArgs e)
    {
        _shell?.Queue.Stop();
    }

    private void OnRetryFailed(object sender, RoutedEventArgs e)
    {
        _shell?.Queue.RetryFailed();
    }

    private void OnQueueUp(object sender, RoutedEventArgs e)
    {
        Nudge(1);
    }

    private void OnQueueDown(object sender, RoutedEventArgs e)
    {
        Nudge(-1);
    }

    /// <summary>
    /// Up passes +1 and down passes -1. What the sign does to the row's position is decided by
    /// Queue.Nudge.
    /// </summary>
    private void Nudge(int delta)
    {
        if (_shell is null)
        {
            return;
        }

        if (PendingList.SelectedItem is QueueRowViewModel item)
        {
            _shell.Queue.Nudge(item.Id, delta);
        }
    }

    private void OnQueuePause(object sender, RoutedEventArgs e)
    {
        if (_shell is null)
        {
            return;
        }

        if (PendingList.SelectedItem is QueueRowViewModel item)
        {
            _shell.Queue.Pause(item.Id);
        }
    }

    private void OnQueueResume(object sender, RoutedEventArgs e)
    {
        if (_shell is null)
        {
            return;
        }

        if (PendingList.SelectedItem is QueueRowViewModel item)
        {
            _shell.Queue.Resume(item.Id);
        }
    }

    /// <summary>
    /// async void: file failures come back as log entries, and cancellation through _lifetime (the
    /// tab closing) is caught here so it cannot escape the handler.
    /// </summary>
    private async void OnSaveQueue(object sender, RoutedEventArgs e)
    {
        if (_shell is null)
        {
            return;
        }

        try
        {
            await _shell.Queue.SaveAsync(_shell.QueueStorePath, _shell.ConnectedSiteId, _lifetime);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async void OnLoadQueue(object sender, RoutedEventArgs e)
    {
        if (_shell is null)
        {
            return;
        }

        try
        {
            // Uses the same store path, site id and token as save, so a load reads what a save
            // wrote for the connected site.
            await _shell.Queue.LoadAsync(_shell.QueueStorePath, _shell.ConnectedSiteId, _lifetime);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void OnSpeedChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_shell is null)
        {
            return;
        }

        // A cleared NumberBox reports NaN, which becomes 0. The cast truncates, so 1.9 becomes 1
        // KiB.
        long kib = double.IsNaN(args.NewValue) ? 0 : (long)args.NewValue;
        // The box holds KiB per second, so 512 becomes 524288 bytes per second.
        _shell.Queue.SpeedLimitBytesPerSecond = kib * 1024;
    }
}
