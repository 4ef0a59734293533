/*
 * Creates a new DefaultFileServiceClient on every CreateClient call, pointed at
 * Configuration.FileServerFullWebRootURL and in local mode when FileManager.ServerInService is
 * true; the static instance only hosts this logic and caches no client.
 */
using VALRELIO.Services.AccessGate.Api;

namespace VALRELIO.Services.FileService.Core.Client
{
    public class FileServiceClientFactory
    {
        private static FileServiceClientFactory _instance;

        static FileServiceClientFactory()
        {
            _instance = new FileServiceClientFactory();
        }

        public static IFileServiceClient CreateClient()
        {
            return _instance.CreateClientInternal();
        }

        private IFileServiceClient CreateClientInternal()
        {
            IpPort port= new IpPort()
            {
                IpAddress= Configuration.FileServerFullWebRootURL
            };

            DefaultFileServiceClient client = new DefaultFileServiceClient();

            // In remote mode this runs the connectivity test and can throw.
            client.Connect(port, _getIsLocal());
            return client;
        }

        private bool _getIsLocal()
        {
            return FileManager.ServerInService;
        }
    }
}
