/*
 * Starts the same search run from a button click, the Enter key, or a search-box edit that leaves
 * non-blank text, and offers a helper that opens a URL through the OS shell.
 */
using System;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

using Flow.Terminal;

namespace Charting
{
    public sealed partial class MainWindow2 : Window
    {
        private readonly AppSettings settings;
        private readonly TextBox searchBox;
        private readonly TextBlock statusText;
        private readonly Button searchButton;
        private bool busy;

        internal static void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute lets the OS pick the handler for the URL; any launch exception
                // is swallowed, so failure is silent.
                var startInfo = new System.Diagnostics.ProcessStartInfo(url)
                {
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(startInfo);
            }
            catch { }
        }

        private async void OnButtonClick(object sender, RoutedEventArgs e)
            => await RunAsync();

        private async void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                await RunAsync();
            }
        }

        private async void OnSearchChanged(object sender, EventArgs e)
        {
            // Emptying the box or leaving only whitespace does not start a search.
            if (string.IsNullOrWhiteSpace(searchBox.Text))
            {
                return;
            }

            await RunAsync();
        }
    }
}
