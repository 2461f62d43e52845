/*
 * Shows one camera's stream page in a WebView2 browser and reports the load result back to the
 * tile's view model. The view model's events start navigation and disconnect, and
 * NavigationCompleted reports success or error back to it. Until Loaded finishes setup, navigation
 * requests are dropped; a view model still in Connecting is navigated once setup ends.
 */
using System;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using System.IO;
using ZentaZo.ViewModels;

namespace ZentaZo.Controls;

public partial class CameraTile : UserControl
{
    /// <summary>
    /// Current view model; its event handlers move to the new one whenever DataContext changes.
    /// </summary>
    private CameraTileViewModel? _vm;
    /// <summary>
    /// Set only once the browser core exists, which navigation needs.
    /// </summary>
    private bool _webViewReady;

    private const string PlaceholderHtml = "<html><body style='margin:0;background:#06070b'></body></html>";

    public CameraTile()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            // Browser profile data goes to a fixed folder under the user's temp directory.
            var userData = Path.Combine(Path.GetTempPath(), "ZentaZo", "WebView2Data");
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await VideoWebView.EnsureCoreWebView2Async(env);
            VideoWebView.NavigationCompleted += OnNavigationCompleted;

            ShowBlankPage();

            _webViewReady = true;

            // Picks up a Connect that arrived before the browser was ready, because
            // OnNavigateRequested dropped it.
            if (_vm?.StreamState == CameraStreamState.Connecting)
                NavigateTo(_vm.StreamUrl);
        }
        catch (Exception ex)
        {
            // Any setup failure ends here and shows in the hint text in place of the stream URL.
            UrlHint.Text = "WebView2 Runtime missing: " + ex.Message;
        }
    }

    private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // Unhook the old view model first, so a replaced one no longer drives this control.
        if (_vm != null)
        {
            _vm.NavigateRequested -= OnNavigateRequested;
            _vm.DisconnectRequested -= OnDisconnectRequested;
        }

        _vm = DataContext as CameraTileViewModel;

        if (_vm != null)
        {
            _vm.NavigateRequested += OnNavigateRequested;
            _vm.DisconnectRequested += OnDisconnectRequested;
            UrlHint.Text = _vm.StreamUrl;
        }
    }

    private void OnNavigateRequested(string url)
    {
        if (_webViewReady)
            NavigateTo(url);
    }

    private void OnDisconnectRequested()
    {
        VideoWebView.Visibility = System.Windows.Visibility.Hidden;
        PlaceholderGrid.Visibility = System.Windows.Visibility.Visible;

        // Before setup there is no browser core to load the blank page into.
        if (_webViewReady)
            ShowBlankPage();
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // A navigation cut short by a newer one (placeholder or stream) says nothing about the stream.
        if (_vm == null || _isPlaceholderNav || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
            return;

        if (e.IsSuccess)
        {
            _vm.OnNavigationSuccess();
            VideoWebView.Visibility = System.Windows.Visibility.Visible;
            PlaceholderGrid.Visibility = System.Windows.Visibility.Hidden;
        }
        else
        {
            _vm.OnNavigationError();
            VideoWebView.Visibility = System.Windows.Visibility.Hidden;
            PlaceholderGrid.Visibility = System.Windows.Visibility.Visible;
            ShowBlankPage();
        }
    }

    /// <summary>
    /// Starts true, so no load before the first stream navigation counts as a stream result.
    /// </summary>
    private bool _isPlaceholderNav = true;

    private void ShowBlankPage()
    {
        _isPlaceholderNav = true;
        VideoWebView.NavigateToString(PlaceholderHtml);
    }

    private void NavigateTo(string url)
    {
        try
        {
            // Cleared before loading, so this load's completion is reported to the view model.
            _isPlaceholderNav = false;
            VideoWebView.Source = new Uri(url);
        }
        catch
        {
            // ignore if navigation fails
        }
    }
}
