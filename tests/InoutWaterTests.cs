/*
 * Seeds warehouse W01, whose period is closed up to 2024-04-30, store S01 of its merchant 1 and
 * store S02 of merchant 2, two priced styles and three SKUs, then runs the job over c_jst_inout
 * rows made by Pending. Marked reads what the job left: issell with sellid, and the progress line
 * keyed by io_id. A posted document gives issell 1, skips give 0, and the other failures give -1,
 * -2 or -3. Run's Value counts the records got, succeeded, failed and skipped.
 */
using System;
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;
using Xunit;

/// <summary>The batch job that turns pending JST stock movements into audited, posted ERP documents.</summary>
public class InoutWaterTests : JobTest
{
    public InoutWaterTests()
    {
        Sql(@"insert into b_depot (id, depotid, merchant_id, s_name, lockzm_date) values (1, 'W01', 1, '杭州仓', '2024-04-30'), (2, 'S01', 1, '西湖店', null), (3, 'S02', 2, '上海店', null);
              insert into b_style (id, j_cost, j_price, x_price) values (501, 30, 50, 100), (502, 40, 60, 200);
              insert into b_clothing (id, clothingid, style_id) values (101, 'SKU-M', 501), (102, 'SKU-L', 501), (103, 'SKU2-M', 502)");
    }

    /// <summary>A pending movement and its lines ("clothingid nums s_price", comma-separated).</summary>
    private void Pending(string key, string soId, string type, string lines, object depot = null, object setdepot = null, object supplier = null, string modified = "2024-05-03 10:00:00", decimal freight = 0)
    {
        // io_id is 'IO' plus the key and bill is 'J' plus the key; Marked and the bill checks rely
        // on both.
        Sql(@"insert into c_jst_inout (order_key, io_id, so_id, type, modified, bill, set_date, setdepot_id, depot_id, supplier_id, freight, cr_user, cr_name, issell)
              values (@key, 'IO' || @key, @soId, @type, @modified, 'J' || @key, '2024-05-03', @setdepot, @depot, @supplier, @freight, 'u01', '李四', 0)",
            new { key, soId, type, modified, setdepot, depot, supplier, freight });
        // Each line is split on spaces into SKU, quantity and price, so no other spaces may appear
        // inside a line.
        foreach (var l in lines.Split(',').Select(x => x.Trim().Split(' ')))
            Sql("insert into c_jst_inoutsub values (@key, 'IO' || @key, @sku, @nums, @price)", new { key, sku = l[0], nums = int.Parse(l[1]), price = decimal.Parse(l[2]) });
    }

    private CloudDataEntity Run(string postFee = "0")
    {
        // A Post_feeCheck of 1 spreads the freight into the cost, as the freight test shows.
        return Call("BLInoutWater.JST_InoutWaterSource", new { ProgressID = "p1", Post_feeCheck = postFee, SellSureDate = "0" });
    }

    private DbObject Row(string sql) { return Sql(sql).Single(); }

    /// <summary>The record's state and document code (or message), and the progress line's text.</summary>
    private string[] Marked(string key)
    {
        // Row needs exactly one match, so each key must have one c_jst_inout row and one progress
        // line.
        return new[] { Row("select issell || '|' || sellid as x from c_jst_inout where order_key = '" + key + "'").GetString("x"),
            Row("select workinfo from log_progress where jstorder = 'IO" + key + "'").GetString("workinfo") };
    }

    private static string[] Cols(DbObject row, string names) { return names.Split(' ').Select(row.GetString).ToArray(); }

    [Fact]
    public void PurchaseReceiptFromAFactoryOrderIsPostedIntoStock()
    {
        Sql(@"insert into u_make (id, code, depot_id, supplier_id) values (7001, 'MK001', 1, 88);
              insert into u_makesub (id, code, clothing_id, nums, s_price) values (1, 7001, 101, 2, 70)");
        // No supplier is given: supplier 88 and the link come from the factory order MK001.
        Pending("K1", "MK001", "采购进仓", "SKU-M 2 80, SKU2-M 3 150", depot: 1);
        var r = Run();
        Assert.Equal("处理完成,本次共获取1,成功1,失败0,跳过0", r.Value);
        var doc = Row("select * from u_indepot");
        Assert.Equal(new[] { "1|" + doc.GetString("code"), "入库单生成成功!" }, Marked("K1"));
        // Totals for 2 of SKU-M and 3 of SKU2-M: spsums 2×70 + 3×150 = 590, jcsums 2×30 + 3×40 =
        // 180, xpsums 2×100 + 3×200 = 800, jpsums 2×50 + 3×60 = 280. Each discount is price over
        // retail price: 70/100 = 0.7 and 150/200 = 0.75.
        Assert.Equal(new[] { "7001", "MK001", "88", "1", "1", "2", "1", "1", "1001", "5", "590", "180", "800", "280" },
            Cols(doc, "cz_id cz_code supplier_id depot_id merchant_id states chk_sure sure sure_user znums spsums jcsums xpsums jpsums"));
        // the factory order's price replaces JST's for its SKU
        Assert.Equal(new[] { "L00001|101|70|0.7", "L00002|103|150|0.75" }, Sql("select b.[index], a.clothing_id, a.s_price, b.discount from u_indepotsub a join u_indepotstyle b on a.u_style_id = b.id order by b.[index]").Select(x => string.Join("|", Cols(x, "index clothing_id s_price discount"))));
        Assert.Equal(new[] { "101|2", "103|3" }, Sql("select clothing_id || '|' || k_num as x from view_b_stock where depot_id = 1 order by clothing_id").Select(x => x.GetString("x")));
    }

    [Fact]
    public void FreightGoesIntoTheCostWhenAskedAndWithoutASupplierNothingIsReceived()
    {
        // 12.00 over 8 pieces: 1.5 a piece, divided as a decimal
        Pending("K1", null, "采购进仓", "SKU-M 2 80, SKU2-M 6 150", depot: 1, supplier: 88, freight: 12);
        Pending("K2", null, "采购进仓", "SKU-M 1 80", depot: 1);
        Assert.Equal("处理完成,本次共获取2,成功1,失败1,跳过0", Run("1").Value);
        // Each piece's cost is its style's j_cost plus 1.5: 30 + 1.5 and 40 + 1.5.
        Assert.Equal(new[] { "31.5", "41.5" }, Sql("select j_cost from u_indepotsub order by clothing_id").Select(x => x.GetString("j_cost")));
        // K2 has neither a supplier nor a source order; a failed record gets a negative issell,
        // with its message in sellid.
        Assert.Equal(new[] { "-3|供应商无效", "供应商无效" }, Marked("K2"));
    }

    [Fact]
    public void SupplierReturnFromANoticeTakesStockOut()
    {
        Sql(@"insert into u_outdepotplan (id, code, depot_id, supplier_id) values (7101, 'TC001', 1, 88);
              insert into u_outdepotplansub (id, code, clothing_id, nums, s_price) values (2, 7101, 103, 1, 120);
              insert into view_b_stock (clothing_id, depot_id, k_num, p_num) values (103, 1, 5, 5)");
        Pending("K2", "TC001", "采购退货", "SKU2-M 1 150", depot: 1);
        Run();
        var doc = Row("select * from u_outdepot");
        Assert.Equal(new[] { "1|" + doc.GetString("code"), "次品退厂单生成成功!" }, Marked("K2"));
        // spsums uses the notice's price 120 rather than JST's 150, and jcsums uses SKU2-M's style
        // cost of 40 for its one piece.
        Assert.Equal(new[] { "7101", "88", "2", "1", "1", "1", "120", "40" }, Cols(doc, "cz_id supplier_id states chk_sure sure znums spsums jcsums"));
        // The return takes the one piece off W01's stock of 5.
        Assert.Equal("4", Row("select k_num from view_b_stock").GetString("k_num"));
    }

    [Fact]
    public void OtherOutboundRefillsThePushedDeliveryAndClosesItsAllocation()
    {
        Sql(@"insert into u_quota (id, code, sure) values (7201, 'PH001', 1);
              insert into u_quotasub (id, code, clothing_id, nums, s_price) values (3, 7201, 101, 2, 75);
              insert into u_sell (id, code, bill, cz_id, selltype, chk_sure, sure, setdepot_id, depot_id) values (7301, 'FH001', 'B1', 7201, '配货', 0, 0, 1, 2);
              insert into u_sellstyle (id, code, style_id, nums) values (4, 7301, 501, 5);
              insert into u_sellsub (id, code, u_style_id, clothing_id, nums) values (5, 7301, 4, 101, 5)");
        // No depot is given: the stores come from delivery FH001, which belongs to allocation
        // PH001.
        Pending("K3", "FH001", "其它出库", "SKU-M 2 80, SKU-L 1 80");
        Run();
        // sellid is the delivery's own code, and the single u_sell row below shows the job fills
        // the existing delivery rather than adding one.
        Assert.Equal(new[] { "1|FH001", "发货单生成成功!" }, Marked("K3"));
        // The bill becomes JST's J plus the key. The 3 pieces are 2 of SKU-M at the allocation's
        // 75 and 1 of SKU-L, absent from the allocation, at JST's 80: 150 + 80 = 230. Checker and
        // poster come from the record's cr_name and cr_user.
        Assert.Equal(new[] { "JK3", "配货", "3", "230", "1", "1", "李四", "u01" }, Cols(Row("select * from u_sell"), "bill selltype znums spsums chk_sure sure chk_name sure_user"));
        // The delivery's old line of 5 is replaced by the JST lines.
        Assert.Equal(new[] { "101|2|75", "102|1|80" }, Sql("select clothing_id, nums, s_price from u_sellsub order by clothing_id").Select(x => string.Join("|", Cols(x, "clothing_id nums s_price"))));
        // closed by the job's background task, which the host lets finish
        Assert.Equal("1", Row("select ov_sure from u_quota").GetString("ov_sure"));
    }

    [Fact]
    public void OtherOutboundNeedsAnUnpostedDeliveryFromTheOrderSystem()
    {
        Sql("insert into u_sell (id, code, chk_sure, sure) values (7301, 'FH001', 0, 0), (7302, 'FH002', 1, 1)");
        Pending("K3", "FH001", "其它出库", "SKU-M 2 80");
        Pending("K4", "FH002", "其它出库", "SKU-M 2 80");
        Assert.Equal(2, Run().RecordCount);
        // FH001 is unposted but, unlike the delivery above, has no allocation or selltype, so it
        // gives -2; FH002 is already posted and gives -3.
        Assert.Equal(new[] { "-2|非F100推送单据", "非F100推送单据" }, Marked("K3"));
        Assert.Equal(new[] { "-3|单据不存在或已生成!", "单据不存在或已生成!" }, Marked("K4"));
    }

    /// <summary>
    /// The return notice sent 3 of SKU-M and 1 of SKU2-M from S01 to W01, and JST reports 2 and 1
    /// received, one SKU-M short.
    /// </summary>
    private void ReturnReceipt()
    {
        Sql(@"insert into u_outindentset (id, code) values (7401, 'TH001');
              insert into u_outindentsetsub (id, code, clothing_id, nums, j_cost, j_price, x_price, discount, s_price) values (6, 7401, 101, 3, 30, 50, 100, 0.8, 80), (7, 7401, 103, 1, 40, 60, 200, 0.75, 150);
              insert into u_outindent (id, code, outindentset_id, setdepot_id, setmerchant_id, depot_id, merchant_id, sure) values (7501, 'TS001', 7401, 2, 1, 1, 1, 0)");
        Pending("K4", "TS001", "其它退货", "SKU-M 2 80, SKU2-M 1 150");
    }

    [Fact]
    public void OtherReturnPostsTheReceiptAndDeliversBackWhatDidNotArrive()
    {
        ReturnReceipt();
        Run();
        var diff = Row("select * from u_sell");
        // The one missing SKU-M makes a difference delivery, whose code is appended to the
        // message.
        Assert.Equal(new[] { "1|TS001", "退货收货单生成成功!，检查到收货差异，已自动生成差异发货单：" + diff.GetString("code") }, Marked("K4"));
        // The receipt is posted with what arrived: 2×80 + 150 = 310.
        Assert.Equal(new[] { "3", "310", "1", "1" }, Cols(Row("select * from u_outindent"), "znums spsums chk_sure sure"));
        // The difference goes the other way, from W01 (1) back to S01 (2), as d_type -1 linked to
        // the receipt and priced at the notice's 80.
        Assert.Equal(new[] { "退收差异", "-1", "7501", "TS001", "1", "2", "1", "80", "1", "1" }, Cols(diff, "selltype d_type cz_id cz_code setdepot_id depot_id znums spsums chk_sure sure"));
        Assert.Equal("L00001|101|1", Row("select b.[index] || '|' || a.clothing_id || '|' || a.nums as x from u_sellsub a join u_sellstyle b on a.u_style_id = b.id").GetString("x"));
    }

    [Fact]
    public void OtherReturnWithADifferenceDeliveryAlreadyMadeIsSkippedWithoutPosting()
    {
        ReturnReceipt();
        Sql("insert into u_sell (id, code, cz_id, d_type) values (9, 'CY1', 7501, -1)");
        // An existing u_sell with cz_id 7501 and d_type -1 counts as the difference already
        // handled, so the record is skipped, not failed.
        Assert.Equal("处理完成,本次共获取1,成功0,失败0,跳过1", Run().Value);
        Assert.Equal(new[] { "0|已生成差异处理单据，不允许此操作！", "已生成差异处理单据，不允许此操作！" }, Marked("K4"));
        // Nothing is posted: the receipt stays unposted, no receipt lines are written and no
        // second delivery is made.
        Assert.Equal("0", Row("select sure from u_outindent").GetString("sure"));
        Assert.Empty(Sql("select id from u_outindentsub"));
        Assert.Single(Sql("select id from u_sell"));
    }

    [Fact]
    public void SameAreaTransferReplacesTheNoticesNewBillAndClosesTheNotice()
    {
        // DB001 moves stock from W01 to S01, both of merchant 1, which makes it same-area. The
        // notice already has an unposted bill OLD with one line and a logistics row.
        Sql(@"insert into u_moveplan (id, code, setdepot_id, setmerchant_id, depot_id, merchant_id) values (7601, 'DB001', 1, 1, 2, 1);
              insert into u_moveplansub (id, code, clothing_id, nums, s_price) values (8, 7601, 101, 1, 60);
              insert into u_move (id, code, cz_id, states, chk_sure, sure) values (66, 'OLD', 7601, 0, 0, 0);
              insert into u_movesub (id, code, clothing_id, nums) values (67, 66, 101, 9);
              insert into u_logistics (id, code) values (68, 66)");
        Pending("K5", "DB001", "调拨出", "SKU-M 1 80");
        Run();
        var move = Row("select * from u_move");
        Assert.Equal(new[] { "1|" + move.GetString("code"), "同区调拨单生成成功!" }, Marked("K5"));
        // Row's single match shows OLD is gone. The new bill is priced at the notice's 60, not
        // JST's 80, and has all four check and post flags set.
        Assert.Equal(new[] { "7601", "0", "1", "2", "1", "60", "1", "1", "1", "1" }, Cols(move, "cz_id d_type setdepot_id depot_id znums spsums chk_sure sure getchk_sure get_sure"));
        Assert.Equal("L00001|101|60", string.Join("|", Cols(Row("select b.code, a.clothing_id, a.s_price from u_movesub a join u_movestyle b on a.movestyle_id = b.id"), "code clothing_id s_price")));
        Assert.Empty(Sql("select id from u_logistics"));
        Assert.Equal("1", Row("select ov_sure from u_moveplan").GetString("ov_sure"));
    }

    [Fact]
    public void CrossAreaTransferBecomesAPostedCrossAreaBill()
    {
        // DB002 goes from merchant 1's W01 to merchant 2's S02, which makes it cross-area.
        Sql("insert into u_moveplan (id, code, setdepot_id, setmerchant_id, depot_id, merchant_id) values (7602, 'DB002', 1, 1, 3, 2)");
        Pending("K6", "DB002", "调拨出", "SKU2-M 2 150");
        Run();
        var msell = Row("select * from u_msell");
        Assert.Equal(new[] { "1|" + msell.GetString("code"), "跨区调拨单生成成功!" }, Marked("K6"));
        // spsums is 2×150 = 300 at JST's price, because this notice has no lines.
        Assert.Equal(new[] { "7602", "1", "3", "2", "300", "1", "1", "1", "1" }, Cols(msell, "cz_id d_type depot_id znums spsums chk_sure sure getchk_sure get_sure"));
        Assert.Single(Sql("select a.id from u_msellsub a join u_msellstyle b on a.msellstyle_id = b.id and b.pid = @id", new { id = msell.GetString("id") }));
        Assert.Empty(Sql("select id from u_move"));
    }

    [Fact]
    public void TransfersThatWaitOrWereHandledAreSkipped()
    {
        Sql(@"insert into u_moveplan (id, code, setdepot_id, setmerchant_id, depot_id, merchant_id) values (7601, 'DB001', 1, 1, 2, 1), (7603, 'DB003', 2, 1, 1, 1);
              insert into u_move (id, code, cz_id, states, chk_sure, sure) values (66, 'OLD', 7601, 0, 1, 0)");
        // OLD is already checked (chk_sure 1), so DB001's record is skipped with OLD named as
        // handled.
        Pending("K5", "DB001", "调拨出", "SKU-M 1 80");
        // K8 and K9 have no notice. K8, modified now, is skipped; K9, modified a day earlier, is
        // made.
        Pending("K8", null, "调拨出", "SKU-M 1 80", depot: 3, setdepot: 1, modified: DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        Pending("K9", null, "调拨出", "SKU-M 1 80", depot: 2, setdepot: 1, modified: DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss"));
        Pending("K10", "DB003", "调拨出", "SKU-M 1 80");
        // out of a store, then out of a warehouse whose period is closed
        Sql("insert into u_moveplan (id, code, setdepot_id, setmerchant_id, depot_id, merchant_id) values (7604, 'DB004', 1, 1, 2, 1)");
        Pending("K11", "DB004", "调拨出", "SKU-M 1 80");
        // K10 and K11 both involve W01, whose period is closed up to 2024-04-30. A set_date equal
        // to the lock date is refused whether W01 sends or receives.
        Sql("update c_jst_inout set set_date = '2024-04-30' where order_key in ('K10', 'K11')");
        Assert.Equal("处理完成,本次共获取5,成功1,失败0,跳过4", Run().Value);
        Assert.Equal(new[] { "0|DB001 此同区调拨通知单对应调拨单OLD已处理！", "DB001 此同区调拨通知单对应调拨单OLD已处理！" }, Marked("K5"));
        Assert.Equal("0|聚水潭自行发起的调拨单控制次日生成", Marked("K8")[0]);
        // a transfer started in JST itself is made the next day, without a notice
        Assert.Equal(new[] { "0", null, "2" }, Cols(Row("select * from u_move where id <> 66"), "d_type cz_id depot_id"));
        Assert.Equal("1|", Marked("K9")[0].Substring(0, 2));
        Assert.Equal("0|店铺已锁账至2024-04-30，不能处理2024-04-30的单据!  6", Marked("K10")[0]);
        Assert.Equal("0|店铺已锁账至2024-04-30，不能处理2024-04-30的单据!  6", Marked("K11")[0]);
    }

    [Fact]
    public void UnknownTypesAndClosedPeriodsLeaveNoDocument()
    {
        // Four records fail four ways: a closed period at W01, an unknown type, no creating user,
        // and a depot id that is not on file.
        Pending("K1", null, "采购进仓", "SKU-M 2 80", depot: 1, supplier: 88);
        Pending("K7", null, "盘点", "SKU-M 1 80", depot: 1);
        Pending("K2", null, "采购退货", "SKU-M 1 80", depot: 1, supplier: 88);
        Pending("K3", null, "采购退货", "SKU-M 1 80", depot: 99, supplier: 88);
        Sql("update c_jst_inout set set_date = '2024-04-30' where order_key = 'K1'; update c_jst_inout set cr_user = null where order_key = 'K2'");
        var r = Run();
        Assert.Equal("处理完成,本次共获取4,成功0,失败4,跳过0", r.Value);
        Assert.Equal(4, r.RecordCount);
        // Unlike the transfers, a purchase receipt in a closed period counts as failed, with a
        // 生成出错 prefix, though issell stays 0.
        Assert.Equal(new[] { "0|生成出错:店铺已锁账至2024-04-30，不能处理2024-04-30的单据!", "生成出错:店铺已锁账至2024-04-30，不能处理2024-04-30的单据!" }, Marked("K1"));
        Assert.Equal(new[] { "-3|单据类型无效，不做处理：盘点", "单据类型无效，不做处理：盘点" }, Marked("K7"));
        Assert.Equal("-1|志华用户编号未设置,请检查配置文件!", Marked("K2")[0]);
        Assert.Equal("-3|单据无效!", Marked("K3")[0]);
        // No document, document line or stock row is written for any of them.
        Assert.Empty(Sql("select id from u_indepot union all select id from u_indepotsub union all select id from u_outdepot union all select clothing_id from view_b_stock"));
    }
}
