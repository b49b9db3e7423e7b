using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using TermsService;

namespace PluginTests
{
    /// <summary>
    /// The terms service stand-in on a free loopback port, serving a documents folder inside a
    /// temporary folder that is deleted afterwards, with the acceptance records beside it.
    /// </summary>
    public sealed class TermsServiceFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly string Documents;
        public readonly string Acceptances;
        public readonly Service Service;

        public TermsServiceFixture()
        {
            Documents = NewFolder();
            Acceptances = Path.Combine(Folder, "acceptances.jsonl");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Service = new Service(port, "user", "secret", Documents, Acceptances);
            Service.Start();
        }

        public string NewFolder()
        {
            string folder = Path.Combine(Folder, Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public void Dispose()
        {
            Service.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
