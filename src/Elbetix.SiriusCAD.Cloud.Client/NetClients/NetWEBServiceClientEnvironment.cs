/*
 * Holds what every workflow step shares: the service provider for error handling and transfer
 * progress, the logger, an optional progress sink, the HttpClient, and the count of progress
 * messages already reported.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using log4net;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients
{
    public abstract class NetWEBServiceClientEnvironment
    {
        public ICommonServiceProvider ServiceProvider { get; set; }
        public ILog Log { get; set; }
        public IProgress<List<string>> Progress { get; set; }
        public HttpClient HttpClient { get; set; }
        public int TotalProgressItemsCount { get; set; }
    }
}
