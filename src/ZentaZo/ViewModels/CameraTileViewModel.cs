/*
 * Holds one camera's stream URL and connection state for a tile. The generated Connect and
 * Disconnect commands set the state and raise events that the view turns into browser actions. The
 * view then calls OnNavigationSuccess or OnNavigationError, which move the state to Live or Error.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaZo.Models;

namespace ZentaZo.ViewModels;

public enum CameraStreamState
{
    Disconnected,
    Connecting,
    Live,
    Error,
}

public partial class CameraTileViewModel : ObservableObject, IDisposable
{
    public CameraTileViewModel(CameraEntry camera, int httpPort)
    {
        Camera = camera;
        // MediaMTX serves each path's HLS page under the camera's Name (see MediaMtxConfigWriter).
        StreamUrl = $"http://localhost:{httpPort}/{camera.Name}/";
    }

    public CameraEntry Camera { get; }
    public string StreamUrl { get; }

    [ObservableProperty] private CameraStreamState _streamState = CameraStreamState.Disconnected;

    public event Action<string>? NavigateRequested;
    public event Action? DisconnectRequested;

    [RelayCommand]
    private void Connect()
    {
        StreamState = CameraStreamState.Connecting;
        NavigateRequested?.Invoke(StreamUrl);
    }

    [RelayCommand]
    private void Disconnect()
    {
        StreamState = CameraStreamState.Disconnected;
        DisconnectRequested?.Invoke();
    }

    public void OnNavigationSuccess() => StreamState = CameraStreamState.Live;
    public void OnNavigationError() => StreamState = CameraStreamState.Error;

    public void Dispose()
    {
        // Removing all handlers means a view that subscribed no longer gets requests from this
        // object.
        NavigateRequested = null;
        DisconnectRequested = null;
        GC.SuppressFinalize(this);
    }
}
