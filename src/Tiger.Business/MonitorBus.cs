/*
 * Records client heartbeats in memory. MonitorBus owns one ClientMonitor and hands it out.
 */
using System.Collections.Concurrent;
using Rhea.Common;
using Tiger.IBusiness;

namespace Tiger.Business
{
    /// <summary>
    /// 监控
    /// </summary>
    public class MonitorBus : IMonitorBus
    {
        /// <summary>
        /// One per MonitorBus instance, so records are shared only by callers using the same
        /// instance.
        /// </summary>
        private readonly ClientMonitor _clientMonitor = new ClientMonitor();

        /// <summary>
        /// 客户端监控
        /// </summary>
        public ClientMonitor GetClientMonitor()
        {
            return _clientMonitor;
        }
    }

    /// <summary>
    /// 客户端监控，心跳记录在内存中
    /// </summary>
    public class ClientMonitor
    {
        private readonly ConcurrentDictionary<string, object> _clients = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// 记录客户端心跳，答记录和服务器时间
        /// </summary>
        public async Task<ApiAction> Heartbeat(Client client, string ip)
        {
            var record = new { client.ID, client.Name, client.Version, IP = ip, Time = DateTime.Now };
            // Keyed by client ID, or by IP when the ID is null, so each new heartbeat replaces
            // that client's earlier record.
            _clients[client.ID ?? ip] = record;
            return new ApiAction { Data = new { Client = record, ServerTime = DateTime.Now } };
        }
    }
}
