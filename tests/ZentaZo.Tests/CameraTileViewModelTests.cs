using ZentaZo.Models;
using ZentaZo.ViewModels;

namespace ZentaZo.Tests;

public class CameraTileViewModelTests
{
    [Fact]
    public void ConnectLiveDisconnectCycle()
    {
        using var vm = new CameraTileViewModel(new CameraEntry { Name = "frontdoor" }, 8890);
        string? navigated = null;
        bool disconnected = false;
        vm.NavigateRequested += url => navigated = url;
        vm.DisconnectRequested += () => disconnected = true;
        // A new tile starts Disconnected; Connect moves it to Connecting until navigation reports
        // back.
        Assert.Equal(CameraStreamState.Disconnected, vm.StreamState);

        vm.ConnectCommand.Execute(null);
        Assert.Equal(CameraStreamState.Connecting, vm.StreamState);
        Assert.Equal("http://localhost:8890/frontdoor/", navigated);

        vm.OnNavigationSuccess();
        Assert.Equal(CameraStreamState.Live, vm.StreamState);

        vm.DisconnectCommand.Execute(null);
        Assert.Equal(CameraStreamState.Disconnected, vm.StreamState);
        Assert.True(disconnected);
    }

    [Fact]
    public void FailedNavigationGivesError()
    {
        using var vm = new CameraTileViewModel(new CameraEntry(), 8888);
        vm.ConnectCommand.Execute(null);
        // Error comes from the navigation callback, not from Connect.
        vm.OnNavigationError();
        Assert.Equal(CameraStreamState.Error, vm.StreamState);
    }
}
