/*
 * Exposes four stock query endpoints, each registered under its ApiAttr name. Each one reads the
 * request's DbObject, derives an integer flag from system parameter P1001018, and passes both,
 * with an open DbBase, to a DAStock query. The single-style, single-SKU and SKU-across-depots
 * calls get back a DbArray: its rows become the JSON data and its count becomes RecordCount. The
 * paged call instead fills a DbPageTable and reports that table's total. Each method checks its
 * required request keys before calling GetDbBase, so a missing key fails before the database is
 * touched.
 */
using CALDEREN.NextInterface.DataAccess;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;
using CALDEREN.NextInterface.BusinessLogic;

namespace CALDEREN.NextInterface.BusinessLogic
{
    [ApiAttr("NEXT处理线下商品库存")]
    public class BLStock : BaseBusiness
    {
        #region 3.4.4 查询指定款式库存信息 next.stock.item.getstyle
        /// <summary>
        /// 3.4.4 查询指定款式库存信息
        /// </summary>
        [ApiAttr("next.stock.item.getstyle", "查询指定款式库存信息")]
        public CloudDataEntity DepotStyleStockByOne()
        {
            // Starts as a failure entity with zero records. It is replaced by the success entity
            // once the query returns, and exceptions from the checks or the query propagate out
            // instead.
            VelretecCloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!", 0);

            // A request without styleid stops here, before GetDbBase is called.
            DAHelp.CheckDbObjectContainsKey(this.self.GetDbObject, new string[] { "styleid" });


            // The using block disposes the DbBase on every exit, including when DAStock throws.
            using (DbBase db = this.self.GetDbBase())
            {
                #region 参数设置
                var YesOrNo = 0;
                string colorsizestock = this.self.SystemParams.GetString("P1001018");
                // YesOrNo becomes 1 only when P1001018 equals the literal 可配库存. An unset, empty or
                // any other value leaves it 0. The flag is handed unchanged to DAStock, and what
                // it changes there is decided by DAStock.
                if (!string.IsNullOrEmpty(this.self.SystemParams.GetString("P1001018")) && colorsizestock == "可配库存")
                {
                    YesOrNo = 1;
                }
                #endregion

                // Request values, including styleid, reach DAStock inside the whole DbObject
                // rather than as separate arguments.
                DbArray list = new DAStock().DepotStyleStockByOne(db, this.self.GetDbObject, YesOrNo);

                result = new VelretecCloudDataEntity(true, "调用成功!");
                result.Data = list.ModelToJson();
                // RecordCount is the number of rows returned, so an empty result still reports
                // success with RecordCount 0.
                result.RecordCount = list.Count;
            }

            return result;
        }
        #endregion

        #region 3.4.5 查询指定SKU库存信息 next.stock.item.getsku
        /// <summary>
        /// 3.4.5 查询指定SKU库存信息
        /// </summary>
        [ApiAttr("next.stock.item.getsku", "查询指定SKU库存信息")]
        public CloudDataEntity DepotSkuStockByOne()
        {
            VelretecCloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!", 0);

            // Same flow as the style lookup, but keyed on sku instead of styleid.
            DAHelp.CheckDbObjectContainsKey(this.self.GetDbObject, new string[] { "sku" });


            using (DbBase db = this.self.GetDbBase())
            {
                #region 参数设置
                var YesOrNo = 0;
                string colorsizestock = this.self.SystemParams.GetString("P1001018");
                if (!string.IsNullOrEmpty(this.self.SystemParams.GetString("P1001018")) && colorsizestock == "可配库存")
                {
                    YesOrNo = 1;
                }
                #endregion

                DbArray list = new DAStock().DepotSkuStockByOne(db, this.self.GetDbObject, YesOrNo);

                result = new VelretecCloudDataEntity(true, "调用成功!");
                result.Data = list.ModelToJson();
                result.RecordCount = list.Count;
            }

            return result;
        }
        #endregion

