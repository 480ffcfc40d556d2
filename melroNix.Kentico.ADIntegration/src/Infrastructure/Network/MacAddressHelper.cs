/*
 * Returns the physical address of the first up Ethernet or Wi-Fi interface, in the order the
 * system reports them, colon-separated; if none qualifies or enumeration throws, the error is
 * logged and an empty string returned.
 */
using melroNix.Kentico.ADIntegration.Application.Ports;
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Network
{
    public sealed class MacAddressHelper : IMacAddressHelper
    {
        private readonly IPluginLogger _logger;

        public MacAddressHelper(IPluginLogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public string GetMacAddress()
        {
            try 
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.NetworkInterfaceType != NetworkInterfaceType.Ethernet
                        && nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)
                    {
                        continue;
                    }

                    // Interfaces that are not up are skipped even if they report an address.
                    if (nic.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }
                    var physicalAddress = nic.GetPhysicalAddress().ToString();
                    if (!string.IsNullOrEmpty(physicalAddress))
                    {
                        // A colon goes before each character at an even index after the first, so
                        // "001A2B3C4D5E" becomes "00:1A:2B:3C:4D:5E".
                        return string.Concat(
                            physicalAddress.Select((c, i) => i > 0 && i % 2 == 0 ? $":{c}" : c.ToString()));
                    }
                }
            } catch (Exception ex)
            {
                _logger.LogError("Failed to resolve MAC address.", ex);
            }
            return string.Empty;
        }
    }
}
