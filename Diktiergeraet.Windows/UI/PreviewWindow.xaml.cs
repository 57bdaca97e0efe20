using System;
using System.Windows;
using Diktiergeraet.Core.Client;

namespace Diktiergeraet.Windows.UI;

/// <summary>
/// Shows the outcome of a dictation that was not inserted. It shows the message, and the text to copy if there is one.
/// Buttons let the user run the offered action, retry, keep a stored recording for later, or discard it.
/// Closing without a decision raises `Dismissed`.
/// </summary>
public partial class PreviewWindow : Window
{
    private readonly PreviewAction _action;
    /// <summary>
    /// Set once the window closes through CloseSilently or after Dismissed was raised, so Dismissed
    /// fires at most once.
    /// </summary>
    private bool _decided;
    // A stored recording that can be retried: then "Später" is offered and discarding is left to the handler.
    private readonly bool _stored;

    public PreviewWindow(PreviewContent content)
    {
        InitializeComponent();
        Theme.Attach(this);

        MessageText.Text = content.Message;
        var hasText = content.Text.Length > 0;
        TextBox.Text = content.Text;
        TextBox.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
        CopyButton.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
        RetryButton.Visibility = content.CanRetry ? Visibility.Visible : Visibility.Collapsed;
        // Retry and Copy have buttons of their own; the actions that lead elsewhere get this one, and
        // `None` keeps the window an informational dialog.
        _action = content.Action is PreviewAction.SignIn or PreviewAction.ViewAccount or PreviewAction.OpenSettings ? content.Action : PreviewAction.None;
        ActionButton.Content = DictationMessages.ActionLabel(_action);
        ActionButton.Visibility = _action == PreviewAction.None ? Visibility.Collapsed : Visibility.Visible;
        // Without text there is nothing to discard unless the recording can be retried.
        if (!hasText) DiscardButton.Content = content.CanRetry ? "Verwerfen" : "Schließen";
        // Stored but not retryable counts as not stored here: no "Später" and discarding just
        // closes.
        _stored = content.Stored && content.CanRetry;
        LaterButton.Visibility = _stored ? Visibility.Visible : Visibility.Collapsed;
        HintText.Text = _stored
            ? (_action == PreviewAction.SignIn
                ? "Die Aufnahme ist verschlüsselt auf diesem PC gespeichert, höchstens 24 Stunden. Nach dem Anmelden sendet „Erneut versuchen“ sie noch einmal. "
                : "Die Aufnahme ist verschlüsselt auf diesem PC gespeichert, höchstens 24 Stunden. „Erneut versuchen“ sendet sie sofort noch einmal. ")
              + "Mit „Später“ verarbeitet das Programm sie automatisch, sobald es wieder geht, und meldet sich – eingefügt wird dann nichts von selbst. „Verwerfen“ löscht sie."
            : content.Stored
                ? "Die Aufnahme bleibt verschlüsselt auf diesem PC gespeichert und wird höchstens 24 Stunden ab der Aufnahme verwendet. Löschen: Symbol im Infobereich → „Ausstehende Aufnahmen“."
                : content.CanRetry
                    ? _action == PreviewAction.SignIn
                        ? "Die Aufnahme liegt nur im Arbeitsspeicher und wird nach spätestens 10 Minuten gelöscht. Nach dem Anmelden sendet „Erneut versuchen“ sie noch einmal, „Verwerfen“ löscht sie."
                        : "Die Aufnahme liegt nur im Arbeitsspeicher und wird nach spätestens 10 Minuten gelöscht. „Erneut versuchen“ sendet sie noch einmal, „Verwerfen“ löscht sie."
                    : hasText
                        ? "„Kopieren“ legt den Text in die Zwischenablage, damit er von Hand eingefügt werden kann. „Verwerfen“ löscht ihn."
                        : "Die Aufnahme wurde gelöscht. Es wurde nichts eingefügt.";
    }

    /// <summary>"Erneut versuchen" was clicked.</summary>
    public event Action? RetryRequested;

    /// <summary>"Verwerfen" for a stored recording: the handler deletes it.</summary>
    public event Action? DiscardRequested;

    /// <summary>The action button was clicked.</summary>
    public event Action<PreviewAction>? ActionRequested;

    public event Action? Dismissed;

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Copy is true so the text stays on the clipboard after this process ends.
            Clipboard.SetDataObject(TextBox.Text, copy: true);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // Another process holding the clipboard throws here; the window stays open so the user
            // can try again.
            HintText.Text = "Die Zwischenablage ist gerade von einem anderen Programm belegt. Bitte noch einmal auf „Kopieren“ klicken.";
            return;
        }
        Close();
    }

    private void OnRetryClick(object sender, RoutedEventArgs e) => RetryRequested?.Invoke();

    private void OnActionClick(object sender, RoutedEventArgs e)
    {
        // Signing in or fixing the key in the settings leaves the window open, so the recording can
        // be sent again afterwards; the account view closes it before handing over.
        if (_action == PreviewAction.ViewAccount) Close();
        ActionRequested?.Invoke(_action);
    }

    private void OnDiscardClick(object sender, RoutedEventArgs e)
    {
        // A stored recording is deleted by the handler; otherwise discarding just closes.
        if (_stored && DiscardRequested != null) DiscardRequested();
        else Close();
    }

    /// <summary>
    /// Closing without a decision raises Dismissed, which is how "Später" reaches the handler.
    /// </summary>
    private void OnLaterClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>Close without firing `Dismissed`.</summary>
    public void CloseSilently()
    {
        _decided = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // The text must not outlive the window.
        TextBox.Clear();
        // Every close that did not go through CloseSilently counts as dismissed, including the
        // buttons that call Close.
        if (!_decided)
        {
            _decided = true;
            Dismissed?.Invoke();
        }
    }
}