        #region 3.4.6 分页查询店铺款式SKU库存信息(提供店铺,款式,SKU 三个可选条件) next.stock.page.get
        /// <summary>
        /// 3.4.6 分页查询店铺款式SKU库存信息(提供店铺,款式,SKU 三个可选条件)
        /// </summary>
        [ApiAttr("next.stock.page.get", "分页查询店铺款式SKU库存信息(提供店铺,款式,SKU 三个可选条件)")]
        public CloudDataEntity DepotSkuStockByPage()
        {
            DbPageTable dp = new DbPageTable();

            VelretecCloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!", 0);

            // Only PageIndex is mandatory here; PageSize is optional and is handled below.
            DAHelp.CheckDbObjectContainsKey(this.self.GetDbObject, new string[] { "PageIndex" });

            using (DbBase db = this.self.GetDbBase())
            {

                #region 参数设置
                var YesOrNo = 0;
                string colorsizestock = this.self.SystemParams.GetString("P1001018");
                if (!string.IsNullOrEmpty(this.self.SystemParams.GetString("P1001018")) && colorsizestock == "可配库存")
                {
                    YesOrNo = 1;
                }
                #endregion

                DAStock dal = new DAStock();

                //Filter为空只验证当前页
                self.CheckIntParams("页码", self.GetDbObject.GetInt32("PageIndex"), true, 301);
                // PageIndex is read again after the range check and stored on the page table that
                // DAStock.query fills.
                dp.PageIndex = self.GetDbObject.GetInt32("PageIndex");

                //设置分页传每页条数

                if (self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    // Reached only when PageSize is present and non-empty. For example, PageSize
                    // 20 sets dp.PageSize to 20, while a missing or blank PageSize keeps the
                    // DbPageTable default.
                    var pagesize = self.GetDbObject.GetInt32("PageSize");
                    //Filter为空只验证每页条数
                    self.CheckIntParams("每页条数", pagesize, true, 301);
                    // A value that is not positive is not applied, so the default page size stays
                    // in place.
                    if (pagesize > 0)
                        dp.PageSize = pagesize;
                }
                // The page table returned by query replaces dp. Its Data supplies the rows and its
                // RecordCount is the total reported to the caller.
                dp = dal.query(db, dp, self.GetDbObject, YesOrNo);


                result = new VelretecCloudDataEntity(true, "调用成功!");
                result.Data = dp.Data.ModelToJson();
                result.RecordCount = dp.RecordCount;
            }

            return result;
        }
        #endregion

        #region 3.4.7 查询SKU在所有门店的库存(提供店铺,SKU 两个可选条件，多个SKU按逗号分开) next.stock.item.depotsku
        /// <summary>
        /// 3.4.7 查询SKU在所有门店的库存(提供店铺,SKU 两个可选条件，多个SKU按逗号分开)
        /// </summary>
        [ApiAttr("next.stock.item.depotsku", "查询SKU在所有门店的库存(提供店铺,SKU 两个可选条件，多个SKU按逗号分开)")]
        public CloudDataEntity SkuStockInDepotList()
        {
            VelretecCloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!", 0);

            // sku is required. Per the endpoint description it may hold several SKUs separated by
            // commas, and the whole string travels to DAStock inside the DbObject.
            DAHelp.CheckDbObjectContainsKey(this.self.GetDbObject, new string[] { "sku" });


            using (DbBase db = this.self.GetDbBase())
            {

                #region 参数设置
                var YesOrNo = 0;
                string colorsizestock = this.self.SystemParams.GetString("P1001018");
                if (!string.IsNullOrEmpty(this.self.SystemParams.GetString("P1001018")) && colorsizestock == "可配库存")
                {
                    YesOrNo = 1;
                }
                #endregion

                // Uses the same flag derivation and result shape as the single-SKU lookup; only
                // the DAStock method differs.
                DbArray list = new DAStock().SkuStockInDepotList(db, this.self.GetDbObject, YesOrNo);

                result = new VelretecCloudDataEntity(true, "调用成功!");
                result.Data = list.ModelToJson();
                result.RecordCount = list.Count;
            }

            return result;
        }
        #endregion
    }
}
