/*
 * Tests side effects of warehouse documents: stock changes when inventory documents are deleted, a
 * material arrival fans out to location stock, tasks and messages, and an SMS queue is cancelled
 * and sent. Each scenario writes rows through the generic Base endpoints and checks the results
 * with the Stock and Count helpers. The ActionName or BizCode on a request decides which extra
 * work runs alongside the plain record operation.
 */
using Xunit;

namespace Tiger.Api.Tests
{
    public class StockTests : IClassFixture<ApiFactory>
    {
        private readonly ApiFactory api;

        public StockTests(ApiFactory api) => this.api = api;

        /// <summary>
        /// Reads the QTY of the first WMS_INVENTORY row for a material, so it assumes at least one
        /// such row exists.
        /// </summary>
        private async Task<decimal> Stock(string material)
        {
            var rows = await api.Post("Base/Query", new { Entity = "WMS_INVENTORY", Data = $"MATERIAL_CODE = '{material}'" });
            return (decimal)rows["Data"][0]["QTY"];
        }

        /// <summary>
        /// An empty where clause counts every row of the entity.
        /// </summary>
        private async Task<int> Count(string entity) => (int)(await api.Post("Base/Count", new { Entity = entity, Data = "" }))["Data"];

        [Fact]
        public async Task StockDocumentsDeletedBothWays()
        {
            await api.Post("Base/AddList", new { Entity = "WMS_INVENTORY", Data = new[] { new { MATERIAL_CODE = "M1", QTY = 10 }, new { MATERIAL_CODE = "M2", QTY = 1 } } });
            var docs = new[] { new { ID = "d1", MATERIAL_CODE = "M1", QTY = 3 }, new { ID = "d2", MATERIAL_CODE = "M1", QTY = 2 }, new { ID = "d3", MATERIAL_CODE = "M2", QTY = 5 } };
            await api.Post("Base/AddList", new { Entity = "WMS_INVENTORY_DOC", Data = docs });

            // M1 starts at 10 in stock; removing document d1 with quantity 3 through
            // DeleteInventory_I leaves 7.
            await api.Post("Base/Delete", new { Entity = "WMS_INVENTORY_DOC", ActionName = "DeleteInventory_I", Data = "ID = 'd1'" });
            Assert.Equal(7, await Stock("M1"));
            // Removing d2 with quantity 2 through DeleteInventory_M brings M1 from 7 to 5.
            await api.Post("Base/DeleteList", new { Entity = "WMS_INVENTORY_DOC", ActionName = "DeleteInventory_M", Data = "d2" });
            Assert.Equal(5, await Stock("M1"));
            // d3 would take 5 units of M2, but only 1 is in stock, so the delete is refused, the
            // message names M2, and both stock and document stay in place.
            var refused = await api.Post("Base/DeleteWhere", new { Entity = "WMS_INVENTORY_DOC", ActionName = "DeleteInventory_M", Data = new[] { "ID = 'd3'" } });
            Assert.False((bool)refused["Success"]);
            Assert.Contains("M2", (string)refused["Message"]);
            Assert.Equal(1, await Stock("M2"));
            Assert.Equal(1, await Count("WMS_INVENTORY_DOC"));

            // Two separate M3 rows of 4 each total 8. Deleting a document of 6 is expected to take
            // from both rows, leaving a sum of 2 rather than one negative row.
            await api.Post("Base/AddList", new { Entity = "WMS_INVENTORY", Data = new[] { new { MATERIAL_CODE = "M3", QTY = 4 }, new { MATERIAL_CODE = "M3", QTY = 4 } } });
            await api.Post("Base/Add", new { Entity = "WMS_INVENTORY_DOC", Data = new { ID = "d4", MATERIAL_CODE = "M3", QTY = 6 } });
            await api.Post("Base/Delete", new { Entity = "WMS_INVENTORY_DOC", ActionName = "DeleteInventory_M", Data = "ID = 'd4'" });
            var m3 = await api.Post("Base/Query", new { Entity = "WMS_INVENTORY", Data = "MATERIAL_CODE = 'M3'" });
            Assert.Equal(2, m3["Data"].Sum(r => (decimal)r["QTY"]));
        }

