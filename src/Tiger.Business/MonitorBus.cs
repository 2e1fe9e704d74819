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
        private readonly ClientMonitor clientMonitor = new ClientMonitor();

        public ClientMonitor GetClientMonitor()
        {
            return clientMonitor;
        }
    }

    /// <summary>
    /// 客户端监控，心跳记录在内存中
    /// </summary>
    public class ClientMonitor
    {
        private readonly ConcurrentDictionary<string, object> clients = new ConcurrentDictionary<string, object>();

        public async Task<ApiAction> Heartbeat(Client client, string ip)
        {
            var record = new { client.ID, client.Name, client.Version, IP = ip, Time = DateTime.Now };
            clients[client.ID ?? ip] = record;
            return new ApiAction { Data = new { Client = record, ServerTime = DateTime.Now } };
        }
    }
}
