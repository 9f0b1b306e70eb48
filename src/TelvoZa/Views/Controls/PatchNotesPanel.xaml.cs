using System.Windows;
using System.Windows.Controls;
using TelvoZa.Models;

namespace TelvoZa.Views.Controls;

/// <summary>
/// Shows the fetched patch notes, their loading and failed states (with Retry), and can be
/// minimized to its header.
/// </summary>
public partial class PatchNotesPanel : UserControl
{
    public event Action? RetryRequested;
    public event Action? LoadingChanged;
    public event Action? MinimizedChanged;

    public bool IsLoading { get; private set; }
    public bool IsMinimized { get; private set; }

    public PatchNotesPanel()
    {
        InitializeComponent();
    }

    public void ShowLoading()
    {
        ShowState(LoadingText);
        SetLoading(true);
    }

    public void ShowLoadError()
    {
        ShowState(ErrorPanel);
        SetLoading(false);
    }

    /// <summary>
    /// Ends the loading state without showing a result, as when the window closes mid-fetch.
    /// </summary>
    public void CancelLoading()
    {
        if (IsLoading) ShowState(NotesScroller);
        SetLoading(false);
    }

    /// <summary>
    /// Null means the fetch failed; PatchManager hands that on to its listeners.
    /// </summary>
    public Task RenderPatchNotesAsync(List<PatchNoteData>? patchNotes)
    {
        if (patchNotes is null)
        {
            ShowLoadError();
            return Task.CompletedTask;
        }

        NotesList.ItemsSource = patchNotes;
        NotesScroller.ScrollToTop();
        ShowState(NotesScroller);
        SetLoading(false);
        return Task.CompletedTask;
    }

    private void ShowState(UIElement shown)
    {
        foreach (UIElement state in new UIElement[] { LoadingText, ErrorPanel, NotesScroller })
            state.Visibility = state == shown ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetLoading(bool loading)
    {
        if (IsLoading == loading) return;
        IsLoading = loading;
        LoadingChanged?.Invoke();
    }

    private void RetryButton_Click(object sender, RoutedEventArgs e)
    {
        RetryRequested?.Invoke();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        IsMinimized = !IsMinimized;
        NotesBody.Visibility = IsMinimized ? Visibility.Collapsed : Visibility.Visible;
        MinimizeButton.Content = IsMinimized ? "+" : "_";
        MinimizedChanged?.Invoke();
    }
}
