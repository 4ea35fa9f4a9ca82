/*
 * Checks the store list and single-store services against four seeded stores, one of them closed
 * with states 0.
 */
using System;
using System.Linq;
using Xunit;

public class DepotTests : JobTest
{
    public DepotTests()
    {
        Sql(@"insert into view_dptype values (1, '直营店'), (2, '加盟店');
              insert into b_depot (id, depotid, s_name, d_type, st_phone, st_tel, states, ec_next_set) values
                (11, 'A01', '一号店', 1, null, '0571-1', 1, 1),
                (12, 'A02', '二号店', 2, '138', null, 1, 0),
                (13, 'A03', '三号店', 1, null, null, 1, null),
                (14, 'A04', '关店', 1, null, null, 0, 1)");
    }

    [Fact]
    public void PageOfActiveStoresCountsAllPages()
    {
        var r = Call("next.depot.page.get", new { PageIndex = 2, PageSize = 2 });
        Assert.True(r.Success);
        // Only three stores are active, because A04's states 0 keeps it out of the count, so page
        // 2 of size 2 holds just one row.
        Assert.Equal(3, r.RecordCount);
        var row = Data(r).Single();
        Assert.Equal("A02", (string)row["depotid"]);
        // typename comes from view_dptype through d_type 2, and mobile comes from st_phone while
        // st_tel is null.
        Assert.Equal("加盟店", (string)row["typename"]);
        Assert.Equal("138", (string)row["mobile"]);
    }

    [Fact]
    public void MallAndTspFilterTheStores()
    {
        Assert.Equal(new[] { "A01" }, Data(Call("next.depot.page.get", new { PageIndex = 1, Is_Mall = 1 })).Select(x => (string)x["depotid"]));
        // A03's null ec_next_set is listed with A02's 0, as not a mall store.
        Assert.Equal(new[] { "A03", "A02" }, Data(Call("next.depot.page.get", new { PageIndex = 1, Is_Mall = 0 })).Select(x => (string)x["depotid"]));
        Sql("update b_depot set st_tel = '0571-2' where depotid = 'A03'");
        long tsp = (long)Data(Call("next.depot.page.get", new { PageIndex = 1 })).Single(x => (string)x["depotid"] == "A03")["tsp"];
        // A03 was changed last, so filtering by its own tsp still returns it and nothing older:
        // the bound is inclusive.
        Assert.Equal(new[] { "A03" }, Data(Call("next.depot.page.get", new { PageIndex = 1, tsp })).Select(x => (string)x["depotid"]));
    }

    [Fact]
    public void PageWithoutPageIndexFails()
    {
        Assert.Equal("参数PageIndex为必填项!", Assert.Throws<Exception>(() => Call("next.depot.page.get", new { PageSize = 5 })).Message);
    }

    [Fact]
    public void OneStoreByCodeOrName()
    {
        Assert.Equal("二号店", (string)Data(Call("next.depot.item.getone", new { depotid = "A02" }))["s_name"]);
        // depotid is matched against the store name as well.
        Assert.Equal("A01", (string)Data(Call("next.depot.item.getone", new { depotid = "一号店" }))["depotid"]);
    }
}