        [Fact]
        public async Task MaterialArrivalUpdatedAndDeleted()
        {
            await api.Post("Base/Add", new { Entity = "MATERIAL_ARRIVAL", Data = new { ID = "a1", ARRIVAL_NO = "AR1" } });
            var details = new[] { new { MATERIAL_CODE = "M1", LOCATION_CODE = "L1", QTY = 5 }, new { MATERIAL_CODE = "M2", LOCATION_CODE = "L1", QTY = 2 } };
            // Saving the arrival with nested Details under this BizCode is expected to store both
            // details, put 5 of M1 into location L1, and create one WMS_TASK per detail and one
            // SYS_MESSAGE.
            await api.Post("Base/UpdateList", new { Entity = "MATERIAL_ARRIVAL", BizCode = "MTERIALARRIVAL_MESSAGE", Data = new[] { new { ID = "a1", ARRIVAL_NO = "AR1", STATUS = "1", Details = details } } });
            // NeedInclude returns the Details nested inside the arrival, which is the payload
            // posted again below.
            var arrival = await api.Post("Base/RequestAsync", new { Entity = "MATERIAL_ARRIVAL", Data = new { ID = "a1" }, NeedInclude = true });
            Assert.Equal(2, arrival["Data"][0]["Details"].Count());
            var located = await api.Post("Base/Query", new { Entity = "WMS_LOCATION_INVENTORY", Data = "LOCATION_CODE = 'L1' AND MATERIAL_CODE = 'M1'" });
            Assert.Equal(5, (decimal)located["Data"][0]["QTY"]);
            Assert.Equal(2, await Count("WMS_TASK"));
            Assert.Equal(1, await Count("SYS_MESSAGE"));
            // Resending the same arrival must not add stock or tasks a second time; L1 stays at 5
            // and there are still 2 tasks.
            await api.Post("Base/UpdateList", new { Entity = "MATERIAL_ARRIVAL", BizCode = "MTERIALARRIVAL_MESSAGE", Data = arrival["Data"] });
            located = await api.Post("Base/Query", new { Entity = "WMS_LOCATION_INVENTORY", Data = "LOCATION_CODE = 'L1' AND MATERIAL_CODE = 'M1'" });
            Assert.Equal(5, (decimal)located["Data"][0]["QTY"]);
            Assert.Equal(2, await Count("WMS_TASK"));

            // Deleting through MATERIAL_ARRIVAL_INBOUND is expected to remove the tasks, the
            // details and the header together, so all three counts add up to 0.
            await api.Post("Base/Delete", new { Entity = "MATERIAL_ARRIVAL", BizCode = "MATERIAL_ARRIVAL_INBOUND", Data = "a1" });
            Assert.Equal(0, await Count("WMS_TASK") + await Count("MATERIAL_ARRIVAL_DETAIL") + await Count("MATERIAL_ARRIVAL"));
        }

        [Fact]
        public async Task SmsCancelledAndSent()
        {
            var queue = new[] { new { TRACE_ID = "t1", PHONE = "13800000001", CONTENT = "a" }, new { TRACE_ID = "t2", PHONE = "13800000002", CONTENT = "b" } };
            await api.Post("Base/AddList", new { Entity = "SMS_SEND", Data = queue });
            // t1 is cancelled before the send step, so only t2 should be sent.
            await api.Post("Base/CancelQueueSubmit", new { Data = new { TraceId = "t1" } });
            await api.Post("Base/DataReceivingSubmit", new { });
            // Sorting by TRACE_ID puts t1 first; the test expects status 2 for the cancelled
            // message and 1 for the sent one.
            var sms = await api.Post("Base/Query", new { Entity = "SMS_SEND", Data = "", SortingField1 = "TRACE_ID" });
            Assert.Equal(2, (int)sms["Data"][0]["STATUS"]);
            Assert.Equal(1, (int)sms["Data"][1]["STATUS"]);
            // The sent message's RECEIPT has to appear in the outbox file the app writes under the
            // factory's folder.
            Assert.Contains((string)sms["Data"][1]["RECEIPT"], File.ReadAllText(Path.Combine(api.Folder, "sms-outbox.txt")));
        }
    }
}
