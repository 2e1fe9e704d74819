// 替身：短信网关是外部服务，这里拿不到。
// 本类代替网关客户端：每条短信写进发件箱文件（一行：时间、回执号、号码、内容），并回一个回执号。
namespace SmsGateway
{
    public class SmsGatewayClient
    {
        private readonly string _outbox;

        public SmsGatewayClient(string outbox)
        {
            _outbox = outbox;
        }

        /// <summary>
        /// 发送一条短信，答回执号
        /// </summary>
        public string Send(string phone, string content)
        {
            var receipt = Guid.NewGuid().ToString("N");
            File.AppendAllText(_outbox, $"{DateTime.Now:O}\t{receipt}\t{phone}\t{content}{Environment.NewLine}");
            return receipt;
        }
    }
}
