/*
 * Covers the staff, stock, style, colour and size services over one seeded data set: three stores,
 * three staff of whom E03 has left, two styles with three SKUs, per-store stock, category
 * attributes, and colour and size lists. Fails returns the message of whatever exception a call
 * throws.
 */
using System;
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;
using Xunit;

public class EmployeeStockStyleTests : JobTest
{
    public EmployeeStockStyleTests()
    {
        Sql(@"insert into b_depot (id, depotid, s_name, states, ec_next_set, ec_vs_scale) values
                (11, 'A01', '一号店', 1, 1, 1), (12, 'A02', '二号店', 1, 1, 0.5), (13, 'A03', '三号店', 1, 0, 1);
              insert into b_employe (id, code, name, depot_id, st_phone, st_sex, states) values
                (1, 'E01', '张三', 11, '138', '男', 1), (2, 'E02', '李四', 12, null, '女', 1), (3, 'E03', '王五', 11, null, null, 0);
              insert into b_style (id, styleid, s_name, j_price, x_price, ec_next_set, st_dl, st_xl, cr_date, image_url) values
                (101, 'S01', '衬衫', 199, 159, 1, '上装', '衬衫类', '2024-03-05 10:20:30', 's01.jpg'), (102, 'S02', '裤子', 299, 0, 0, null, null, null, null);
              insert into b_clothing (id, clothingid, oldclothing, styleid, colorid, sizeid) values
                (1001, 'S01-R-M', 'OLD1', 'S01', 'R', 'M'), (1002, 'S01-R-L', '', 'S01', 'R', 'L'), (2001, 'S02-B-M', null, 'S02', 'B', 'M');
              insert into view_b_stock (clothing_id, depot_id, k_num, p_num) values
                (1001, 11, 5, 3), (1001, 12, 2, 1), (1001, 13, 7, 7), (1002, 11, 4, 4), (2001, 11, 9, 9);
              insert into brilaro_V_GoodsAttribute values ('st_dl', '款式大类', 1, 1, 1), ('st_xl', '款式小类', 1, 1, 2), ('st_type', '类型', 1, 0, 3);
              insert into b_looksub (id, code, name, lookid) values (1, 'st_dl', '上装', 'D1'), (2, 'st_xl', '衬衫类', 'X1'), (3, 'st_xl', '上装', 'X9');
              insert into b_color (id, colorid, colorname, states) values (1, 'R', '红', 1), (2, 'B', '蓝', 0);
              insert into b_size (id, sizeid, sizename, states) values (1, 'M', '中', 1), (2, 'L', '大', 1)");
    }

    private static string Fails(Action call) { return Assert.ThrowsAny<Exception>(call).Message; }

    [Fact]
    public void PageOfActiveStaffGivesSexAsNumber()
    {
        var r = Call("next.employee.page.get", new { PageIndex = 1 });
        Assert.Equal(2, r.RecordCount);
        // st_sex is mapped 男 to 1 and 女 to 2, and E03, with states 0, is not listed.
        Assert.Equal(new[] { "E01:A01:1", "E02:A02:2" }, Data(r).Select(x => x["employeeid"] + ":" + x["depotid"] + ":" + (int)x["sex"]));
    }

    [Fact]
    public void OneStaffMemberIsFoundAfterLeaving()
    {
        var e = Data(Call("next.employee.item.getone", new { employeeid = "E03" }));
        Assert.Equal("王五", (string)e["employeename"]);
        // E03's states 0 is reported as freeze 1.
        Assert.Equal(1, (int)e["freeze"]);
        Assert.Equal("参数employeeid为必填项!", Fails(() => Call("next.employee.item.getone", new { freeze = 1 })));
    }

    [Fact]
    public void QuitWritesFreezeOnceThenReportsAlreadyLeft()
    {
        // freeze 1 is "left", stored as states 0, so the active list no longer has E01
        Assert.True(Call("next.employee.item.quit", new { employeeid = "E01", freeze = 1 }).Success);
        Assert.Equal(0, Sql("select states from b_employe where code = 'E01'")[0].GetInt32("states"));
        Assert.Equal(1, Call("next.employee.page.get", new { PageIndex = 1 }).RecordCount);
        var again = Call("next.employee.item.quit", new { employeeid = "E01", freeze = 1 });
        Assert.False(again.Success);
        // A second quit finds no active E01 and returns a failed result rather than throwing.
        Assert.Equal("导购不存在或已离职!", again.MessageInfo);
    }

    [Fact]
    public void ToShopMovesToTheStoreFoundByCodeOrName()
    {
        Assert.True(Call("next.employee.item.toshop", new { employeeid = "E01", depotid = "二号店" }).Success);
        // 二号店 is a store name, resolved to id 12.
        Assert.Equal(12L, Sql("select depot_id from b_employe where code = 'E01'")[0]["depot_id"]);
        Assert.Equal("店铺档案不存在,请核查!", Call("next.employee.item.toshop", new { employeeid = "E01", depotid = "A09" }).MessageInfo);
        Assert.Equal("导购不存在或已离职!", Call("next.employee.item.toshop", new { employeeid = "E09", depotid = "A01" }).MessageInfo);
    }

    [Fact]
    public void StyleStockSumsAllocatableOverMallStores()
    {
        var r = Data(Call("next.stock.item.getstyle", new { styleid = "S01" }));
        // S01-R-M sums p_num over A01 and A02 only, 3 + 1 = 4, leaving out A03's 7 and every
        // k_num; S01-R-L has its 4 at A01 and comes first.
        Assert.Equal(new[] { "S01-R-L:4", "S01-R-M:4" }, r.Select(x => x["sku"] + ":" + x["k_num"]));
        // With a store given, only that store's p_num counts, and S01-R-L, which has no stock at
        // A02, gives no row.
        Assert.Equal(1, (int)Data(Call("next.stock.item.getstyle", new { styleid = "S01", depotid = "A02" })).Single()["k_num"]);
        Assert.Equal("参数styleid为必填项!", Fails(() => Call("next.stock.item.getstyle", new { depotid = "A01" })));
    }

    [Fact]
    public void SkuStockByOldCodeCountsEveryStoreOnHandUnlessAllocatable()
    {
        // OLD1 is S01-R-M's old code; 11 is p_num over all three stores, 3 + 1 + 7, with A03
        // included here.
        Assert.Equal(11, (int)Data(Call("next.stock.item.getsku", new { sku = "OLD1" })).Single()["k_num"]);
        // With P1001018 given as 实际库存 the sum is k_num instead: 5 + 2 + 7 = 14.
        Assert.Equal(14, (int)Data(CallWith("P1001018", "实际库存", "next.stock.item.getsku", new { sku = "S01-R-M" })).Single()["k_num"]);
        // A value of spaces only counts as empty.
        Assert.Equal("参数sku的值不能为空!", Fails(() => Call("next.stock.item.getsku", new { sku = " " })));
    }

    [Fact]
    public void StockPageFiltersBySkuAndTsp()
    {
        var r = Call("next.stock.page.get", new { PageIndex = 2, PageSize = 1 });
        // The page counts SKUs, not stock rows: five stock rows give a count of 2.
        Assert.Equal(2, r.RecordCount);
        Assert.Equal("S01-R-M", (string)Data(r).Single()["sku"]);
        Assert.Equal(new[] { "S01-R-M" }, Data(Call("next.stock.page.get", new { PageIndex = 1, sku = "OLD1" })).Select(x => (string)x["sku"]));
        // one store's row of S01-R-M changes: the SKU is listed with all its stores' stock
        Sql("update view_b_stock set p_num = 2 where clothing_id = 1001 and depot_id = 12");
        // The updated row carries the latest updatetime, so the tsp filter keeps only its SKU.
        long tsp = (long)Sql("select max(updatetime) as v from view_b_stock")[0]["v"];
        // k_num is p_num over the mall stores: A01's 3 plus the new 2 at A02, without A03's 7.
        Assert.Equal(new[] { "S01-R-M:5" }, Data(Call("next.stock.page.get", new { PageIndex = 1, tsp })).Select(x => x["sku"] + ":" + x["k_num"]));
    }

    [Fact]
    public void DepotSkuListsEachListedSkuPerStore()
    {
        // S01-R-L, not asked for, has an empty old code: an empty string is found nowhere
        var r = Data(Call("next.stock.item.depotsku", new { sku = "S01-R-M,S02-B-M" }));
        // One row per store with p_num as k_num; A03 and S02-B-M give none.
        Assert.Equal(new[] { "S01-R-M:A01:3", "S01-R-M:A02:1" }, r.Select(x => x["sku"] + ":" + x["depotid"] + ":" + x["k_num"]));
        // OLD1 is only a part of the code asked for
        Assert.Equal(new[] { "S01-R-L" }, Data(Call("next.stock.item.depotsku", new { sku = "S01-R-L,OLD12" })).Select(x => (string)x["sku"]));
    }

    [Fact]
    public void StylePageNamesCategoriesByTheConfiguredAttributes()
    {
        var s = Data(Call("next.style.page.get", new { PageIndex = 1 })).Single();
        // Ids come from b_looksub by attribute code and name: st_xl 衬衫类 gives X1, not the X9 of
        // st_xl 上装. crdate keeps the time to the second.
        Assert.Equal("D1:上装:X1:衬衫类:2024-03-05 10:20:30", s["dl_id"] + ":" + s["dl_name"] + ":" + s["xz_id"] + ":" + s["xz_name"] + ":" + s["crdate"]);
    }

    [Fact]
    public void StyleSettingsAreChecked()
    {
        Assert.Equal("请检查【系统参数】【P1001026 F100调用Next接口地址】是否设置！", Fails(() => CallWith("P1001026", "", "next.style.page.get", new { PageIndex = 1 })));
        // Naming the 类型 attribute for the main category is refused with the same message as an
        // unset value.
        Assert.Equal("请检查【系统参数】【P1001027 F100商品属性对应Next商品大类】是否设置！", Fails(() => CallWith("P1001027", "类型", "next.style.item.getone", new { styleid = "S01" })));
        // Giving the subcategory setting the main category's attribute fails with a message about
        // P1001027.
        Assert.StartsWith("【系统参数】【P1001027", Fails(() => CallWith("P1001028", "款式大类", "next.style.item.getone", new { styleid = "S01" })));
    }

    [Fact]
    public void OneStyleGetsItsImageAddress()
    {
        var s = Data(Call("next.style.item.getone", new { styleid = "S02" }));
        // S02, with ec_next_set 0, is still found by getone; its null st_dl gives dl_id 其它, and
        // its null image gives no address.
        Assert.Equal("其它:", s["dl_id"] + ":" + s["image_url"]);
        // The stored file name is returned behind an address ending in the styleimage upload
        // folder.
        Assert.Equal("http://localhost/files/UploadFiles/styleimage/s01.jpg", (string)Data(Call("next.style.item.getone", new { styleid = "S01" }))["image_url"]);
        Assert.Equal("参数styleid为必填项!", Fails(() => Call("next.style.item.getone", new { PageIndex = 1 })));
    }

    [Fact]
    public void ColoursAndSizesInUse()
    {
        // Colour B, with states 0, is not listed.
        Assert.Equal(new[] { "R" }, Data(Call("next.color.page.get", new { PageIndex = 1 })).Select(x => (string)x["colorid"]));
        var r = Call("next.size.page.get", new { PageIndex = 1, PageSize = 1 });
        // RecordCount counts both sizes although the page holds one, and L comes before M.
        Assert.Equal("2:L", r.RecordCount + ":" + Data(r).Single()["sizeid"]);
        Assert.Equal("页码不能小于0", Fails(() => Call("next.color.page.get", new { PageIndex = -1 })));
    }
}
