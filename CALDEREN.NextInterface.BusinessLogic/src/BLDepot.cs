/*
 * Serves two API actions over offline store records: a paged listing and a single-record lookup.
 * Each one reads its parameters from the request object held in self and opens one database handle
 * for the length of the call. It passes the query to DADepot and wraps the returned rows as JSON
 * in a VelretecCloudDataEntity, whose success flag, message and count describe the outcome.
 */
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;
using CALDEREN.NextInterface.DataAccess;

namespace CALDEREN.NextInterface.BusinessLogic
{
    [ApiAttr("NEXT处理线下店铺档案")]
    public class BLDepot : BaseBusiness
    {
        /// <summary>
        /// 分页获取线下店铺档案
        /// </summary>
        /// <returns></returns>
        [ApiAttr("next.depot.page.get", "分页获取线下店铺档案")]
        public CloudDataEntity DepotInfoByMall()
        {
            // Page settings start from DbPageTable's defaults. PageIndex is always overwritten,
            // while PageSize is set only when the caller sends a usable value.
            DbPageTable pageTable = new DbPageTable();

            // Starts as a failure result and is replaced only after the query returns.
            var r_velretec = new VelretecCloudDataEntity(false, "调用失败!", 0);
            // 检查指定条件信息是否存在
            DAHelp.CheckDbObjectContainsKey(this.self.GetDbObject, "PageIndex");

            using (var db = self.GetDbBase())
            {
                var query = new DADepot();
                base.self.CheckIntParams("页码", self.GetDbObject.GetInt32("PageIndex"), true, 301);
                pageTable.PageIndex = self.GetDbObject.GetInt32("PageIndex");
                // PageSize is optional. A missing or empty value keeps the default, and so does a
                // parsed size of zero or below; for example, PageSize "0" leaves
                // pageTable.PageSize unchanged.
                if (self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    var size = self.GetDbObject.GetInt32("PageSize");
                    base.self.CheckIntParams("每页条数", size, true, 301);
                    if (size > 0)
                        pageTable.PageSize = size;
                }
                // The full request object is passed along with the page settings.
                var result = query.query(db, pageTable, self.GetDbObject);

                // The reported count comes from result.RecordCount, not from the number of
                // serialized rows.
                r_velretec = new VelretecCloudDataEntity(true, "调用成功!", result.RecordCount);
                r_velretec.Data = JsonHelper.ModelToJson(result.Data);
            }
            return r_velretec;
        }

        /// <summary>
        /// 查询单个线下店铺档案
        /// </summary>
        /// <returns></returns>
        [ApiAttr("next.depot.item.getone", "查询单个线下店铺档案")]
        public CloudDataEntity DepotInfoByOne()
        {

            var r_velretec = new VelretecCloudDataEntity(false, "调用失败!", 0);
            // 检查指定条件信息是否存在
            DAHelp.CheckDbObjectContainsKey(this.self.GetDbObject, "depotid");

            using (var db = self.GetDbBase())
            {
                var da = new DADepot();
                var result = da.getDepotInfo(db, this.self.GetDbObject);

                // The count is fixed at 1 without inspecting result, and result is serialized as
                // it is returned.
                r_velretec = new VelretecCloudDataEntity(true, "调用成功!", 1);
                r_velretec.Data = JsonHelper.ModelToJson(result);
            }
            return r_velretec;
        }

    }
}
