/*
 * Describes one camera. The toolkit generates a change-notifying property from each
 * [ObservableProperty] field, and DirectRtspUrl assembles those properties into an RTSP address.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace ZentaZo.Models
{
    public partial class CameraEntry : ObservableObject
    {
        /// <summary>
        /// A new GUID is generated for each instance; the public setter lets it be replaced.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        [ObservableProperty]
        private string _name        = "cam1";

        [ObservableProperty]
        private string _displayName = "Camera 1";

        [ObservableProperty]
        private string _ipAddress   = "192.168.100.101";

        [ObservableProperty]
        private int    _rtspPort    = 554;

        [ObservableProperty]
        private string _rtspPath    = "/";

        [ObservableProperty]
        private string? _username;

        [ObservableProperty]
        private string? _password;

        [ObservableProperty]
        private bool _isEnabled = true;

        /// <summary>Builds the direct RTSP URL from the parts above.</summary>
        public string DirectRtspUrl
        {
            get
            {
                string path = RtspPath.StartsWith('/') ? RtspPath : "/" + RtspPath;
                // Credentials are percent-escaped so characters like @ or : in them don't break
                // the URL; a null password becomes empty, giving user:@host.
                if (!string.IsNullOrWhiteSpace(Username))
                    return $"rtsp://{Uri.EscapeDataString(Username)}:{Uri.EscapeDataString(Password ?? "")}@{IpAddress}:{RtspPort}{path}";
                return $"rtsp://{IpAddress}:{RtspPort}{path}";
            }
        }
    }
}
