// Stand-in for SharePoint's SPSite (a host program, not rebuilt): a plain site on this machine with
// one site path, which the cube event handler uses to name and tag its log.
using System;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        public SPSite(Guid id)
        {
        }

        public String HostName
        {
            get { return Environment.MachineName; }
        }

        public String ServerRelativeUrl
        {
            get { return "/pwa"; }
        }

        public void Dispose()
        {
        }
    }
}
