using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace SyviVia.App.Views;

/// <summary>
/// Code-behind for AboutWindow - Om SyviVia.
/// </summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Close button click handler.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Handle click on website link.
    /// </summary>
    private void Website_Click(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // In .NET 8, UseShellExecute defaults to false, so it must be true here for the URL to
            // open in the default browser rather than being run as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://nordlys-digital.example",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Any launch failure is shown as a warning instead of escaping the click handler.
            MessageBox.Show($"Kunne ikke åpne nettside: {ex.Message}", "Feil",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Handle click on email link.
    /// </summary>
    private void Email_Click(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // The mailto: scheme is passed to the shell, which opens the registered mail client.
            Process.Start(new ProcessStartInfo
            {
                FileName = "mailto:post@fjordsider.example",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Kunne ikke åpne e-postklient: {ex.Message}", "Feil",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Handle click on Vipps button - copy number to clipboard.
    /// </summary>
    private void VippsButton_Click(object sender, MouseButtonEventArgs e)
    {
        // The clipboard gets the number without spaces; the message below shows a spaced form for
        // reading.
        Clipboard.SetText("+4712345678");
        MessageBox.Show("Vipps-nummeret +47 123 45 678 er kopiert til utklippstavlen! 💙\n\nTusen takk for støtten!",
            "Kopiert", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Allow dragging the window.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // DragMove would swallow the button-up, so a press on a link (the hand cursor) is left to
        // its MouseLeftButtonUp handler.
        for (var element = e.OriginalSource as FrameworkElement; element != null; element = element.Parent as FrameworkElement)
            if (element.Cursor == Cursors.Hand) return;
        // DragMove throws unless the left button is currently pressed.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
