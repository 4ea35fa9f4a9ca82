/*
 * Tests the jobs that send one ERP document to the JST API by id: a delivery, a return receipt, a
 * production order, a supplier return plan or a transfer notice. The constructor seeds three
 * depots that differ in WMS flag, merchant and token, plus documents of each kind. Each test calls
 * a job, then reads the last row of log_api_invoke_system and the JST id column written back to
 * the document. Fails wraps the calls that a job refuses by throwing ResultException and returns
 * the message.
 */
using System.Linq;
using Cloud.Public;
using Xunit;

/// <summary>The jobs that push one ERP document to the JST web API (its SDK is a stand-in).</summary>
public class JstPushTests : JobTest
{
    public JstPushTests()
    {
        // Depot 1 is a WMS depot with a token, depot 2 is not WMS, and depot 3 is WMS without a
        // token; delivery 11 has a comment with a line break and quotes, 12 ships from the non-WMS
        // store, and 13 has no lines.
        Sql(@"insert into b_depot (id, depotid, merchant_id, s_name, st_province, st_add, st_phone, ec_wms, ec_depotid, ec_merchantid, ec_token) values
                (1, 'W01', 1, '杭州仓', '浙江', '仓前路1号', '0571', 1, 9001, 701, 'tok-701'),
                (2, 'S01', 1, '西湖店', '浙江', '湖滨路2号', '138', 0, 8002, null, null),
                (3, 'W02', 2, '上海仓', '上海', '浦东路3号', '021', 1, 9002, 702, null);
              insert into b_clothing (id, clothingid) values (101, 'SKU-M'), (102, 'SKU-L');
              insert into u_sell (id, code, setdepot_id, depot_id, comment) values (11, 'FH01', 1, 2, '加急
""发货""'), (12, 'FH02', 2, 1, null), (13, 'FH03', 1, 2, null);
              insert into u_sellsub (id, code, clothing_id, nums) values (1, 11, 101, 2), (2, 11, 102, 3), (3, 12, 101, 1);
              insert into u_outindent (id, code, setdepot_id, depot_id) values (21, 'TH01', 2, 1);
              insert into u_outindentsub (id, code, clothing_id, nums) values (1, 21, 101, 1);
              insert into u_make (id, code, depot_id, supplier_id, set_date, sure_name, sure_date) values (31, 'SC01', 1, 55, '2024-05-01', '张三', '2024-04-20');
              insert into u_makesub (id, code, clothing_id, nums, s_price, comment) values (1, 31, 101, 100, 59.9, '首单');
              insert into u_outdepotplan (id, code, depot_id, supplier_id, cz_id) values (41, 'TC01', 1, 55, 31);
              insert into u_outdepotplansub (id, code, clothing_id, nums) values (1, 41, 101, 5);
              insert into u_moveplan (id, code, setmerchant_id, setdepot_id, depot_id, merchant_id, set_date) values
                (51, 'DB01', 1, 1, 2, 1, '2024-05-02'), (52, 'DB02', 1, 1, 3, 2, '2024-05-02'), (53, 'DB03', 2, 3, 1, 2, '2024-05-02');
              insert into u_moveplansub (id, code, clothing_id, nums) values (1, 51, 101, 4), (2, 52, 102, 6), (3, 53, 101, 1)");
    }

    /// <summary>
    /// Takes the last row the query returns, which the tests read as the log written by the latest
    /// call.
    /// </summary>
    private DbObject LastLog() { return Sql("select * from log_api_invoke_system").Last(); }

    /// <summary>
    /// Returns the first column of the first row as text, or null when that value is null; it
    /// throws on an empty result.
    /// </summary>
    private string One(string sql) { return Sql(sql)[0].Values.First()?.ToString(); }

    private string Fails(string api, string id) { return Assert.Throws<ResultException>(() => Call(api, new { id })).Message; }

    [Fact]
    public void DeliveryIsPushedAsAnOutMovementAndKeepsItsJstId()
    {
        // A successful push returns null and logs status 1, with the document id as global_id.
        Assert.Null(Call("business.sell.datasync.other", new { id = "11" }));
        var log = LastLog();
        Assert.Equal(1, log.GetInt32("status"));
        Assert.Equal("11", log.GetString("global_id"));
        Assert.NotNull(One("select ec_io_id from u_sell where id = 11"));
        // The remark shows the comment's line break turned into a space and its quotes removed;
        // warehouse is the sending depot's ec_depotid and receiver_name is the receiving depot's
        // name.
        Assert.Contains("\"type\":\"out\",\"external_id\":\"FH01\",\"warehouse\":9001,\"remark\":\"加急 发货\",\"receiver_name\":\"西湖店\"", log.GetString("api_param"));
        Assert.Contains("{\"qty\":3,\"sku_id\":\"SKU-L\"}", log.GetString("api_param"));
    }

    [Fact]
    public void ReturnReceiptIsPushedAsAnInMovement()
    {
        Call("business.outindent.datasync.other", new { id = "21" });
        // For a return receipt the warehouse is that of the receiving depot 1, and an empty
        // comment is sent as 无.
        Assert.Contains("\"type\":\"in\",\"external_id\":\"TH01\",\"warehouse\":9001,\"remark\":\"无\"", LastLog().GetString("api_param"));
        Assert.NotNull(One("select ec_io_id from u_outindent where id = 21"));
    }

    [Fact]
    public void ProductionOrderBecomesAPurchaseOrderThatTheSupplierReturnLinksTo()
    {
        // The purchase order's id is saved on u_make, and the supplier return plan, whose cz_id
        // points at production order 31, sends that id as po_id.
        Call("business.make.datasync.purchase", new { id = "31" });
        Assert.Contains("\"supplier_id\":55,\"external_id\":\"SC01\",\"remark\":\"无\",\"purchaser_name\":\"张三\"", LastLog().GetString("api_param"));
        string poId = One("select ec_po_id from u_make where id = 31");
        Call("business.outdepotplan.datasync.purchaseout", new { id = "41" });
        Assert.Contains("\"warehouse\":9001,\"po_id\":" + poId + ",\"items\":[{\"qty\":5,\"sku_id\":\"SKU-M\"}]", LastLog().GetString("api_param"));
        Assert.NotNull(One("select ec_io_id from u_outdepotplan where id = 41"));
    }

    [Fact]
    public void CancellingAProductionOrderOnlyWritesItsLog()
    {
        Call("business.make.datasync.purchase.cancel", new { id = "31" });
        // The cancel job leaves ec_po_id empty and records only its remark.
        Assert.Equal("2021-02-01 暂时取消此接口", LastLog().GetString("remark"));
        Assert.Null(One("select ec_po_id from u_make where id = 31"));
    }

    [Fact]
    public void TransferWithinAMerchantIsASameAreaAllocationElseCrossArea()
    {
        // Transfer 51 stays within merchant 1 and is sent with the two depots' warehouse ids;
        // transfer 52 goes from merchant 1 to merchant 2 and also carries both ec_merchantid
        // values. Both end up with ec_sync = 1.
        Call("business.moveplan.datasync.allocate", new { id = "51" });
        Assert.StartsWith("[{\"io_date\":\"2024-05-02 00:00:00\",\"warehouse\":9001,\"link_warehouse\":8002,", LastLog().GetString("api_param"));
        Call("business.moveplan.datasync.allocate", new { id = "52" });
        Assert.Contains("\"go_co_id\":701,\"link_co_id\":702,\"warehouse\":9001,\"link_warehouse\":9002", LastLog().GetString("api_param"));
        Assert.Equal("1", One("select count(*) from u_moveplan where ec_sync = 1 and id = 51"));
        Assert.Equal("2", One("select count(*) from u_moveplan where ec_sync = 1"));
    }

    [Fact]
    public void SameAreaTransferSignsWithTheSendingWarehousesToken()
    {
        // warehouse 3 has no token of its own: the service refuses the request, nothing is marked
        Assert.StartsWith("签名验证失败        [{", Fails("business.moveplan.datasync.allocate", "53"));
        // The refused call still writes a log row, with status -1.
        Assert.Equal(-1, LastLog().GetInt32("status"));
        Assert.Null(One("select ec_sync from u_moveplan where id = 53"));
    }

    [Fact]
    public void DocumentOfANonWmsWarehouseIsSkipped()
    {
        // Delivery 12 ships from depot 2, whose ec_wms is 0, so the job logs a skip with status 0
        // and returns null without writing a JST id.
        Assert.Null(Call("business.sell.datasync.other", new { id = "12" }));
        Assert.Equal("发货仓非WMS仓,此单不同步JST", LastLog().GetString("remark"));
        Assert.Equal(0, LastLog().GetInt32("status"));
        Assert.Null(One("select ec_io_id from u_sell where id = 12"));
    }

    [Fact]
    public void DocumentWithoutLinesOrMissingFails()
    {
        // Each of the three calls here adds one log row: the lineless delivery and the missing
        // return receipt throw, while the lineless transfer returns null and logs status 0.
        Assert.Equal("未能获取有效业务数据!        ", Fails("business.sell.datasync.other", "13"));
        Sql("delete from u_moveplansub where code = 51");
        Assert.StartsWith("同步出错", Fails("business.outindent.datasync.other", "99"));
        // a transfer notice without lines is only logged
        Assert.Null(Call("business.moveplan.datasync.allocate", new { id = "51" }));
        Assert.Equal(0, LastLog().GetInt32("status"));
        Assert.Equal(3, Sql("select * from log_api_invoke_system").Count);
    }

    [Fact]
    public void MissingConnectionSettingsAreNamed()
    {
        // Blanking each of the two connection parameters in turn makes the job throw a message
        // that names that parameter; the finally block puts the value back because it is set on
        // the shared Host.SystemParams.
        foreach (var p in new[] { "P1022052", "P1022054" })
        {
            object saved = Host.SystemParams[p];
            Host.SystemParams[p] = "";
            try
            {
                Assert.Contains("【" + p + " 聚水潭接口", Fails("business.outdepotplan.datasync.purchaseout", "41"));
            }
            finally { Host.SystemParams[p] = saved; }
        }
        // Neither refused call writes a JST id back.
        Assert.Null(One("select ec_io_id from u_outdepotplan where id = 41"));
    }
}
