/*
 * Tests the endpoints that turn a store order into documents: next.sell.add.sellpick writes an
 * order, an allocation and a delivery with a pick record, next.sell.cancel.sellpickremove undoes
 * that delivery, and next.retail.add.indent writes a confirmed indent from the same request shape.
 * Every test starts from the constructor's store, warehouse and two SKUs and builds its requests
 * with Order and TwoLines. Each test checks the returned message and the rows left behind,
 * including that refused requests leave u_order empty.
 */
using System;
using Cloud.Public;
using Newtonsoft.Json;
using Xunit;

public class SellPickIndentTests : JobTest
{
    /// <summary>
    /// Store A01 (id 11, type 1) and warehouse W01 (id 21, type 3) have different merchant ids, 501
    /// and 502, so a test can tell which depot a document's merchant comes from; SKU 1001 also
    /// carries the old code OLD1.
    /// </summary>
    public SellPickIndentTests()
    {
        Sql(@"insert into view_dptype values (1, '直营店'), (3, '总仓');
              insert into b_depot (id, depotid, s_name, d_type, merchant_id, states) values (11, 'A01', '一号店', 1, 501, 1), (21, 'W01', '总仓', 3, 502, 1);
              insert into b_style (id, styleid, s_name, j_cost, j_price, x_price) values (101, 'S01', '衬衫', 50, 199, 159), (102, 'S02', '裤子', 80, 299, 259);
              insert into b_clothing (id, clothingid, oldclothing, style_id, color_id, size_id, j_cost, j_price, styleid) values
                (1001, 'S01-R-M', 'OLD1', 101, 1, 1, 50, 199, 'S01'), (2001, 'S02-B-M', null, 102, 2, 1, 80, 299, 'S02')");
    }

    /// <summary>
    /// The defaults form a valid request that ships from warehouse W01 to store A01 with a past
    /// date, so each refusal test overrides one argument. The lines are sent as a JSON string in
    /// retailSubModel.
    /// </summary>
    private static object Order(string retail, object lines, int dtype = 1, string setdepotid = "W01", string depotid = "A01", string setdate = "2024-05-01 10:00:00")
    {
        return new { retail, dtype, setdepotid, depotid, setdate, retailSubModel = JsonConvert.SerializeObject(lines) };
    }

    /// <summary>
    /// Totals the assertions rely on: quantity 2 + 1 = 3, sale amount 2 × 143 + 1 × 259 = 545, S01
    /// computed amount 2 × 140 = 280, cost 2 × 50 + 1 × 80 = 180.
    /// </summary>
    private static readonly object[] TwoLines =
    {
        new { clothingid = "S01-R-M", nums = 2, xprice = 159, sprice = 143, jprice = 199, discount = 0.9, fcalcprice = 140 },
        new { clothingid = "S02-B-M", nums = 1, xprice = 259, sprice = 259, jprice = 299, discount = 1, fcalcprice = 250 },
    };

    private DbObject Row(string sql) { return Sql(sql)[0]; }

    [Fact]
    public void SellPickMakesOrderAllocationAndPendingPickDelivery()
    {
        // r.Data holds the new delivery code as a JSON string, so it is deserialized before it is
        // compared with u_sell.code.
        var r = Call("next.sell.add.sellpick", Order("N001", TwoLines));
        Assert.Equal("配货发货单生成成功!", r.MessageInfo);
        var sell = Row("select * from u_sell");
        Assert.Equal(JsonConvert.DeserializeObject<string>(r.Data), sell.GetString("code"));
        var quota = Row("select * from u_quota");
        // The allocation is created already checked and confirmed, while the delivery stays
        // unchecked (chk_sure 0) and is linked back to it through cz_id.
        Assert.Equal("N001:7:1:1", quota["bill"] + ":" + quota["d_type"] + ":" + quota["chk_sure"] + ":" + quota["sure"]);
        Assert.Equal("N001:7:0:3:545:True", sell["bill"] + ":" + sell["d_type"] + ":" + sell["chk_sure"] + ":" + sell["znums"] + ":" + sell["spsums"] + ":" + sell["autoprint"]);
        Assert.Equal(quota["id"], sell["cz_id"]);
        var line = Row("select fcalcprice, fcalcsums from u_ordersub where clothing_id = 1001");
        Assert.Equal("140:280", line["fcalcprice"] + ":" + line["fcalcsums"]);
        Assert.Equal(2L, Row("select count(*) as n from u_sellsub where code = " + sell["id"])["n"]);
        // A new pick record is in state 0; the cancel tests treat a non-zero state as already
        // picked.
        Assert.Equal(0, Row("select states from u_sellpick where code = " + sell["id"]).GetInt32("states"));
        Assert.Equal(1L, Row("select count(*) as n from u_form_ref where code = " + quota["id"] + " and reftype = 1013 and dtype = 1012")["n"]);
        // A second request with the same retail number is refused before anything is written.
        Assert.Equal("N001此单已生成订单!", Call("next.sell.add.sellpick", Order("N001", TwoLines)).MessageInfo);
    }

    [Fact]
    public void PendingPickOnlySkipsTheAllocation()
    {
        // With these extra CallWith arguments the delivery is written directly under the order's
        // id, without an allocation or a u_form_ref row, and the success message differs.
        var r = CallWith("P1001021", "仅待捡货发货单", "next.sell.add.sellpick", Order("N002", TwoLines));
        Assert.Equal("发货单生成成功!", r.MessageInfo);
        Assert.Equal(Row("select id from u_order")["id"], Row("select id from u_sell")["id"]);
        Assert.Empty(Sql("select * from u_quota"));
        Assert.Empty(Sql("select * from u_form_ref"));
    }

    [Fact]
    public void SellPickRefusesBeforeWriting()
    {
        var line = new[] { new { clothingid = "S01-R-M", nums = 1 } };
        // A01 is a store (type 1), so it cannot be the shipping depot.
        Assert.Equal("发货地不能为店铺！", Call("next.sell.add.sellpick", Order("N003", line, setdepotid: "A01")).MessageInfo);
        Assert.Equal("订单所属店铺不存在,请核查!", Call("next.sell.add.sellpick", Order("N003", line, depotid: "A09")).MessageInfo);
        Assert.Equal("setdate单据日期不能大于当前时间!", Call("next.sell.add.sellpick", Order("N003", line, setdate: "2099-01-01")).MessageInfo);
        Assert.Equal("XX:此商品不存在!", Call("next.sell.add.sellpick", Order("N003", new[] { new { clothingid = "XX", nums = 1 } })).MessageInfo);
        // A missing required line field is thrown as an exception rather than returned as a
        // message.
        Assert.Equal("参数nums为必填项", Assert.ThrowsAny<Exception>(() => Call("next.sell.add.sellpick", Order("N003", new[] { new { clothingid = "XX" } }))).Message);
        Assert.Empty(Sql("select * from u_order"));
    }

    [Fact]
    public void LineByOldCodeRollsTheOrderBack()
    {
        // OLD1 is the old code of SKU 1001; recording the line fails and the whole order is rolled
        // back.
        var r = Call("next.sell.add.sellpick", Order("N004", new[] { new { clothingid = "OLD1", nums = 1, fcalcprice = 10 } }));
        Assert.Equal("订单明细SKU：OLD1记录失败!", r.MessageInfo);
        Assert.Empty(Sql("select * from u_order"));
    }

    [Fact]
    public void CancelRemovesTheDeliveryAndClosesItsAllocation()
    {
        Call("next.sell.add.sellpick", Order("N005", TwoLines));
        // Cancelling deletes the delivery and everything attached to it, but only marks the
        // allocation with ov_sure, and logs the retail number as bill in stub_log2.
        var r = Call("next.sell.cancel.sellpickremove", new { retail = "N005" });
        Assert.Equal("订单发货取消成功!", r.MessageInfo);
        foreach (var table in new[] { "u_sell", "u_sellsub", "u_sellstyle", "u_sellpick", "u_form_ref" })
            Assert.Empty(Sql("select * from " + table));
        Assert.Equal(1, Row("select ov_sure from u_quota").GetInt32("ov_sure"));
        Assert.Equal("N005", JsonConvert.DeserializeObject<DbObject>(Row("select json from stub_log2").GetString("json")).GetString("bill"));
        Assert.Equal("订单发货取消失败,单据不存在或单据状态已变更!", Call("next.sell.cancel.sellpickremove", new { retail = "N005" }).MessageInfo);
    }

    [Fact]
    public void CancelRefusesPickedOrShippedDelivery()
    {
        CallWith("P1001021", "仅待捡货发货单", "next.sell.add.sellpick", Order("N006", TwoLines));
        Sql("update u_sellpick set states = 1");
        Assert.Equal("N006此单已拣货，不能删除!", Call("next.sell.cancel.sellpickremove", new { retail = "N006" }).MessageInfo);
        // The pick state is still 1 here, yet the shipped message is returned, so the shipped
        // check runs before the picked one.
        Sql("update u_sell set chk_sure = 1");
        Assert.Equal("N006此单已发货，不能删除!", Call("next.sell.cancel.sellpickremove", new { retail = "N006" }).MessageInfo);
        Assert.Single(Sql("select * from u_sell"));
    }

    [Fact]
    public void IndentIsMadeCheckedAndConfirmedWithOneLinePerOrderLine()
    {
        // Totals 3, 545 and 180 follow from TwoLines. setdepot_id ends up as store 11 and depot_id
        // as warehouse 21, and merchant 502 is the warehouse's.
        var r = Call("next.retail.add.indent", Order("N010", TwoLines, dtype: 2));
        Assert.Equal("订货单生成成功!", r.MessageInfo);
        var indent = Row("select * from u_indent");
        Assert.Equal(JsonConvert.DeserializeObject<string>(r.Data), indent.GetString("code"));
        Assert.Equal("N010:2:11:21:502:3:545:180:1:1", indent["bill"] + ":" + indent["dtype"] + ":" + indent["setdepot_id"] + ":" + indent["depot_id"]
            + ":" + indent["merchant_id"] + ":" + indent["znums"] + ":" + indent["spsums"] + ":" + indent["jcsums"] + ":" + indent["chk_sure"] + ":" + indent["sure"]);
        Assert.Equal("1001:2,2001:1", Row("select group_concat(clothing_id || ':' || nums) as v from (select * from u_indentsub order by clothing_id)")["v"]);
        Assert.Equal("L00001:101,L00002:102", Row("select group_concat(styleno || ':' || style_id) as v from (select * from u_indentstyle order by styleno)")["v"]);
        // The duplicate check keys on the retail number alone; this call uses the default dtype 1.
        Assert.Equal("N010此单已生成订单!", Call("next.retail.add.indent", Order("N010", TwoLines)).MessageInfo);
    }

    [Fact]
    public void IndentRefusesBeforeWriting()
    {
        Assert.Equal("dtype订单类型无效,请在0-4之间!", Call("next.retail.add.indent", Order("N011", TwoLines, dtype: 5)).MessageInfo);
        Assert.Equal("订单发货仓库不存在,请核查!", Call("next.retail.add.indent", Order("N011", TwoLines, setdepotid: "W09")).MessageInfo);
        // Unlike sellpick, the indent needs jprice on every line.
        Assert.Equal("参数jprice为必填项", Assert.ThrowsAny<Exception>(() => Call("next.retail.add.indent", Order("N011", new[] { new { clothingid = "S01-R-M", nums = 1, xprice = 1, sprice = 1, discount = 1 } }))).Message);
        Assert.Empty(Sql("select * from u_order"));
    }
}
