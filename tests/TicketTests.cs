/*
 * Tests the coupon endpoints against one fixture. That fixture holds two stores, two styles, two
 * members with cards, a cash type XJ, a discount type ZK, and a discount parent D90 with three
 * coupons. NC1 is issued and valid, NC2 has the same state but an end date in the past, and NC3 is
 * in state 9 with sure set. The tests cover defining a coupon scheme, issuing, state lookup,
 * redeeming, per-member listing and gifting. Redeeming and gifting change NC1, so each test
 * depends on the constructor's fresh rows.
 */
using System;
using System.Linq;
using Xunit;

public class TicketTests : JobTest
{
    public TicketTests()
    {
        // Coupon state 2 counts as issued and usable; NC2 differs from NC1 only in its expired end
        // date, and NC3 with state 9 and sure 1 stands for a used coupon.
        Sql(@"insert into b_depot (id, depotid, s_name, d_type, states) values (11, 'A01', '一号店', 1, 1), (12, 'A02', '二号店', 1, 1);
              insert into b_style (id, styleid) values (51, 'S01'), (52, 'S02');
              insert into vip_user (id, vipcode, mobtel, vipcard_id, states) values (41, 'V001', '138001', 42, 1), (43, 'V002', '138002', 44, 1);
              insert into vip_cardvip (id, code, viptype_id, vipuser_id) values (42, 'V001', 31, 41), (44, 'V002', 31, 43);
              insert into vip_ticktype (id, code, name, states, dtype) values (71, 'XJ', '现金券', 1, 1), (72, 'ZK', '折扣券', 1, 2);
              insert into vip_ticket (id, code, ticktype_id, name, begdate, enddate, comment) values (81, 'D90', 72, '九折', '2024-01-01', '2099-12-31', '夏季');
              insert into vip_ticketsub (id, code, ticket_box, ticket_code, states, value, ticktype_id, vipuser_id, begdate, enddate, sure) values
                (91, 81, 'NC1', 'NC1', 2, 0.9, 72, 41, '2024-01-01', '2099-12-31', null),
                (92, 81, 'NC2', 'NC2', 2, 0.8, 72, 41, '2024-01-01', '2024-02-01', null),
                (93, 81, 'NC3', 'NC3', 9, 0.7, 72, 41, '2024-01-01', '2099-12-31', 1)");
    }

    /// <summary>
    /// by_style follows by_depot, so one flag turns on both store and style restrictions; the
    /// styles are always S01 and S02.
    /// </summary>
    private object Definition(string code, int dtype, int by_depot, object depots)
    {
        // The fixed fields describe a spend-100-get-10 scheme; only code, dtype, the restriction
        // flag and the store list vary between calls.
        return new { code, name = "满100减10", begdate = "2024-01-01", enddate = "2099-12-31", ticket_value = 10, max_nums = 1, by_depot, by_style = by_depot, min_spsums = 100, get_nums = 1, dtype, tick_shut = "0", bycentun = 0, byxprice = 0, depots, styles = new[] { new { styleid = "S01" }, new { styleid = "S02" } } };
    }

    [Fact]
    public void DefinitionIsCreatedWithStoresAndStylesThenEdited()
    {
        // Z9 is not a store; the call still succeeds and only A01 and A02 are stored.
        Assert.True(Call("next.ticket.archives.vipticket", Definition("T1", 1, 1, new[] { new { depotid = "A01" }, new { depotid = "A02" }, new { depotid = "Z9" } })).Success);
        var t = Sql("select t.id, y.name from vip_ticket t join vip_ticktype y on y.id = t.ticktype_id where t.code = 'T1'").Single();
        // The scheme gets its own ticket type, named from the cash type's name with a prefix.
        Assert.Equal("NEXT-现金券", t.GetString("name"));
        Assert.Equal(new[] { 11L, 12L }, Sql("select DEPOT_ID from VIP_TICKET_DEPOT where CODE = @id", t).Select(x => x.GetInt64("DEPOT_ID")));
        Assert.Equal(2, Sql("select * from VIP_TICKET_STYLE where CODE = @id", t).Count);
        // Sending the same code again edits the scheme and replaces its store list, here leaving
        // only store 12.
        Call("next.ticket.archives.vipticket", Definition("T1", 1, 1, new[] { new { depotid = "A02" } }));
        Assert.Equal(new[] { 12L }, Sql("select DEPOT_ID from VIP_TICKET_DEPOT").Select(x => x.GetInt64("DEPOT_ID")));
        // Turning the restriction off with no stores clears both the store and the style
        // restrictions.
        Call("next.ticket.archives.vipticket", Definition("T1", 1, 0, null));
        Assert.Empty(Sql("select * from VIP_TICKET_DEPOT union all select * from VIP_TICKET_STYLE"));
        Call("next.ticket.archives.vipticket", Definition("T2", 2, 0, null));
        // A discount scheme (dtype 2) creates a discount type whose fxuetick is 1.
        Assert.Equal("NEXT-折扣券 1", Sql("select name || ' ' || fxuetick as n from vip_ticktype where dtype = 2 and name like 'NEXT%'").Single().GetString("n"));
        Assert.Equal("参数begdate为必填项!", Assert.Throws<Exception>(() => Call("next.ticket.archives.vipticket", new { code = "T3", name = "x" })).Message);
    }

    [Fact]
    public void IssueUnderTheAutomaticParentOrAGivenOne()
    {
        // vipcode accepts the mobile number 138001 and resolves it to card V001. Without
        // parentcode the coupon is filed under the cash type XJ and reported as issued.
        var r = Call("next.ticket.add.vipticket", new { vipcode = "138001", ticket_code = "N1", begdate = "2024-01-01", enddate = "2099-12-31", ticket_value = 10 });
        Assert.Equal(("N1", 10m, "已发放", "XJ", "V001"), ((string)Data(r)["zhx_ticket"], (decimal)Data(r)["sums"], (string)Data(r)["getsure_desc"], (string)Data(r)["ticktype_code"], (string)Data(r)["vipcode"]));
        Call("next.ticket.add.vipticket", new { vipcode = "V002", ticket_code = "N2", begdate = "2024-01-01", enddate = "2099-12-31", ticket_value = 5 });
        // Two issues without parentcode share a single automatically created parent ticket.
        Assert.Single(Sql("select * from vip_ticket where name = '线上接口专用券'"));
        // With parentcode D90 the coupon takes the parent's discount type ZK.
        Assert.Equal("ZK", (string)Data(Call("next.ticket.add.vipticket", new { vipcode = "V002", ticket_code = "N3", begdate = "2024-01-01", enddate = "2099-12-31", ticket_value = 0.9, parentcode = "D90" }))["ticktype_code"]);
        r = Call("next.ticket.add.vipticket", new { vipcode = "V002", ticket_code = "N1", begdate = "2024-01-01", enddate = "2099-12-31", ticket_value = 5 });
        // A duplicate coupon code returns Success true with an already-exists message, so callers
        // must read MessageInfo, not Success.
        Assert.Equal((true, "此券已存在,请核查!"), (r.Success, r.MessageInfo));
        r = Call("next.ticket.add.vipticket", new { vipcode = "V404", ticket_code = "N4", begdate = "2024-01-01", enddate = "2099-12-31", ticket_value = 5 });
        // An unknown member is marked by Tag -1.
        Assert.Equal((-1, "会员手机号码或VIP卡号不存在,请核查!"), (r.Tag, r.MessageInfo));
        // With the cash type inactive, issuing without a parent is refused.
        Sql("update vip_ticktype set states = 0 where id = 71");
        Assert.Equal("现金券类型档案不存在,请核查!", Call("next.ticket.add.vipticket", new { vipcode = "V001", ticket_code = "N4", begdate = "2024-01-01", enddate = "2099-12-31", ticket_value = 5 }).MessageInfo);
    }

    [Fact]
    public void StateOfACouponByItsCode()
    {
        Assert.Equal("已使用", (string)Data(Call("next.ticket.get.state", new { ticket_code = "NC3" }))["getsure_desc"]);
        // NC4 is inserted with state 0 and no member, which reads as not yet issued.
        Sql("insert into vip_ticketsub (id, code, ticket_box, ticket_code, states, value, ticktype_id) values (94, 81, 'NC4', 'NC4', 0, 0.9, 72)");
        Assert.Equal("未发放", (string)Data(Call("next.ticket.get.state", new { ticket_code = "NC4" }))["getsure_desc"]);
        Assert.Equal("未找到指定券号!", Call("next.ticket.get.state", new { ticket_code = "XX" }).MessageInfo);
    }

    [Fact]
    public void RedeemInAStore()
    {
        Assert.Equal("店铺档案不存在,请核查!", Call("next.ticket.edit.take", new { ticket_code = "NC1", depotid = "Z9", use_date = "2024-05-01 12:00:00" }).MessageInfo);
        // depotid also accepts a store name; 二号店 resolves to A02.
        Assert.True(Call("next.ticket.edit.take", new { ticket_code = "NC1", depotid = "二号店", use_date = "2024-05-01 12:00:00" }).Success);
        var s = Data(Call("next.ticket.get.state", new { ticket_code = "NC1" }));
        Assert.Equal(("已使用", "A02", "2024-05-01 12:00:00"), ((string)s["getsure_desc"], (string)s["getdepotid"], (string)s["getdate"]));
        // a used coupon is neither taken again nor given away
        Assert.Equal("此券不存在或已使用,请核查!", Call("next.ticket.edit.take", new { ticket_code = "NC1", depotid = "A01", use_date = "2024-05-02" }).MessageInfo);
        Assert.False(Call("next.ticket.vip.giftgiving", new { vipcode = "V002", ticket_code = "NC1" }).Success);
        // NC3 already has sure set and is refused with the same message as a coupon that was just
        // used.
        Assert.Equal("此券不存在或已使用,请核查!", Call("next.ticket.edit.take", new { ticket_code = "NC3", depotid = "A01", use_date = "2024-05-01" }).MessageInfo);
        // An unknown coupon code gets a different message from NC3.
        Assert.Equal("此券已使用!", Call("next.ticket.edit.take", new { ticket_code = "XX", depotid = "A01", use_date = "2024-05-01" }).MessageInfo);
    }

    [Fact]
    public void DiscountCouponsOfAMemberByState()
    {
        var r = Call("next.vipdiscticket.page.get", new { PageIndex = 1, vipcode = "138001" });
        // tickState 0, 1 and 2 mean unused, used and expired. NC2 is expired because of its end
        // date, not its state, and each row carries the parent's comment. OrderBy makes the check
        // independent of row order.
        Assert.Equal(new[] { "NC1:0:未使用:夏季", "NC2:2:已过期:夏季", "NC3:1:已使用:夏季" }, Data(r).Select(x => x["TicketID"] + ":" + x["tickState"] + ":" + x["tickStateDesc"] + ":" + x["comment"]).OrderBy(x => x));
        // Filtering with tickState 2 returns only the expired coupon.
        Assert.Equal(new[] { "NC2" }, Data(Call("next.vipdiscticket.page.get", new { PageIndex = 1, vipcode = "V001", tickState = 2 })).Select(x => (string)x["TicketID"]));
        Assert.Equal("券状态tickState范围无效,请在0-2之间!", Call("next.vipdiscticket.page.get", new { PageIndex = 1, vipcode = "V001", tickState = 5 }).MessageInfo);
        Assert.Equal("会员手机号码或VIP卡号不存在,请核查!", Call("next.vipdiscticket.page.get", new { PageIndex = 1, vipcode = "V404" }).MessageInfo);
    }

    [Fact]
    public void GiftToAnotherMember()
    {
        // Gifting moves NC1 from member 41 to 43 and records the previous owner in cr_name.
        Assert.True(Call("next.ticket.vip.giftgiving", new { vipcode = "V002", ticket_code = "NC1" }).Success);
        Assert.Equal("43 由41转赠", Sql("select vipuser_id || ' ' || cr_name as v from vip_ticketsub where id = 91").Single().GetString("v"));
        Sql("update vip_ticketsub set sure = 1 where id = 92");
        // NC2 is still in state 2, so the sure flag set above is what blocks the gift.
        Assert.Equal("此券已使用,无法转赠!", Call("next.ticket.vip.giftgiving", new { vipcode = "V002", ticket_code = "NC2" }).MessageInfo);
        // NC3, with state 9, fails an earlier lookup and gets the not-found-or-used message
        // instead.
        Assert.Equal("此券不存在或已使用,请核查!", Call("next.ticket.vip.giftgiving", new { vipcode = "V002", ticket_code = "NC3" }).MessageInfo);
        Assert.Equal("会员手机号码或VIP卡号不存在,请核查!", Call("next.ticket.vip.giftgiving", new { vipcode = "V404", ticket_code = "NC1" }).MessageInfo);
    }
}
