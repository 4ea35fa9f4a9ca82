/*
 * Exposes four API actions on offline sales-staff records: a paged listing, a single lookup,
 * marking an employee as having left, and moving an employee to another store. Each action reads
 * its parameters from the request object in self and opens one database handle per call. The
 * listing and lookup follow the same paging and JSON-wrapping steps as the store endpoints. The
 * two updates report success only when DAEmployee returns a value above zero. The store move first
 * resolves the target store through DADepot before any employee update is issued.
 */
using System.Data;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using CALDEREN.NextInterface.DataAccess;

namespace CALDEREN.NextInterface.BusinessLogic
{
    [ApiAttr("NEXT处理线下营业员档案")]
    public class BLEmployee : BaseBusiness
    {
        /// <summary>
        /// 分页获取线下营业员档案
        /// </summary>
        /// <returns></returns>
        [ApiAttr("next.employee.page.get", "分页获取线下营业员档案")]
        public CloudDataEntity EmployeeInfoByPage()
        {
            DbPageTable pageTable = new DbPageTable();

            var r_velretec = new VelretecCloudDataEntity(false, "调用失败!", 0);
            // 检查指定条件信息是否存在
            DAHelp.CheckDbObjectContainsKey(this.self.GetDbObject, "PageIndex");

            using (var db = self.GetDbBase())
            {
                var query = new DAEmployee();
                base.self.CheckIntParams("页码", self.GetDbObject.GetInt32("PageIndex"), true, 301);
                pageTable.PageIndex = self.GetDbObject.GetInt32("PageIndex");
                // PageSize is optional. A missing or empty value, or a parsed size of zero or
                // below, leaves the DbPageTable default in place.
                if (self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    var size = self.GetDbObject.GetInt32("PageSize");
                    base.self.CheckIntParams("每页条数", size, true, 301);
                    if (size > 0)
                        pageTable.PageSize = size;
                }
                var result = query.query(db, pageTable, self.GetDbObject);

                // The count is taken from result.RecordCount, while Data carries the serialized
                // result.Data.
                r_velretec = new VelretecCloudDataEntity(true, "调用成功!", result.RecordCount);
                r_velretec.Data = JsonHelper.ModelToJson(result.Data);
            }
            return r_velretec;
        }

        /// <summary>
        /// 查询单个营业员档案
        /// </summary>
        /// <returns></returns>
        [ApiAttr("next.employee.item.getone", "查询单个营业员档案")]
        public CloudDataEntity EmployeeInfoByOne()
        {

            var r_velretec = new VelretecCloudDataEntity(false, "调用失败!", 0);
            // 检查指定条件信息是否存在
            DAHelp.CheckDbObjectContainsKey(this.self.GetDbObject, "employeeid");

            using (var db = self.GetDbBase())
            {
                var da = new DAEmployee();
                var result = da.EmployeeInfoByOne(db, this.self.GetDbObject);

                // The count is fixed at 1 whatever EmployeeInfoByOne returned.
                r_velretec = new VelretecCloudDataEntity(true, "调用成功!", 1);
                r_velretec.Data = JsonHelper.ModelToJson(result);
            }
            return r_velretec;
        }

        /// <summary>
        /// 导购离职
        /// </summary>
        /// <returns></returns>
        [ApiAttr("next.employee.item.quit", "导购离职")]
        public CloudDataEntity EmployeeQuit()
        {

            var r_velretec = new VelretecCloudDataEntity(false, "调用失败!", 0);
            // 检查指定条件信息是否存在
            DAHelp.CheckDbObjectContainsKey(this.self.GetDbObject, "employeeid", "freeze");

            using (var db = self.GetDbBase())
            {
                var da = new DAEmployee();
                var result = da.EmployeeQuit(db, this.self.GetDbObject);

                // A return of 0 is reported as failure with the message that the employee does not
                // exist or has already left. Any positive value gives success with RecordCount set
                // to 1.
                if (result > 0)
                {
                    r_velretec = new VelretecCloudDataEntity(true, "调用成功!", 1);
                    r_velretec.RecordCount = 1;
                }
                else
                    r_velretec = new VelretecCloudDataEntity(false, "导购不存在或已离职!");
            }
            return r_velretec;
        }

        /// <summary>
        /// 导购转店
        /// </summary>
        /// <returns></returns>
        [ApiAttr("next.employee.item.toshop", "导购转店")]
        public CloudDataEntity EmployeeToShop()
        {

            // Unlike the other actions, this failure result carries no count. Its message is
            // overwritten on the early returns below.
            var r_velretec = new VelretecCloudDataEntity(false, "调用失败!");
            // 检查指定条件信息是否存在
            DAHelp.CheckDbObjectContainsKey(this.self.GetDbObject, "employeeid", "depotid");

            using (var db = self.GetDbBase())
            {
                var da = new DAEmployee();
                var daDepot = new DADepot();
                // The target store is resolved by passing the whole request object, the same call
                // DepotInfoByOne makes after requiring depotid.
                var resultDepot = daDepot.getDepotInfo(db, this.self.GetDbObject);
                if (resultDepot == null || resultDepot.Count == 0)
                {
                    r_velretec.MessageInfo = "店铺档案不存在,请核查!";
                    // Returning here leaves the using block, so the database handle is disposed
                    // before the response goes back.
                    return r_velretec;
                }
                // A record that was found but has an empty id field is treated the same as a
                // missing store.
                if(string.IsNullOrEmpty(resultDepot.GetString("id")))
                {
                    r_velretec.MessageInfo = "店铺档案不存在,请核查!";
                    return r_velretec;
                }
                // The employee is pointed at the store's id field from the lookup, not at the
                // caller's depotid value.
                var result = da.EmployeeToShop(db, new { employeeid = this.self.GetDbObject.GetValue("employeeid"), id = resultDepot.GetString("id") });

                // A result of zero reuses the quit failure message, so a missing employee and an
                // unapplied move look the same to the caller.
                if (result > 0)
                {
                    r_velretec = new VelretecCloudDataEntity(true, "调用成功!", 1);
                }
                else
                    r_velretec = new VelretecCloudDataEntity(false, "导购不存在或已离职!");
            }
            return r_velretec;
        }
    }
}
