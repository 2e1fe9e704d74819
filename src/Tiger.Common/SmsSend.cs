/*
 * Queues text messages in SMS_SEND. Cancel marks waiting messages as cancelled, and DataReceiving
 * hands each waiting message to the gateway client and stores its receipt. The single instance
 * holds no state, so every call works directly on the table.
 */
using Dapper;
using SmsGateway;
using Tiger.Api.iBiz;
using Tiger.Model;

namespace Tiger.Common.People
{
    /// <summary>
    /// 短信发送队列：SMS_SEND 的 STATUS 0 排队、1 已发送、2 已取消
    /// </summary>
    public class SmsSend
    {
        private static readonly SmsSend _instance = new SmsSend();

        /// <summary>
        /// 唯一实例
        /// </summary>
        public static SmsSend GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// 取消排队中的短信
        /// </summary>
        public async Task Cancel(object traceId)
        {
            // Only rows still waiting are changed. A null traceId becomes a null parameter, which
            // a TRACE_ID = comparison never matches in SQL.
            Biz.Db.Run(tx => tx.Connection.Execute("UPDATE SMS_SEND SET STATUS = 2 WHERE TRACE_ID = @traceId AND STATUS = 0", new { traceId = traceId?.ToString() }, tx));
        }

        /// <summary>
        /// 排队中的短信交给网关发送，记下回执
        /// </summary>
        public async Task DataReceiving()
        {
            var gateway = new SmsGatewayClient(Path.Combine(Biz.BizConfig.Configuration["UploadAddress"] ?? "", "sms-outbox.txt"));
            var queue = new Biz.Repository<SMS_SEND>();
            // 每条发出后即在自己的事务中记下，中途出错时已发的不会再发
            queue.Query("STATUS = 0", null).ForEach(sms =>
            {
                sms.RECEIPT = gateway.Send(sms.PHONE, sms.CONTENT);
                sms.STATUS = 1;
                Biz.Db.Run(tx => queue.Save(tx, sms));
            });
        }
    }
}
