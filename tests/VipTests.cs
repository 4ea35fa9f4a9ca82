/*
 * Tests the member endpoints: card types, registration, editing, card-type change, lookup, paging,
 * the points, purchase and stored-value histories, points and balance changes, and publishing
 * members to a message queue. The constructor gives two stores, a guide at store 11, an active
 * GOLD type, an active SILVER type, an inactive OLD type, and two members with cards. History adds
 * the rows that only the history tests read, so the other tests run on the base data. Most lookups
 * accept either the card code or the mobile number in vipcode.
 */
using System;
using System.Linq;
using System.Threading;
using Cloud.Public.BusinessLogic.RabbitMQ;
using Xunit;

public class VipTests : JobTest
{
    public VipTests()
    {
        // Store 12 (W01) is the one registration falls back to when no store is given, and the
        // store-fallback test deletes it to force a failure.
        Sql(@"insert into b_depot (id, depotid, s_name, d_type, states) values (11, 'A01', '一号店', 1, 1), (12, 'W01', '微商城', 1, 1);
              insert into b_employe (id, code, name, depot_id, states) values (21, 'E01', '张导购', 11, 1);
              insert into vip_type (id, code, name, states, p1001, p1004) values (31, 'GOLD', '金卡', 1, 0.9, 2), (32, 'SILVER', '银卡', 1, 0.95, null), (33, 'OLD', '旧卡', 0, 1, 1);
              insert into vip_user (id, code, vipcode, mobtel, name, depot_id, vipcard_id, viptype_id, states, st_address) values
                (41, 'M1', 'V001', '138001', '李四', 11, 42, 31, 1, '杭州'), (43, 'M2', 'V002', '138002', '王五', 12, 44, 32, 1, null);
              insert into vip_cardvip (id, code, viptype_id, vipuser_id) values (42, 'V001', 31, 41), (44, 'V002', 32, 43);");
    }

    [Fact]
    public void CardTypesListOnlyActiveTypes()
    {
        // OLD has states 0 and is left out.
        var r = Call("next.vip.item.cardtype", new { });
        Assert.Equal(new[] { "GOLD", "SILVER" }, Data(r).Select(x => (string)x["viptypeid"]));
        // The second row is SILVER, whose p1004 is null in the fixture.
        Assert.Equal(1m, (decimal)Data(r)[1]["VipCentum"]);
    }

    [Fact]
    public void RegisterWritesMemberAndCardAndReturnsTheMember()
    {
        // No depotid is sent, so the member lands in W01, store 12. expvip_code is given as a
        // mobile number and returned as card V001.
        var r = Call("next.vip.add.vipadd", new { vipcode = "V009", mobtel = "138009", viptypeid = "GOLD", vipname = "赵六", employeeid = "E01", expvip_code = "138001", vipbirth = "1990-05-01" });
        Assert.True(r.Success);
        var m = Data(r);
        Assert.Equal(new[] { "V009", "138009", "赵六", "GOLD", "W01", "E01", "V001", "1990-05-01" },
            new[] { "vipcode", "mobtel", "vipname", "viptypeid", "depotid", "tz_id", "expvip_code", "vipbirth" }.Select(k => (string)m[k]));
        var card = Sql("select * from vip_cardvip where code = 'V009'").Single();
        Assert.Equal((long)m["id"], card.GetInt64("vipuser_id"));
        // The new card copies p1001 0.9 from the GOLD type.
        Assert.Equal(0.9m, card.GetDecimal("p1001"));
        // depotid here is a store name and cr_depotid a store code. The member's depotid comes
        // back as A01, and vipname defaults to 未知 when it is absent.
        m = Data(Call("next.vip.add.vipadd", new { vipcode = "V010", mobtel = "138010", viptypeid = "SILVER", depotid = "一号店", cr_depotid = "A01", cr_guideno = "E01" }));
        Assert.Equal(("A01", "未知"), ((string)m["depotid"], (string)m["vipname"]));
        // register_depotid stores the id (11) of the store given by cr_depotid A01.
        Assert.Equal(11, Sql("select register_depotid from vip_user where vipcode = 'V010'").Single().GetInt32("register_depotid"));
    }

    [Fact]
    public void RegisterRejectsDuplicatesUnknownTypeGuideAndStore()
    {
        Assert.Equal("此会员手机号码已经存在！", Call("next.vip.add.vipadd", new { vipcode = "V099", mobtel = "138002", viptypeid = "GOLD" }).MessageInfo);
        // The card row alone is enough to make V050 a duplicate, even with no member behind it.
        Sql("insert into vip_cardvip (id, code) values (45, 'V050')");
        Assert.Equal("此会员VIP卡档案已经存在！", Call("next.vip.add.vipadd", new { vipcode = "V050", mobtel = "138099", viptypeid = "GOLD" }).MessageInfo);
        Assert.Equal("卡类型档案不存在,请核查!", Call("next.vip.add.vipadd", new { vipcode = "V009", mobtel = "138009", viptypeid = "NONE" }).MessageInfo);
        Assert.Equal("导购不存在,请核查!", Call("next.vip.add.vipadd", new { vipcode = "V009", mobtel = "138009", viptypeid = "GOLD", employeeid = "E99" }).MessageInfo);
        // With the fallback store 12 deleted and Z99 unknown, registration has no store to use and
        // is refused.
        Sql("delete from b_depot where id = 12");
        Assert.StartsWith("线上会员未指定所属店铺", Call("next.vip.add.vipadd", new { vipcode = "V009", mobtel = "138009", viptypeid = "GOLD", depotid = "Z99" }).MessageInfo);
        // A missing required field is thrown, not returned, and no refusal adds a member.
        Assert.Equal("参数mobtel为必填项!", Assert.Throws<Exception>(() => Call("next.vip.add.vipadd", new { vipcode = "V009", viptypeid = "GOLD" })).Message);
        Assert.Equal(2, Sql("select * from vip_user").Count);
    }

    [Fact]
    public void EditChangesOnlyTheFieldsSent()
    {
        // The guide code E01 is stored as employe_id 21. st_address and mobtel keep their old
        // values because they were not sent, and update_name records the caller.
        Assert.True(Call("next.vip.edit.vipedit", new { vipcode = "138001", vipname = "李四四", guideno = "E01", st_sex = "女" }).Success);
        var u = Sql("select * from vip_user where id = 41").Single();
        Assert.Equal(new[] { "李四四", "女", "杭州", "138001", "21", "admin" }, new[] { "name", "st_sex", "st_address", "mobtel", "employe_id", "update_name" }.Select(u.GetString));
        var r = Call("next.vip.edit.vipedit", new { vipcode = "V404", vipname = "x" });
        // An unknown member on edit returns Tag -1 with a card-number message.
        Assert.Equal((-1, "会员VIP卡号不存在,请核查!"), (r.Tag, r.MessageInfo));
    }

    [Fact]
    public void CardTypeChangeMovesMemberAndCards()
    {
        // The type change updates both the member and the card; the card takes GOLD's p1001 0.9.
        Assert.True(Call("next.vip.edit.vipcardtype", new { vipcode = "V002", viptypeid = "GOLD" }).Success);
        Assert.Equal(31, Sql("select viptype_id from vip_user where id = 43").Single().GetInt32("viptype_id"));
        Assert.Equal(0.9m, Sql("select p1001 from vip_cardvip where id = 44").Single().GetDecimal("p1001"));
        Assert.Equal("卡类型档案不存在,请核查!", Call("next.vip.edit.vipcardtype", new { vipcode = "V002", viptypeid = "NONE" }).MessageInfo);
        Assert.Equal("会员手机号码或VIP卡号不存在,请核查!", Call("next.vip.edit.vipcardtype", new { vipcode = "V404", viptypeid = "GOLD" }).MessageInfo);
    }

    [Fact]
    public void OneMemberByCardOrMobile()
    {
        Assert.Equal("V002", (string)Data(Call("next.vip.get.vipsingle", new { vipcode = "138002" }))["vipcode"]);
        // vipcentum comes from vip_account; 120 is the centum inserted here.
        Sql("insert into vip_account (vipuser_id, centum, balance) values (41, 120, 50)");
        Assert.Equal(120m, (decimal)Data(Call("next.vip.get.vipsingle", new { vipcode = "V001" }))["vipcentum"]);
        var r = Call("next.vip.get.vipsingle", new { vipcode = "V404" });
        // An unknown member returns Tag -1 and Success false.
        Assert.Equal((-1, false), (r.Tag, r.Success));
    }

    [Fact]
    public void PageOfActiveMembersSinceTsp()
    {
        // Member 45 is inactive, so only two members count. PageSize 1 then returns V001 as the
        // first of them.
        Sql("insert into vip_user (id, vipcode, vipcard_id, states) values (45, 'V003', 42, 0)");
        var r = Call("next.vip.page.get", new { PageIndex = 1, PageSize = 1 });
        Assert.Equal((2, "V001"), (r.RecordCount, (string)Data(r).Single()["vipcode"]));
        // Changing V002 updates its tsp; passing the tsp of the second row of an unfiltered page
        // returns only V002.
        Sql("update vip_user set comment = 'x' where id = 43");
        long tsp = (long)Data(Call("next.vip.page.get", new { PageIndex = 1 }))[1]["tsp"];
        Assert.Equal(new[] { "V002" }, Data(Call("next.vip.page.get", new { PageIndex = 1, tsp })).Select(x => (string)x["vipcode"]));
    }

    /// <summary>
    /// Records use formtype 0 for retail points, 1 for points changes, 10 for top-ups and 12 for
    /// spending. Retail R002 has d_type 11 and R003 is unconfirmed. J002 and B002 carry the
    /// interface's own selltype values. The history tests show which of these rows each history
    /// leaves out.
    /// </summary>
    private void History()
    {
        Sql(@"insert into b_style (id, styleid) values (51, 'S01'); insert into b_color (id, colorid) values (52, 'C01'); insert into b_size (id, sizeid) values (53, 'M');
              insert into b_clothing (id, clothingid, style_id, color_id, size_id) values (54, 'S01C01M', 51, 52, 53);
              insert into u_retail (id, code, d_type, depot_id, vipuser_id, comment, sure, sure_date) values (61, 'R001', 0, 11, 41, '门店消费', 1, '2024-03-05 10:00'), (62, 'R002', 11, 11, 41, '内部', 1, '2024-03-06 10:00'), (63, 'R003', 0, 11, 41, null, 0, null);
              insert into u_retailsub (id, code, clothing_id, nums, s_price, fcalcprice) values (71, 61, 54, 2, 99.5, 90), (72, 62, 54, 1, 50, 50);
              insert into vip_jfchange (id, code, selltype, comment) values (81, 'J001', '门店', '手工'), (82, 'J002', 'next接口', null);
              insert into vip_balance (id, code, selltype) values (91, 'B001', '门店充值'), (92, 'B002', '线上充值');
              insert into vip_account_records (vipuser_id, sure_date, formtype, centum, balance, waysums, bill_id) values (41, '2024-03-05 10:00', 0, 199, 0, 0, 61), (41, '2024-03-06 10:00', 0, 50, 0, 0, 62),
                (41, '2024-03-07 10:00', 1, 30, 0, 0, 81), (41, '2024-03-07 11:00', 1, 5, 0, 0, 82), (43, '2024-03-07 12:00', 1, 8, 0, 0, 81),
                (41, '2024-03-08 10:00', 10, 0, 300, 30, 91), (41, '2024-03-08 11:00', 10, 0, 100, 0, 92), (41, '2024-03-09 10:00', 12, 0, -99.5, 0, 61)");
    }

    [Fact]
    public void PointsHistoryOfOneMemberOrOfAllInADateRange()
    {
        History();
        var r = Call("next.vipcentum.page.get", new { PageIndex = 1, vipcode = "V001" });
        // Only J001 and R001 remain: R002's d_type 11 record and J002, the interface's own change,
        // are dropped. Rows come newest first.
        Assert.Equal(new[] { "J001:1:手工", "R001:0:门店消费" }, Data(r).Select(x => x["jfid"] + ":" + x["formtype"] + ":" + x["comment"]));
        // With a date range, rows of every member come back despite vipcode V001. On 2024-03-07,
        // V002's 12:00 row comes before V001's 10:00 row, and J002 is still dropped.
        Assert.Equal(new[] { "V002", "V001" }, Data(Call("next.vipcentum.page.get", new { PageIndex = 1, vipcode = "V001", beg_date = "2024-03-07", end_date = "2024-03-07" })).Select(x => (string)x["vipcode"]));
    }

    [Fact]
    public void PurchaseHistoryWithLines()
    {
        History();
        var row = Data(Call("next.vipretail.page.get", new { PageIndex = 1, vipcode = "138001" })).Single();
        // R002 (d_type 11) and R003 (unconfirmed) are left out, so only R001 remains. Its spsums
        // 199 = 2 × 99.5 from its single line.
        Assert.Equal(("R001", 199m, "A01"), ((string)row["retailid"], (decimal)row["spsums"], (string)row["depotid"]));
        // subs is a JSON array string of the document's lines.
        var line = Newtonsoft.Json.Linq.JArray.Parse((string)row["subs"]).Single();
        Assert.Equal("S01C01M S01 C01 M 2", string.Join(" ", new[] { "clothingid", "styleid", "colorid", "sizeid", "nums" }.Select(k => (string)line[k])));
    }

    [Fact]
    public void StoredValueHistoryLeavesOutOnlineTopUps()
    {
        History();
        var r = Data(Call("next.vipbalance.page.get", new { PageIndex = 1, vipcode = "V001" }));
        // B002, the online top-up, is dropped. Rows come newest first: the 03-09 spending of
        // -99.50 against R001, then the 03-08 top-up B001. Balances are formatted with two
        // decimals.
        Assert.Equal(new[] { "消费 -99.50 R001 A01", "充值 300.00 B001 A01" }, r.Select(x => x["sure_type"] + " " + x["balance"] + " " + x["bill_code"] + " " + x["depotid"]));
    }

    [Fact]
    public void PointsChangeIsConfirmedOnTheAccount()
    {
        var r = Call("next.vipcentum.edit.centum", new { vipcode = "V001", centum = 150, orderid = "NX-1", comment = "活动" });
        // Here vipcode is a mobile number. The two changes net 150 - 50 = 100 on an account that
        // had no row before.
        Call("next.vipcentum.edit.centum", new { vipcode = "138001", centum = -50 });
        var doc = Sql("select * from vip_jfchange").First();
        // Data carries the new change document's code as jfid.
        Assert.Equal("{\"jfid\":\"" + doc.GetString("code") + "\"}", r.Data);
        // orderid is stored as set_text and the selltype marks the interface as the source.
        Assert.Equal(new[] { "NX-1", "next接口", "活动" }, new[] { "set_text", "selltype", "comment" }.Select(doc.GetString));
        Assert.Equal(100m, Sql("select centum from vip_account where vipuser_id = 41").Single().GetDecimal("centum"));
        // Each change adds its own formtype 1 record.
        Assert.Equal(new[] { 150m, -50m }, Sql("select centum from vip_account_records where formtype = 1 order by centum desc").Select(x => x.GetDecimal("centum")));
        Assert.Equal("会员手机号码或VIP卡号不存在,请核查!", Call("next.vipcentum.edit.centum", new { vipcode = "V404", centum = 5 }).MessageInfo);
        Assert.Equal("参数centum为必填项!", Assert.Throws<Exception>(() => Call("next.vipcentum.edit.centum", new { vipcode = "V001" })).Message);
    }

    [Fact]
    public void TopUpAndReversalMoveTheBalance()
    {
        var r = Data(Call("next.vipbalance.add.balance", new { vipcode = "V001", depotid = "A01", balance = 200, waysums = 20, orderid = "NX-9", comment = "充值" }));
        // orderid again lands in set_text. balance and waysums come back as zsums and wsums.
        Assert.Equal(new[] { "NX-9", "线上充值", "充值", "A01", "200", "20" }, new[] { "set_text", "selltype", "comment", "depotid", "zsums", "wsums" }.Select(k => (string)r[k]));
        Call("next.vipbalance.add.balance", new { vipcode = "V001", depotid = "A01", balance = -50, waysums = 0, orderid = "NX-10" });
        var a = Sql("select * from vip_account where vipuser_id = 41").Single();
        // The -50 reversal lowers the balance from 200 to 150 but leaves waysums at 20. The top-up
        // is recorded as formtype 10 and the reversal as 11.
        Assert.Equal((150m, 20m), (a.GetDecimal("balance"), a.GetDecimal("waysums")));
        Assert.Equal(new[] { 10, 11 }, Sql("select formtype from vip_account_records order by formtype").Select(x => x.GetInt32("formtype")));
        Assert.Equal("店铺档案不存在,请核查!", Call("next.vipbalance.add.balance", new { vipcode = "V001", depotid = "Z99", balance = 5, waysums = 0, orderid = "NX-11" }).MessageInfo);
        // Only the two accepted documents exist, each already checked and used; the refused call
        // wrote none.
        Assert.Equal(2, Sql("select * from vip_balance where chksure = 1 and usesure = 1").Count);
    }

    [Fact]
    public void MembersArePublishedToNext()
    {
        // The list is cleared under a lock on itself so that messages from earlier tests do not
        // count.
        lock (ProducterHelper.Messages) ProducterHelper.Messages.Clear();
        // The call returns null, and the message is checked in the list afterwards.
        Assert.Null(Call("business.rabbitMQ.vip.tonext.byuser", new { data_str = "[{\"id\":\"41\"},{\"id\":\"43\"}]" }));
        // Polls up to 100 × 50 ms = 5 s, since the message may arrive after Call returns.
        for (int i = 0; i < 100 && ProducterHelper.Messages.Count == 0; i++) Thread.Sleep(50);
        // Both members go out in a single message keyed by id and sent as the calling user.
        var m = ProducterHelper.Messages.Single();
        Assert.Equal((EnumProducterType.会员信息推送NEXT, "id", "admin"), (m.Type, m.KeyField, m.Params.UserName));
        Assert.Equal(new[] { "41", "43" }, m.Rows.Select(x => x.GetString("id")));
    }
}
