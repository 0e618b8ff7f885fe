/*
 * Holds a list of server entries, each only a URL string.
 */
using System.Collections.Generic;

namespace MergerProject
{
    public class TFSServerList
    {
        public List<TFSServer> serverList;
    }

    public class TFSServer
    {
        public string TfsUrl;
    }
}
