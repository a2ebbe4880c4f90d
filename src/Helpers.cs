/*
 * Holds an IP address and a port, built by parsing "address:port" text or from the two parts. It
 * also adds string-to-number conversions.
 */
using System;
using System.Net;

namespace Dratara.Infrastructure.Utils.Helpers {
  public class IpAddressAndPort {
    public IpAddressAndPort(string ipAddressWithPort) {
      var endPoint = IPEndPoint.Parse(ipAddressWithPort);
      IpAddress = endPoint.Address.ToString();
      Port = endPoint.Port;
    }

    public IpAddressAndPort(string ipAddress, int port) {
      IpAddress = ipAddress;
      Port = port;
    }

    public string IpAddress { get; }
    public int Port { get; }

    public string IpAddressWithPort => $"{IpAddress}:{Port}";
  }

  public static class StringValueExtensions {
    public static short AsShortValue(this string value) {
      return Convert.ToInt16(value, 10);
    }

    /// <summary>
    /// Convert.ToInt32 accepts only bases 2, 8, 10 or 16; for example, "0A" with base 16 gives 10.
    /// </summary>
    public static int AsIntValue(this string value, int fromBase = 10) {
      return Convert.ToInt32(value, fromBase);
    }
  }
}
