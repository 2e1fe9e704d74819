namespace Tiger.Common.People
{
    /// <summary>
    /// 短信发送队列
    /// </summary>
    public class SmsSend
    {
        public static SmsSend GetInstance() => throw new NotImplementedException();
        public Task Cancel(string traceId) => throw new NotImplementedException();
        public Task DataReceiving() => throw new NotImplementedException();
    }
}
