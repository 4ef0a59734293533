// Plain stand-in for the maker's service registry (VALRELIO.Services.AccessGate.Api): it answers from
// the config's appSettings: AccessGate_PlatId, AccessGate_<service code>_Computers (addresses separated
// by commas) and AccessGate_<service code>_Enabled (true or false).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace VALRELIO.Services.AccessGate.Api
{
    public enum WellKnownService
    {
        FileService,
        VALRELIOService_FileService
    }

    public class IMServiceComputer
    {
        public string InstanceAddress { get; set; }
        public bool IsOpen { get; set; }
    }

    public class IpPort
    {
        public string IpAddress { get; set; }
        public int Port { get; set; }

        /// <summary>The root address: IpAddress itself where it is a full URL, else http on the host and Port.</summary>
        public Uri AbsoluteUri
        {
            get
            {
                if (string.IsNullOrEmpty(IpAddress))
                {
                    return null;
                }
                Uri uri;
                if (Uri.TryCreate(IpAddress, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    return uri;
                }
                return new UriBuilder(Uri.UriSchemeHttp, IpAddress, Port > 0 ? Port : 80).Uri;
            }
        }
    }

    public class AccessGateServiceProvider
    {
        public static readonly AccessGateServiceProvider Instance = new AccessGateServiceProvider();

        public int? PlatId
        {
            get
            {
                int platId;
                return int.TryParse(ConfigurationManager.AppSettings["AccessGate_PlatId"], out platId) ? platId : (int?)null;
            }
        }

        public string GetWellKnownServiceCode(WellKnownService service)
        {
            return service.ToString();
        }

        public List<IMServiceComputer> GetServiceComputerList(string serviceCode)
        {
            string addresses = ConfigurationManager.AppSettings["AccessGate_" + serviceCode + "_Computers"] ?? string.Empty;
            return addresses.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(address => new IMServiceComputer { InstanceAddress = address.Trim(), IsOpen = true })
                .ToList();
        }

        public bool GetServiceOnCurrentComputerEnabled(string serviceCode)
        {
            return ConfigurationManager.AppSettings["AccessGate_" + serviceCode + "_Enabled"] == "true";
        }
    }
}
