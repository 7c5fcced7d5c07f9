namespace XFtp.App.ViewModels;

using System.Collections.ObjectModel;
using XFtp.Abstractions;

/// <summary>
/// One parsed log line. Server failures carry their raw response separately from the
/// literal: the reply is also rendered next to the status bar, so treating it as
/// `Value`/`Message` would surface it twice. Immutable by construction.
/// </summary>
public sealed record LogLine(string Level, string Text, string? ServerResponse = null)
{
    /// <summary>
    /// Only the level literal marks a failure, so Warn and this check must use the same string;
    /// changing one without the other hides every error.
    /// </summary>
    public bool IsError => this.Level == "실패";
    public string Headline => this.Level + " · " + this.Text;
    public string Detail => this.ServerResponse ?? string.Empty;
    /// <summary>
    /// Line endings in the server reply are flattened to spaces so a multi-line response still
    /// renders as a single row.
    /// </summary>
    public string OneLine => this.ServerResponse is { Length: > 0 } r
        ? $"{this.Level} · {this.Text}  ⟨{r.ReplaceLineEndings(" ")}⟩"
        : $"{this.Level} · {this.Text}";
}

/// <summary>The message log — an ObservableCollection a ListView binds directly. No converters.</summary>
public sealed class MessageLogViewModel : ObservableBase
{
    private const int MaxLines = 2000;

    public ObservableCollection<LogLine> Lines { get; } = new();

    public void Info(string text) => this.Add(new LogLine("정보", text));

    public void Warn(Failure failure) =>
        this.Add(new LogLine("실패", $"{failure.Kind}: {failure.Message}", failure.ServerResponse));

    private void Add(LogLine line)
    {
        this.Lines.Add(line);
        // A loop rather than one removal keeps the cap at MaxLines even if the collection was
        // filled past it elsewhere; the oldest line always goes first.
        while (this.Lines.Count > MaxLines)
        {
            this.Lines.RemoveAt(0);
        }
    }
}
