/*
 * Tests the batch jobs that read pending sales-outbound and refund records and turn them into ERP
 * deliveries, retail slips, return dispatches and receipts. The constructor seeds two depots, two
 * styles with three SKUs, two outbound records and two refund records. Each test runs one job
 * through Ran, then reads the written tables and the flag columns of the source records. Some
 * tests first run an earlier job and hand-mark the second record, so that a later job sees two
 * candidates and one of them fails.
 */
using System.Linq;
using Cloud.Public;
using Xunit;

/// <summary>The batch jobs that turn pending JST records into ERP documents.</summary>
public class JstBatchTests : JobTest
{
    public JstBatchTests()
    {
        // In the seed, depot 1 has a lock date, depot 99 named by OK2 does not exist, and refund
        // RK2 has no lines; these three facts drive the failing cases below.
        Sql(@"insert into b_depot (id, depotid, merchant_id, s_name, lockzm_date) values (1, 'W01', 1, '杭州仓', '2024-04-30'), (2, 'S01', 3, '西湖店', null);
              insert into b_style (id, j_cost, j_price, x_price) values (501, 30, 50, 100), (502, 40, 60, 200);
              insert into b_clothing (id, clothingid, style_id) values (101, 'SKU-M', 501), (102, 'SKU-L', 501), (103, 'SKU2-M', 502);
              insert into c_jst_sellout (order_key, io_id, bill, set_date, setdepot_id, depot_id, cr_user, cr_name, issell) values
                ('OK1', '1001', 'TB1', '2024-05-03 10:00:00', 1, 2, 'u01', '李四', 0),
                ('OK2', '1002', 'TB2', '2024-05-03 11:00:00', 1, 99, 'u01', '李四', 0);
              insert into c_jst_selloutsub values ('OK1', '1001', 'SKU-M', 2, 80), ('OK1', '1001', 'SKU-L', 1, 80), ('OK1', '1001', 'SKU2-M', 3, 150), ('OK2', '1002', 'SKU-M', 1, 80);
              insert into c_jst_refund (order_key, io_id, bill, set_date, setdepot_id, depot_id, cr_user, cr_name, isout) values
                ('RK1', '2001', 'TB9', '2024-05-05 10:00:00', 2, 1, 'u01', '李四', 0),
                ('RK2', '2002', 'TB8', '2024-05-05 11:00:00', 2, 1, 'u01', '李四', 0);
              insert into c_jst_refundsub values ('RK1', '2001', 'SKU-M', 1, 80), ('RK1', '2001', 'SKU2-M', 2, 150)");
    }

    /// <summary>
    /// Single() makes the test fail if the query returns no row or several rows.
    /// </summary>
    private DbObject Row(string sql) { return Sql(sql).Single(); }

    /// <summary>
    /// Asserts both the summary text and that RecordCount carries the failed count; with records 2
    /// and failed 1 the expected text reads 共获取2,成功1,失败1.
    /// </summary>
    private void Ran(string job, int records, int failed)
    {
        var r = Call(job, new { ProgressID = "p1" });
        Assert.Equal("处理完成,本次共获取" + records + ",成功" + (records - failed) + ",失败" + failed, r.Value);
        Assert.Equal(failed, r.RecordCount);
    }

    [Fact]
    public void SalesOutboundBecomesAPostedDelivery()
    {
        // OK1 succeeds and OK2 fails. Worked totals for OK1: quantities 2+1+3 give 6; sale value
        // 2×80+1×80+3×150 = 690; cost 3×30+3×40 = 210; x_price value 3×100+3×200 = 900; j_price
        // value 3×50+3×60 = 330.
        Ran("BLSellAdd.JSTSellSource", 2, 1);
        var sell = Row("select * from u_sell");
        Assert.Equal(sell.GetString("code"), Row("select sellid from c_jst_sellout where io_id = '1001' and issell = 1").GetString("sellid"));
        Assert.Equal(new[] { "1", "1", "1", "1", "2", "0", "TB1", "1", "3" }, new[] { "chk_sure", "sure", "getchk_sure", "get_sure", "d_type", "bill", "bill_type", "setmerchant_id", "merchant_id" }.Select(sell.GetString));
        Assert.Equal(new[] { 6m, 690m, 210m, 900m, 330m }, new[] { "znums", "spsums", "jcsums", "xpsums", "jpsums" }.Select(sell.GetDecimal));
        // Style lines are numbered per style, each with a discount of sold price over x_price:
        // 80/100 gives 0.8 and 150/200 gives 0.75.
        Assert.Equal(new[] { "L00001|3|0.8", "L00002|3|0.75" }, Sql("select [index] || '|' || nums || '|' || discount as x from u_sellstyle order by [index]").Select(x => x.GetString("x")));
        // The join checks that every SKU line points at the style line of its own style, so
        // exactly three lines match.
        Assert.Equal(3, Sql("select * from u_sellsub a join u_sellstyle b on a.u_style_id = b.id join b_clothing c on a.clothing_id = c.id and c.style_id = b.style_id").Count);
        // the record whose store is unknown stays pending, and the run's progress says why
        Assert.Equal("0|", Row("select issell || '|' || sellid as x from c_jst_sellout where io_id = '1002'").GetString("x"));
        Assert.Equal("单据不存在!", Row("select workinfo from log_progress where jstorder = '1002'").GetString("workinfo"));
    }

    [Fact]
    public void DeliveryDatedInAClosedPeriodIsRolledBack()
    {
        // Moving both records onto the lock date of the sending depot makes both fail, and nothing
        // of the attempted delivery stays in u_sell or u_sellsub.
        Sql("update c_jst_sellout set set_date = '2024-04-30 18:00:00'");
        Ran("BLSellAdd.JSTSellSource", 2, 2);
        Assert.Equal("生成出错:店铺已锁账至2024-04-30，不能处理2024-04-30的单据!", Row("select workinfo from log_progress where jstorder = '1001'").GetString("workinfo"));
        Assert.Empty(Sql("select id from u_sell union all select id from u_sellsub"));
    }

    [Fact]
    public void ReceivingStoreSellsWhatItsDeliveryBrought()
    {
        // The delivery job runs first so that OK1 has a sellid; OK2 is then marked as delivered
        // with a code that no u_sell row has, so the retail job fails it and leaves it pending.
        Call("BLSellAdd.JSTSellSource", new { ProgressID = "p0" });
        Sql("update c_jst_sellout set issell = 1, sellid = 'NONE' where io_id = '1002'");
        Ran("BLRetailAdd.JSTRetailSource", 2, 1);
        var retail = Row("select * from u_retail");
        Assert.Equal(retail.GetString("code"), Row("select retailid from c_jst_sellout where io_id = '1001' and isretail = 1").GetString("retailid"));
        // The slip belongs to depot 2, the receiving store of OK1, and carries the same 6 pieces
        // and 690 as the delivery.
        Assert.Equal(new[] { "2", "1", "1", "6", "690", "690" }, new[] { "depot_id", "check_states", "sure", "znums", "spsums", "zt_sums" }.Select(retail.GetString));
        Assert.Equal(Row("select code from u_sell").GetString("code"), retail.GetString("bill"));
        Assert.Equal(new[] { "L00001", "L00002" }, Sql("select code from u_retailstyle order by code").Select(x => x.GetString("code")));
        Assert.Equal("0|", Row("select isretail || '|' || retailid as x from c_jst_sellout where io_id = '1002'").GetString("x"));
    }

    [Fact]
    public void ShopReturnBecomesAPostedReturnDispatchAndReceipt()
    {
        // RK1 yields a dispatch and a receipt; RK2 has no lines and is the one failure. The totals
        // are 1 + 2 = 3 pieces and 80 + 2×150 = 380.
        Ran("BLOutindentAdd.JSTOutindentSource", 2, 1);
        var set = Row("select * from u_outindentset");
        var get = Row("select * from u_outindent");
        Assert.Equal(new[] { "1", set.GetString("code"), get.GetString("code") }, new[] { "isout", "outsetid", "outgetid" }.Select(Row("select * from c_jst_refund where io_id = '2001'").GetString));
        Assert.Equal(new[] { "1", "1", "3", "380" }, new[] { "chk_sure", "sure", "znums", "spsums" }.Select(set.GetString));
        Assert.Equal(new[] { "1", "1", "3", "380", set.GetString("id") }, new[] { "chk_sure", "sure", "znums", "spsums", "outindentset_id" }.Select(get.GetString));
        // the receipt's lines are copies, its SKU lines pointing at its own style lines
        Assert.Equal(2, Sql("select * from u_outindentsub a join u_outindentstyle b on a.u_style_id = b.id and b.code = a.code where a.code = @id", new { id = get.GetString("id") }).Count);
        // a return without lines is marked failed and is not taken again
        Assert.Equal("-1|单据明细无效", Row("select isout || '|' || outsetid as x from c_jst_refund where io_id = '2002'").GetString("x"));
        // With RK1 done and RK2 marked -1, a second run finds no candidates and returns its own
        // message instead of the summary.
        Assert.Equal("处理结束：未检测到任何有效数据", Call("BLOutindentAdd.JSTOutindentSource", new { ProgressID = "p2" }).Value);
    }

    [Fact]
    public void EachReturnReceiptCopiesOnlyItsOwnDispatchLines()
    {
        // Giving RK2 one line of two pieces lets both returns succeed; the receipts of 3 and 2
        // pieces each sum only their own lines, which a copy keyed on the wrong dispatch would
        // break.
        Sql("insert into c_jst_refundsub values ('RK2', '2002', 'SKU-L', 2, 80)");
        Ran("BLOutindentAdd.JSTOutindentSource", 2, 0);
        Assert.Equal(new[] { "3:3", "2:2" }, Sql("select znums, (select sum(nums) from u_outindentsub s where s.code = h.id) as n from u_outindent h order by znums desc")
            .Select(x => x.GetString("znums") + ":" + x.GetString("n")));
    }

    [Fact]
    public void ReturnWithoutItsUserStaysPending()
    {
        // Without cr_user both refunds fail and keep isout 0, so they remain candidates for a
        // later run.
        Sql("update c_jst_refund set cr_user = null");
        Ran("BLOutindentAdd.JSTOutindentSource", 2, 2);
        Assert.Equal("0", Row("select isout from c_jst_refund where io_id = '2001'").GetString("isout"));
        Assert.Equal("志华用户编号未设置,请检查配置文件!", Row("select workinfo from log_progress where jstorder = '2001'").GetString("workinfo"));
    }

    [Fact]
    public void ReturnBecomesANegativeRetailSaleOfTheReturningStore()
    {
        // As in the delivery case, the earlier job runs first and RK2 is hand-marked with a
        // dispatch code that no dispatch has.
        Call("BLOutindentAdd.JSTOutindentSource", new { ProgressID = "p0" });
        Sql("update c_jst_refund set isout = 1, outsetid = 'NONE' where io_id = '2002'");
        Ran("BLRetRetailAdd.JSTRetRetailSource", 2, 1);
        var retail = Row("select * from u_retail");
        Assert.Equal(retail.GetString("code"), Row("select retailid from c_jst_refund where io_id = '2001' and isretail = 1").GetString("retailid"));
        // The slip is for depot 2, the store that sent the return, and negates RK1: -3 pieces and
        // -380, split into lines of -80 and -2×150 = -300.
        Assert.Equal(new[] { "2", "1", "-3", "-380" }, new[] { "depot_id", "sure", "znums", "zt_sums" }.Select(retail.GetString));
        Assert.Equal(new[] { "-80", "-300" }, Sql("select t_sums from u_retailsub order by t_sums desc").Select(x => x.GetString("t_sums")));
        Assert.Equal("0|", Row("select isretail || '|' || retailid as x from c_jst_refund where io_id = '2002'").GetString("x"));
    }
}
