/*
 * Tests the jobs for an online shop's orders: routing a shipment, occupying and deducting shared
 * stock, wholesale customer orders, and retail sales with their transfers, member payments and
 * top-up write-offs. Shared-stock bookings are read back from ProducterHelper.Messages, which the
 * constructor clears. Failures that some jobs log to log_api_invoke_system on other threads are
 * awaited by Log. Some jobs report refusals in MessageInfo or Tag on the result, while others
 * throw ResultException or Exception, so each test asserts the way its job answers.
 */
using System;
using System.Linq;
using System.Threading;
using Cloud.Public;
using Cloud.Public.BusinessLogic.RabbitMQ;
using Cloud.Public.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

public class RetailTests : JobTest
{
    public RetailTests()
    {
        // The message list is static, so it is cleared here and each test sees only its own
        // messages.
        ProducterHelper.Messages.Clear();
        // These four parameters are blanked before each test because tests set them on the shared
        // Host.SystemParams without putting them back.
        foreach (var p in new[] { "P1001038", "P1001039", "P1001040", "P1001045" }) Host.SystemParams[p] = "";
        // Stores A01 and A02 belong to merchant 1, and depots W01 and 1001 belong to merchant 2.
        // Employee E01 works at A01, and member V1 belongs to A02 and holds a balance of 100.
        Sql(@"insert into b_depot (id, depotid, s_name, merchant_id, states) values (11, 'A01', '一号店', 1, 1), (12, 'A02', '二号店', 1, 1), (13, 'W01', '总仓', 2, 1), (14, '1001', '补货仓', 2, 1);
              insert into b_clothing (id, clothingid, style_id, j_cost, j_price, styleid) values (101, 'SKU1', 201, 50, 100, 'ST1'), (102, 'SKU2', 202, 60, 120, 'ST2');
              insert into b_style (id, styleid, j_cost, j_price, x_price) values (201, 'ST1', 50, 100, 100), (202, 'ST2', 60, 120, 120);
              insert into b_employe (id, code, name, depot_id) values (31, 'E01', '张三', 11);
              insert into view_skfs values (1, '现金', 1, 1), (2, '储值支付', 1, 0);
              insert into vip_type (id, code, name, states, p1004) values (5, 'GOLD', '金卡', 1, 2);
              insert into vip_cardvip (id, code, viptype_id, vipuser_id) values (72, 'V1', 5, 71);
              insert into vip_user (id, code, vipcode, mobtel, name, depot_id, vipcard_id, viptype_id) values (71, 'V1', 'V1', '138001', '李四', 12, 72, 5);
              insert into vip_account (vipuser_id, balance, waysums, centum, sssums) values (71, 100, 20, 0, 0);");
    }

    /// <summary>The shared-stock messages sent: item, bill, clothing id and quantity.</summary>
    private static string[] Sent()
    {
        // Single on each key throws if a message lacks one of the four parameters or has it twice.
        return ProducterHelper.Messages.Select(m => string.Join(" ", new[] { "itemname", "bill_code", "clothing_id", "nums" }
            .Select(k => m.Params.Parameters.Single(p => p.Key == k).Value))).ToArray();
    }

    /// <summary>Each row's values, separated by spaces.</summary>
    private string[] Rows(string sql, object args = null)
    {
        // Values are joined in the order of the selected columns, so each expected string lists
        // them in the order the query names them.
        return Sql(sql, args).Select(r => string.Join(" ", r.Keys.Select(r.GetString))).ToArray();
    }

    /// <summary>The log rows, once the job's logging threads have written n of them.</summary>
    private string[] Log(int n)
    {
        // Waits up to 100 × 50 ms, five seconds, for at least n rows, then reads whatever is
        // there; a short count shows up as a failed equality rather than as a timeout.
        for (int i = 0; i < 100 && Sql("select * from log_api_invoke_system").Count < n; i++) Thread.Sleep(50);
        return Rows("select type, remark from log_api_invoke_system");
    }

    private CloudDataEntity Routed(string depot, string sellCode, params object[] subs)
    {
        // The order and outstock ids are fixed, so a test that expects success seeds
        // u_orderoutstock with that pair.
        return Call("next.outstockorder.routed.do", new { order_id = "9001", outstockorder_id = "501", deptcode = depot, next_sell_code = sellCode, subs });
    }

    [Fact]
    public void RoutedRecordsTheShipmentAndOccupiesEachLine()
    {
        // The seeded row ties outstock 501 of order 9001 to depot 13, which becomes the head's
        // depot_id, while the routed store A01 becomes setdepot_id.
        Sql("insert into u_orderoutstock values (501, 9001, 13)");
        Assert.True(Routed("A01", "2004#2#377", new { clothingid = "SKU1", nums = 2 }, new { clothingid = "SKU2", nums = 1 }).Success);
        var head = Sql("select * from u_order_online").Single();
        Assert.Equal(new[] { "9001", "13", "11", "2004#2#377", "0" }, new[] { "order_id", "depot_id", "setdepot_id", "next_sell_code", "chk_sure" }.Select(head.GetString));
        Assert.Equal(new[] { "101 2", "102 1" }, Rows("select clothing_id, nums from u_ordersub_online where pid = @id order by clothing_id", head));
        // One occupation message is sent per line, with the next_sell_code as bill_code.
        Assert.Equal(new[] { "NEXT订单-占用 2004#2#377 101 2", "NEXT订单-占用 2004#2#377 102 1" }, Sent());
    }

    [Fact]
    public void RoutedRefusesUnknownStoreMissingCodeNoLinesAndASecondOccupation()
    {
        // The first three refusals throw ResultException: an unknown store, a code that is only
        // whitespace, and no lines.
        Assert.Equal("发货店铺不存在", Assert.Throws<ResultException>(() => Routed("Z99", "S1", new { clothingid = "SKU1", nums = 1 })).Message);
        Assert.Equal("NEXT发货单号不存在", Assert.Throws<ResultException>(() => Routed("A01", " ", new { clothingid = "SKU1", nums = 1 })).Message);
        Assert.Equal("明细不能为空", Assert.Throws<ResultException>(() => Routed("A01", "S1")).Message);
        // An existing occupation of SKU1 under S1 makes the second line a repeat. The call throws
        // a plain Exception and logs one failure. It leaves no head and sends no message, not even
        // for the SKU2 line that comes first.
        Sql("insert into u_orderoutstock values (501, 9001, 13); insert into b_stock_share_records values ('S1', 'NEXT订单-占用', 101)");
        Assert.Equal("同一个订单同一个条码 不允许重复占用！", Assert.Throws<Exception>(() => Routed("A01", "S1", new { clothingid = "SKU2", nums = 1 }, new { clothingid = "SKU1", nums = 1 })).Message);
        Assert.Equal(new[] { "NEXT订单-占用失败 同一个订单同一个条码 不允许重复占用！ S1 101" }, Log(1));
        Assert.Empty(Sql("select * from u_order_online"));
        Assert.Empty(Sent());
    }

    private CloudDataEntity Change(int nums) { return Call("next.order.stockshare.change", new { orderid = "NX1", clothingid = "SKU1", nums }); }

    [Fact]
    public void StockShareOccupiesOnceThenDeductsOnce()
    {
        // A deduction with nothing occupied still returns success and only logs a failure.
        Assert.True(Change(-2).Success);
        Assert.Equal(new[] { "NEXT订单-核减失败 没有占用不允许核减 NX1 101" }, Log(1));
        // The first occupation of 3 succeeds, and a second one for the same order and SKU throws.
        Assert.True(Change(3).Success);
        Assert.Equal("同一个订单同一个条码 不允许重复占用！", Assert.Throws<Exception>(() => Change(3)).Message);
        // The deduction is saved in c_next_stockshare_hjhistory; the next deduction does not throw
        // and is logged as a repeat, which Log(3) waits for.
        Assert.True(Change(-2).Success);
        Assert.Equal(new[] { "NX1 101 -2" }, Rows("select billcode, clothingid, nums from c_next_stockshare_hjhistory"));
        Change(-2);
        Assert.Contains("NEXT订单-核减失败 不允许重复核减 NX1 101", Log(3));
        // Only the two accepted calls produce messages and stock-share records.
        Assert.Equal(new[] { "NEXT订单-占用 NX1 101 3", "NEXT订单-核减 NX1 101 -2" }, Sent());
        // the stock-share service records what each message books
        Assert.Equal(new[] { "NX1 NEXT订单-占用 101", "NX1 NEXT订单-核减 101" }, Rows("select bill_code, itemname, clothing_id from b_stock_share_records"));
    }

    private CloudDataEntity Wholesale(string bill, string employeid = "E01", string mobtel = "138001")
    {
        // nums travel as strings; the two lines hold 3 of SKU1 and 2 of SKU2.
        return Call("next.order.customer.add", new { employeid, mobtel, bill, comment = "批发", subs = new[] { new { clothingid = "SKU1", nums = "3" }, new { clothingid = "SKU2", nums = "2" } } });
    }

    [Fact]
    public void CustomerOrderCreatesTheCustomerOnceAndPricesLinesWithItsDiscount()
    {
        // Only the two rows of code 1000 become brand links of the new customer, the first with
        // selection 0 and the second with 1; the row of code 2000 is not linked.
        Sql("insert into b_looksub (id, code, name) values (6523215999708476972, 1000, '主品牌'), (6523215999708476973, 1000, '副品牌'), (9, 2000, '季节')");
        Assert.True(Wholesale("WB1").Success);
        // The customer is built from the member with mobile 138001 and takes the employee's store
        // 11 and a discount of 1.
        var customer = Sql("select * from h_customer").Single();
        Assert.Equal(new[] { "71", "138001", "1", "11", "31" }, new[] { "vipuser_id", "mobtel", "discount", "depotid", "emp_id" }.Select(customer.GetString));
        Assert.Equal(new[] { "6523215999708476972 0", "6523215999708476973 1" }, Rows("select brand_id, selection from h_customer_brand order by brand_id"));
        // With a discount of 0.855 applied to j_price, SKU1's 100 becomes 85.5, stored as 86, and
        // SKU2's 120 becomes 102.6, stored as 103. The order totals 3×86 + 2×103 = 464 over 5
        // pieces, and the whole amount is credited to employee 31.
        Sql("update h_customer set discount = 0.855");
        Assert.True(Wholesale("WB2").Success);
        // A second order with the same mobile reuses the customer instead of adding one.
        Assert.Single(Sql("select * from h_customer"));
        var order = Sql("select * from u_order where bill = 'WB2'").Single();
        Assert.Equal(new[] { "16", "0", "商城订单", "11", customer.GetString("id"), "31", "1", "5", "464" },
            new[] { "d_type", "states", "selltype", "depot_id", "customer_id", "emp_id", "boxid", "znums", "spsums" }.Select(k => order.GetString(k)));
        Assert.Equal(new[] { "101 3 86", "102 2 103" }, Rows("select clothing_id, nums, s_price from u_ordersub where code = @id order by clothing_id", order));
        Assert.Equal(464m, Sql("select * from u_orderemp where code = @id and emp_id = 31", order).Single().GetDecimal("sums"));
    }

    [Fact]
    public void CustomerOrderRefusals()
    {
        // These refusals come back in MessageInfo without throwing, and an unknown mobile also
        // sets Tag to -1.
        Assert.Equal("NEXT单号不允许为空!", Wholesale("").MessageInfo);
        Assert.Equal("E99:此营业员不存在!", Wholesale("WB1", "E99").MessageInfo);
        var r = Wholesale("WB1", mobtel: "138009");
        Assert.Equal(("138009:此会员手机号不存在!", -1), (r.MessageInfo, r.Tag));
        // A customer with the same mobile but another vipuser_id is refused, and two matching
        // customers are refused as duplicates.
        Sql("insert into h_customer (id, name, mobtel, vipuser_id, states) values (1, '甲', '138001', 99, 1)");
        Assert.Equal("批发客户手机号138001绑定的会员id71不正确，请检查！", Wholesale("WB1").MessageInfo);
        Sql("insert into h_customer (id, name, mobtel, vipuser_id, states) values (2, '乙', '138001', 71, 1), (3, '丙', '138001', 71, 1)");
        Assert.Equal("批发客户资料存在多份，请检查!", Wholesale("WB1").MessageInfo);
        Sql("delete from h_customer where id = 3");
        // Setting P1001045 to a depot code that no depot has produces its own refusal; none of
        // these calls writes an order.
        Host.SystemParams["P1001045"] = "W99";
        Assert.Equal("F100参数P1001045设置的默认补货仓不存在，请检查!", Wholesale("WB1").MessageInfo);
        Assert.Empty(Sql("select * from u_order"));
    }

    private static JObject Sale(string retail, string order = "NX1")
    {
        // The payload nests its lines, payments and employees as JSON strings. Worked: 2×90 + 120
        // = 300 for s_sums and 2×85 + 120 = 290 for fcalcsums, all paid in cash and credited to
        // E01.
        return JObject.FromObject(new
        {
            retail, setdepotid = "A01", setdate = "2024-05-01 10:00:00", s_sums = "300", fcalcsums = "290", selltype = "线上", salestype = "销售", ec_order_code = order, ec_sell_code = "S1",
            retailSubModel = JsonConvert.SerializeObject(new[] { new { clothingid = "SKU1", nums = 2, xprice = 100, sprice = 90, fcalcprice = 85, discount = 0.9 }, new { clothingid = "SKU2", nums = 1, xprice = 120, sprice = 120, fcalcprice = 120, discount = 1.0 } }),
            retailSkfsModel = JsonConvert.SerializeObject(new[] { new { skfs = "现金", sums = 290 } }),
            retailEmployeeModel = JsonConvert.SerializeObject(new[] { new { employeeid = "E01", amount = 290 } })
        });
    }

    private static JObject With(JObject request, object changes)
    {
        // Merge replaces same-named properties, so a test changes one field and keeps the rest
        // valid; the method mutates and returns the same object.
        request.Merge(JObject.FromObject(changes));
        return request;
    }

    [Fact]
    public void RetailSaleBecomesAnApprovedOrderAndAPostedSlip()
    {
        // The existing occupation of SKU1 under NX1 is what the sale deducts.
        Sql("insert into b_stock_share_records values ('NX1', 'NEXT订单-占用', 101)");
        var r = Call("next.retail.add.retail", With(Sale("RE1"), new { ucodelist = JsonConvert.SerializeObject(new[] { new { tmid = "T1", clothingid = "SKU1" } }) }));
        Assert.Equal((true, "销售单生成成功!"), (r.Success, r.MessageInfo));
        var order = Sql("select * from u_order").Single();
        // The order at store 11 keeps the payload's totals: 3 pieces, 300 and 290.
        Assert.Equal(new[] { "RE1", "1", "1", "11", "3", "300", "290", "290" }, new[] { "bill", "states", "check_states", "depot_id", "znums", "spsums", "ssums", "fcalcsums" }.Select(k => order.GetString(k)));
        var slip = Sql("select * from u_retail").Single();
        // The result's Data is the slip's code.
        Assert.Equal((string)Data(r), slip.GetString("code"));
        // The slip points at the order through pid; xpsums 320 is the list value 2×100 + 120.
        Assert.Equal(new[] { order.GetString("id"), "RE1", "2", "1", "3", "300", "320", "290", "290" },
            new[] { "pid", "bill", "states", "sure", "znums", "spsums", "xpsums", "ssums", "fcalcsums" }.Select(k => slip.GetString(k)));
        // Each line's fcalcsums is fcalcprice times quantity, so 2×85 = 170, and its style lines
        // are numbered L00001 and L00002.
        Assert.Equal(new[] { "101 2 170 L00001", "102 1 120 L00002" }, Rows(@"select s.clothing_id, s.nums, s.fcalcsums, t.code
            from u_retailsub s join u_retailstyle t on t.id = s.retailstyle_id where s.code = @id order by t.code", slip));
        Assert.Equal(new[] { "1 290" }, Rows("select skfs_id, sums from u_retailskfs where pid = @id", slip));
        Assert.Equal(new[] { "31 290" }, Rows("select emp_id, sums from u_retailemp where pid = @id", slip));
        // Both lines are deducted and saved to history, including SKU2, which has no seeded
        // occupation record.
        Assert.Equal(new[] { "NEXT订单-核减 NX1 101 -2", "NEXT订单-核减 NX1 102 -1" }, Sent());
        Assert.Equal(2, Sql("select * from c_next_stockshare_hjhistory where billcode = 'NX1'").Count);
        // The ucodelist entry is stored against the slip's id.
        Assert.Equal(new[] { slip.GetString("id") + " T1 101" }, Rows("select code, tmid, clothing_id from tm_formlist"));
    }

    [Fact]
    public void RetailRefusalsAndRepeats()
    {
        // A date one hour ahead is refused with a message, yet repeating bill RF1 straight away
        // throws the wait-ten-seconds error, so every later case uses a bill of its own.
        Assert.Equal("setdate单据日期不能大于当前时间!", Call("next.retail.add.retail", With(Sale("RF1"), new { setdate = DateTime.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss") })).MessageInfo);
        Assert.Equal("RE单已经在处理，请10秒后重试！", Assert.Throws<ResultException>(() => Call("next.retail.add.retail", Sale("RF1"))).Message);
        // An unknown employee, payment method, SKU or store each comes back as a message naming
        // the value; a stored-value payment without vip_sign is refused as well.
        Assert.Equal("E99:此营业员不存在!", Call("next.retail.add.retail", With(Sale("RF2"), new { retailEmployeeModel = "[{\"employeeid\":\"E99\",\"amount\":1}]" })).MessageInfo);
        Assert.Equal("刷卡:此收款方式不存在!", Call("next.retail.add.retail", With(Sale("RF3"), new { retailSkfsModel = "[{\"skfs\":\"刷卡\",\"sums\":1}]" })).MessageInfo);
        Assert.Equal("SKU9:此商品不存在!", Call("next.retail.add.retail", With(Sale("RF4"), new { retailSubModel = "[{\"clothingid\":\"SKU9\",\"nums\":1,\"xprice\":1,\"sprice\":1,\"fcalcprice\":1,\"discount\":1}]" })).MessageInfo);
        Assert.Equal("销售店铺不存在,请核查!Z99", Call("next.retail.add.retail", With(Sale("RF5"), new { setdepotid = "Z99" })).MessageInfo);
        Assert.Equal("[vip_sign]校验是否传VIP参数未传，系统不获取VIP信息，但订单收款方式[储值支付]需要校验VIP的对应储值余额,请检查参数有效性!",
            Call("next.retail.add.retail", With(Sale("RF6"), new { retailSkfsModel = "[{\"skfs\":\"储值支付\",\"sums\":10}]" })).MessageInfo);
        // None of the refused sales wrote an order.
        Assert.Empty(Sql("select * from u_order"));
        // A bill that already has an order or a slip returns a message; for an existing order
        // Success is still true.
        Sql("insert into u_order (id, bill) values (1, 'RF7'); insert into u_retail (id, bill) values (2, 'RF8')");
        var r = Call("next.retail.add.retail", Sale("RF7"));
        Assert.Equal((true, "RF7此单已生成订单!"), (r.Success, r.MessageInfo));
        Assert.Equal("RF8此单已生成销售单!", Call("next.retail.add.retail", Sale("RF8")).MessageInfo);
    }

    [Fact]
    public void SalePlaceDecidesTheTransfer()
    {
        // With P1001038 set to 订单店铺, order_depotid picks the receiving store. A02 shares merchant
        // 1 with the selling store A01, so a u_move from 11 to 12 is written and the slip belongs
        // to 12.
        Host.SystemParams["P1001038"] = "订单店铺";
        Assert.True(Call("next.retail.add.retail", With(Sale("RP1"), new { order_depotid = "A02" })).Success);
        var move = Sql("select * from u_move").Single();
        Assert.Equal(new[] { "RP1", "3", "12", "11", "3", "300" }, new[] { "bill", "states", "depot_id", "setdepot_id", "znums", "spsums" }.Select(k => move.GetString(k)));
        Assert.Equal(2, Sql("select * from u_movesub s join u_movestyle t on t.id = s.movestyle_id where s.code = @id", move).Count);
        Assert.Equal("12", Sql("select depot_id from u_retail").Single().GetString("depot_id"));
        // W01 belongs to merchant 2, so the same setting writes a u_msell across merchants 1 and 2
        // instead.
        Assert.True(Call("next.retail.add.retail", With(Sale("RP2", "NX2"), new { order_depotid = "W01" })).Success);
        var msell = Sql("select * from u_msell").Single();
        Assert.Equal(new[] { "RP2", "3", "13", "11", "2", "1", "3" }, new[] { "bill", "states", "depot_id", "setdepot_id", "merchant_id", "setmerchant_id", "znums" }.Select(k => msell.GetString(k)));
        // With 会员所属门店, the member's store 12 is the target; with no member and no order depot, the
        // sale is refused.
        Host.SystemParams["P1001038"] = "会员所属门店";
        Assert.True(Call("next.retail.add.retail", With(Sale("RP3", "NX3"), new { vip_sign = "1", vipcode = "V1" })).Success);
        Assert.Equal(new[] { "12 11" }, Rows("select depot_id, setdepot_id from u_move where bill = 'RP3'"));
        Assert.Equal("销售店铺不存在,请核查!", Call("next.retail.add.retail", Sale("RP4", "NX4")).MessageInfo);
        // without a sales type the sale is an ordinary one
        Host.SystemParams["P1001038"] = "订单店铺";
        var plain = With(Sale("RP5", "NX5"), new { order_depotid = "A02" });
        // Removing salestype still produces the transfer to A02.
        plain.Remove("salestype");
        Assert.True(Call("next.retail.add.retail", plain).Success);
        Assert.Equal(new[] { "12 11" }, Rows("select depot_id, setdepot_id from u_move where bill = 'RP5'"));
    }

    [Fact]
    public void MemberSalePaysWithStoredValueAndEarnsPoints()
    {
        // Cash of 240 plus stored value of 50 pays the 290.
        var member = new { vip_sign = "1", vipcode = "V1", retailSkfsModel = "[{\"skfs\":\"现金\",\"sums\":240},{\"skfs\":\"储值支付\",\"sums\":50}]" };
        Assert.True(Call("next.retail.add.retail", With(Sale("RM1"), member)).Success);
        var account = Sql("select * from vip_account").Single();
        // The balance falls from 100 to 50, waysums stays 20, points come to 580 (twice the 290
        // paid), and sssums records 290. One record carries the points under formtype 0 and
        // another the -50 under formtype 12.
        Assert.Equal(new[] { "50", "20", "580", "290" }, new[] { "balance", "waysums", "centum", "sssums" }.Select(k => account.GetString(k)));
        Assert.Equal(new[] { "0 580 0", "12 0 -50" }, Rows("select formtype, centum, balance from vip_account_records order by formtype"));
        // the refused sale deducts none of its occupied stock
        Sql("insert into b_stock_share_records values ('NX5', 'NEXT订单-占用', 101)");
        // Paying 60 from a balance of 50 is refused before any order is written or any of NX5's
        // occupation is deducted.
        Assert.Equal("使用储值不能大于储值余额", Call("next.retail.add.retail", With(Sale("RM2", "NX5"), new { vip_sign = "1", vipcode = "V1", retailSkfsModel = "[{\"skfs\":\"储值支付\",\"sums\":60}]" })).MessageInfo);
        Assert.Empty(Sql("select * from u_order where bill = 'RM2'"));
        Assert.DoesNotContain(Sent(), m => m.Contains("NX5"));
        // An unknown vipcode sets Tag to -1 as well as the message.
        var r = Call("next.retail.add.retail", With(Sale("RM3"), new { vip_sign = "1", vipcode = "V9" }));
        Assert.Equal(("会员手机号码或VIP卡号不存在,请核查!", -1), (r.MessageInfo, r.Tag));
    }

    [Fact]
    public void OnlineTopUpReversalIsWrittenOffBySale()
    {
        // A top-up row of -30 with selltype 线上充值 is tied to order NX1 through set_text.
        Sql("insert into vip_balance (id, code, typeid, selltype, set_text, zsums, wsums) values (901, 'B1', 1, '线上充值', 'NX1', -30, 0)");
        // The sale of order NX1 writes it off with a record of +30 that has chksure and usesure
        // set. This raises the balance from 100 to 130 and adds a formtype 11 account record for
        // that row.
        Assert.True(Call("next.retail.add.retail", With(Sale("RT1"), new { vip_sign = "1", vipcode = "V1" })).Success);
        var record = Sql("select * from vip_balance where id <> 901").Single();
        Assert.Equal(new[] { "1", "NX1", "30", "1", "1" }, new[] { "typeid", "bill_code", "zsums", "chksure", "usesure" }.Select(k => record.GetString(k)));
        Assert.Equal("130", Sql("select balance from vip_account").Single().GetString("balance"));
        Assert.Single(Sql("select * from vip_account_records where formtype = 11 and balance = 30 and bill_id = @id", record));
    }
}
