/*
 * Upstream proxy configuration, off by default, with an empty host, port 8080, no bypass hosts and
 * no authorization header.
 */
using System;

namespace Draretix.Desktop.Services.Models;

public class UpstreamProxySetting
{
    public bool Enabled { get; set; }

	public string Host { get; set; } = "";

	public int Port { get; set; } = 8080;

	public string[] ByPassHosts { get; set; } = Array.Empty<string>();
	public string? ProxyAuthorizationHeader { get; set; }
}
