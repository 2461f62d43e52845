namespace ZentaZo.ViewModels;

public enum CameraStreamState
{
    Disconnected,
    Connecting,
    Live,
    Error,
}
