using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace ZentaZo.Services
{
    public class DiscoveredCamera
    {
        public string  IpAddress      { get; set; } = "";
        public int     RtspPort       { get; set; } = 554;
        public string? SuggestedLabel { get; set; }
    }

    /// <summary>
    /// Finds cameras on the local /24 networks: a TCP sweep of the RTSP port and,
    /// optionally, an ONVIF WS-Discovery probe, both within one timeout.
    /// </summary>
    public class CameraDiscoveryService
    {
        private const int RtspPort = 554;
        private const string OnvifNameScope = "onvif://www.onvif.org/name/";
        /// <summary>
        /// The standard WS-Discovery multicast group and port.
        /// </summary>
        private static readonly IPEndPoint WsDiscoveryEndpoint = new(IPAddress.Parse("239.255.255.250"), 3702);

        /// <summary>
        /// Returns one entry per IP, sorted numerically. The one timeout bounds both the TCP sweep
        /// and the ONVIF listening.
        /// </summary>
        public async Task<List<DiscoveredCamera>> DiscoverAsync(TimeSpan timeout, bool probeOnvif, IProgress<string>? progress = null)
        {
            // One local address per /24 subnet of the interfaces that are up.
            var locals = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .GroupBy(Subnet)
                .Select(g => g.First())
                .ToList();

            // Hosts .1 to .254 of each subnet, the machine's own address included. Two subnets
            // give 508 connects, all started at once.
            var hosts = locals.SelectMany(a => Enumerable.Range(1, 254).Select(i =>
            {
                var b = a.GetAddressBytes();
                b[3] = (byte)i;
                return new IPAddress(b);
            })).ToList();

            progress?.Report($"Scanning {hosts.Count} addresses on {string.Join(", ", locals.Select(Subnet))}…");

            using var cts = new CancellationTokenSource(timeout);
            // WhenAll keeps input order, so accepted[i] belongs to hosts[i].
            var sweep = Task.WhenAll(hosts.Select(h => AcceptsRtspAsync(h, cts.Token)));
            var onvif = probeOnvif
                ? Task.WhenAll(locals.Select(a => ProbeOnvifAsync(a, cts.Token)))
                : Task.FromResult(Array.Empty<List<DiscoveredCamera>>());

            var found = new Dictionary<string, DiscoveredCamera>();
            var accepted = await sweep;
            for (int i = 0; i < hosts.Count; i++)
                if (accepted[i])
                    found[hosts[i].ToString()] = new DiscoveredCamera { IpAddress = hosts[i].ToString(), RtspPort = RtspPort };
            // An ONVIF entry replaces a sweep entry with the same IP, which adds its label.
            foreach (var cam in (await onvif).SelectMany(l => l))
                found[cam.IpAddress] = cam;

            var result = found.Values
                .OrderBy(c => BinaryPrimitives.ReadUInt32BigEndian(IPAddress.Parse(c.IpAddress).GetAddressBytes()))
                .ToList();
            progress?.Report($"Found {result.Count} camera(s).");
            return result;
        }

        private static string Subnet(IPAddress a)
        {
            var b = a.GetAddressBytes();
            return $"{b[0]}.{b[1]}.{b[2]}.0/24";
        }

        private static async Task<bool> AcceptsRtspAsync(IPAddress host, CancellationToken ct)
        {
            using var client = new TcpClient();
            try
            {
                // A cancel from the shared timeout lands in the catch and counts as no camera.
                await client.ConnectAsync(host, RtspPort, ct);
                return true;
            }
            catch (Exception) // refused, unreachable or timed out
            {
                return false;
            }
        }

        private static async Task<List<DiscoveredCamera>> ProbeOnvifAsync(IPAddress local, CancellationToken ct)
        {
            var cameras = new List<DiscoveredCamera>();
            // Binding to the local address and setting it as the multicast interface sends the
            // probe out through this subnet's adapter. Replies come back to this socket.
            using var udp = new UdpClient(new IPEndPoint(local, 0));
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes());

            string probe =
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                "<e:Envelope xmlns:e=\"http://www.w3.org/2003/05/soap-envelope\" " +
                "xmlns:w=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" " +
                "xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" " +
                "xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\">" +
                "<e:Header>" +
                $"<w:MessageID>uuid:{Guid.NewGuid()}</w:MessageID>" +
                "<w:To e:mustUnderstand=\"true\">urn:schemas-xmlsoap-org:ws:2005:04:discovery</w:To>" +
                "<w:Action e:mustUnderstand=\"true\">http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</w:Action>" +
                "</e:Header>" +
                "<e:Body><d:Probe><d:Types>dn:NetworkVideoTransmitter</d:Types></d:Probe></e:Body>" +
                "</e:Envelope>";
            byte[] bytes = Encoding.UTF8.GetBytes(probe);

            try
            {
                await udp.SendAsync(bytes, WsDiscoveryEndpoint, ct);
                // The only way out is the timeout cancelling ReceiveAsync.
                while (true)
                {
                    var reply = await udp.ReceiveAsync(ct);
                    try
                    {
                        var doc = XDocument.Parse(Encoding.UTF8.GetString(reply.Buffer));
                        foreach (var match in doc.Descendants().Where(e => e.Name.LocalName == "ProbeMatch"))
                        {
                            // XAddrs and Scopes are whitespace-separated lists, and a null
                            // separator splits on any whitespace. Only the host of the first XAddr
                            // is used.
                            string? xaddr = Field(match, "XAddrs")?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                            if (xaddr == null || !Uri.TryCreate(xaddr, UriKind.Absolute, out var uri))
                                continue;
                            string? name = Field(match, "Scopes")?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                                .FirstOrDefault(s => s.StartsWith(OnvifNameScope, StringComparison.Ordinal));
                            cameras.Add(new DiscoveredCamera
                            {
                                IpAddress      = uri.Host,
                                RtspPort       = RtspPort,
                                SuggestedLabel = name == null ? null : Uri.UnescapeDataString(name[OnvifNameScope.Length..]),
                            });
                        }
                    }
                    catch (XmlException) { } // not a SOAP reply
                }
            }
            catch (OperationCanceledException) { } // the timeout ends the listening

            return cameras;
        }

        /// <summary>
        /// Matches on the local name, so any namespace prefix is accepted.
        /// </summary>
        private static string? Field(XElement match, string localName)
            => match.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value;
    }
}
