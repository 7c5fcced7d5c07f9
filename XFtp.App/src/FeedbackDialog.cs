/*
 * Shows a dialog that sends a typed comment, a diagnostic log, or both through the report API, and
 * then shows the receipt number it gets back. The constructor builds the controls and wires the
 * handlers. Ticking or clearing the checkbox updates a preview of the log file's name and size.
 * OnSend keeps the dialog open with a deferral while the upload runs, and OnCancel uses _sending
 * and _sendCancellation to stop that upload rather than close the dialog.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using XFtp.App.Diagnostics;
using ZalnoRel.Report.Client;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Microsoft.UI.Xaml.Markup;
using WinRT;
using Windows.UI.Text;

namespace XFtp.App;

/// <summary>사용자가 붙인 의견과 고정 형식 진단 로그를 확인한 뒤 보낸다.</summary>
internal sealed class FeedbackDialog : ContentDialog
{
    /// <summary>
    /// When null, sending is disabled in the constructor and each send or refresh path returns
    /// early.
    /// </summary>
    private readonly XftpReportApi? _reports;
    private readonly ReportLog _reportLog;
    /// <summary>
    /// Selects the critical log rather than the current log, and also sets the title and whether
    /// the checkbox starts ticked.
    /// </summary>
    private readonly bool _useCriticalLog;
    private readonly TextBox _feedback;
    private readonly CheckBox _includeLog;
    private readonly TextBlock _attachment;
    private readonly TextBlock _status;
    private readonly Button _copy;
    /// <summary>
    /// Exists only while an upload runs; the finally block in OnSend clears it, so OnCancel and
    /// OnClosed find null once sending ends.
    /// </summary>
    private CancellationTokenSource? _sendCancellation;
    private bool _sending;
    /// <summary>
    /// Set only after a successful upload; OnCopyReceipt does nothing until then.
    /// </summary>
    private string? _receiptId;

    public FeedbackDialog(XftpReportApi? reports, ReportLog reportLog, bool useCriticalLog)
    {
        _reports = reports;
        _reportLog = reportLog;
        _useCriticalLog = useCriticalLog;
        _feedback = new TextBox { AcceptsReturn = true, MaxLength = 10_000, Height = 120, Padding = new Thickness(2), TextWrapping = TextWrapping.Wrap };
        _includeLog = new CheckBox { Content = "진단 로그 포함", Height = 24, Padding = new Thickness(2) };
        _attachment = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _copy = new Button { Content = "접수 번호 복사", Visibility = Visibility.Collapsed, Padding = new Thickness(2) };
        Title = useCriticalLog ? "최근 오류 보고 보내기" : "의견 보내기";
        PrimaryButtonText = "보내기";
        CloseButtonText = "취소";
        DefaultButton = ContentDialogButton.Primary;
        Content = BuildContent();
        PrimaryButtonClick += OnSend;
        CloseButtonClick += OnCancel;
        Closed += OnClosed;
        _includeLog.IsChecked = useCriticalLog;
        _includeLog.Checked += OnAttachmentChanged;
        _includeLog.Unchecked += OnAttachmentChanged;
        _copy.Click += OnCopyReceipt;
        if (_reports is null)
        {
            IsPrimaryButtonEnabled = false;
            _status.Text = "의견 전송 기능이 구성되지 않았습니다. 배포 설정에 제품 키가 필요합니다.";
        }
        else
        {
            _ = RefreshAttachmentAsync();
        }
    }

    private StackPanel BuildContent()
    {
        var panel = new StackPanel { Spacing = 4, Padding = new Thickness(2), MinWidth = 480 };
        panel.Children.Add(new TextBlock { Text = "의견 (최대 10,000자)" });
        panel.Children.Add(_feedback);
        panel.Children.Add(_includeLog);
        panel.Children.Add(_attachment);
        panel.Children.Add(new TextBlock
        {
            Text = "첨부 로그에는 파일 내용·전체 경로·사용자명·자격증명을 기록하지 않습니다. 표시된 로그만 전송됩니다.",
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(_status);
        panel.Children.Add(_copy);
        return panel;
    }

    private async void OnAttachmentChanged(object sender, RoutedEventArgs e)
    {
        await RefreshAttachmentAsync();
    }

    private async Task RefreshAttachmentAsync()
    {
        if (_includeLog.IsChecked != true || _reports is null)
        {
            _attachment.Text = "첨부 없음";
            return;
        }
        // The current log is flushed first so its size on disk includes entries written so far;
        // the critical log is read as it is.
        if (!_useCriticalLog)
        {
            _reportLog.Flush();
        }
        var path = _useCriticalLog ? _reports.CriticalLogPath : _reports.CurrentLogPath;
        // Reads the file info on the thread pool; it yields null when the file does not exist.
        var file = await Task.Run(() => ReadFileInfo(path));
        _attachment.Text = file is null ? "첨부할 진단 로그가 없습니다." : $"첨부: {file.Value.Name} ({FormatSize(file.Value.Length)})";
    }

    private async void OnSend(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Setting Cancel on every path means the primary button never closes the dialog; after a
        // success the user closes it with the relabelled close button.
        args.Cancel = true;
        if (_sending || _reports is null)
        {
            return;
        }
        var comment = _feedback.Text.Trim();
        var includeLog = _includeLog.IsChecked == true;
        // Whitespace-only text counts as an empty comment after Trim, so it is rejected unless a
        // log is attached.
        if (comment.Length == 0 && !includeLog)
        {
            _status.Text = "의견을 입력하거나 진단 로그를 선택해 주세요.";
            return;
        }
        // The dialog waits for this async handler until the deferral completes in the finally
        // block.
        var deferral = args.GetDeferral();
        _sending = true;
        IsPrimaryButtonEnabled = false;
        _status.Text = "전송 중… 취소를 누르면 전송을 중단합니다.";
        _sendCancellation = new CancellationTokenSource();
        try
        {
            ReportResult result;
            // Three cases: a comment alone, the critical log with an optional comment, or the
            // freshly flushed current log with an optional comment.
            if (!includeLog)
            {
                result = await _reports.UploadFeedbackAsync(comment, _sendCancellation.Token);
            }
            else if (_useCriticalLog)
            {
                result = await _reports.UploadCriticalLogAsync(EmptyToNull(comment), _sendCancellation.Token);
            }
            else
            {
                _reportLog.Flush();
                result = await _reports.UploadLogAsync(_reports.CurrentLogPath, EmptyToNull(comment), _sendCancellation.Token);
            }
            // The primary button stays disabled after a success, so the same report cannot be sent
            // twice from this dialog.
            _receiptId = result.ReportId;
            _status.Text = "접수되었습니다. 접수 번호: " + result.ReportId;
            _copy.Visibility = Visibility.Visible;
            CloseButtonText = "닫기";
        }
        catch (OperationCanceledException)
        {
            _status.Text = "전송을 취소했습니다. 다시 시도할 수 있습니다.";
            // Re-enabling the button lets the user send again with the same text.
            IsPrimaryButtonEnabled = true;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or InvalidOperationException or ArgumentException)
        {
            // Only the listed exception types are turned into a message here.
            _status.Text = DescribeFailure(exception);
            IsPrimaryButtonEnabled = true;
        }
        finally
        {
            _sending = false;
            _sendCancellation.Dispose();
            _sendCancellation = null;
            deferral.Complete();
        }
    }

    private void OnCancel(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        if (!_sending)
        {
            return;
        }
        // While a send is running, Cancel keeps the dialog open and only requests cancellation;
        // the upload then ends in the OperationCanceledException branch of OnSend.
        args.Cancel = true;
        _status.Text = "취소 중…";
        _sendCancellation?.Cancel();
    }

    private void OnClosed(ContentDialog sender, ContentDialogClosedEventArgs args)
    {
        // Closing the dialog by any route also stops an upload that is still running.
        _sendCancellation?.Cancel();
        _sendCancellation?.Dispose();
    }

    private void OnCopyReceipt(object sender, RoutedEventArgs e)
    {
        if (_receiptId is null)
        {
            return;
        }
        var package = new DataPackage();
        package.SetText(_receiptId);
        Clipboard.SetContent(package);
        _status.Text = "접수 번호를 복사했습니다: " + _receiptId;
    }

    private static (string Name, long Length)? ReadFileInfo(string path)
    {
        var info = new FileInfo(path);
        return info.Exists ? (info.Name, info.Length) : null;
    }

    /// <summary>
    /// For example, 1536 becomes "1.5 KB" and 1023 becomes "1,023 B", formatted under the current
    /// culture.
    /// </summary>
    private static string FormatSize(long bytes) => bytes >= 1024
        ? $"{bytes / 1024.0:N1} KB"
        : $"{bytes:N0} B";

    /// <summary>
    /// The log uploads take null to mean that no comment was given.
    /// </summary>
    private static string? EmptyToNull(string value) => value.Length == 0 ? null : value;

    /// <summary>
    /// FileNotFoundException comes before the others because it is a kind of IOException; any other
    /// IOException and any ArgumentException get the generic message.
    /// </summary>
    private static string DescribeFailure(Exception exception) => exception switch
    {
        FileNotFoundException => "선택한 로그를 찾지 못했습니다. 첨부를 해제하거나 다시 시도해 주세요.",
        InvalidDataException => "진단 로그 형식이 올바르지 않습니다. 첨부를 해제하고 다시 시도해 주세요.",
        InvalidOperationException => "진단 로그가 너무 큽니다. 첨부 없이 보내거나 더 작은 로그로 다시 시도해 주세요.",
        HttpRequestException => "서버에 연결하지 못했습니다. 네트워크를 확인한 뒤 다시 시도해 주세요.",
        _ => "전송하지 못했습니다. 입력을 확인한 뒤 다시 시도해 주세요."
    };
}
