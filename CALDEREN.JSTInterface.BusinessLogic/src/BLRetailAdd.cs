/*
 * Turns each pending shipment record from the order source into an audited and posted retail sale
 * document of form type 零销单_200000056. The document is copied from the linked sell document
 * (u_sell) and its style and SKU lines. JSTRetailSource reads the candidate rows through
 * DARetailAdd and calls OneAdd_Retail once per row. It tallies the outcomes and writes progress
 * and log entries through DALog. OneAdd_Retail does all its writes in its own connection and
 * transaction. Rows that fail are reset on the source side through the outer connection.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.system;
using CALDEREN.JSTInterface.DataAccess;

namespace CALDEREN.JSTInterface.BusinessLogic
{
    //使用简易接口服务必需的属性标记
    [ApiAttr("聚水潭电商销售出库-发货收货门店生成销售单业务处理")]
    public class BLRetailAdd : BaseBusiness
    {
        /// <summary>
        /// 获取聚水潭销售出库审核的销售发货单数据
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity JSTRetailSource()
        {
            CloudDataEntity result = new CloudDataEntity();
            DARetailAdd dal = new DARetailAdd();
            DALog daLog = new DALog();
            // This connection serves only the candidate query and the failure resets; document
            // creation uses the connection opened in OneAdd_Retail.
            using (DbBase db = self.GetDbBase())
            {
                DbLog InfoDB = self.GetDbLog();
                string taskname = "204销售单生成-样例";
                string ProgressID = self.Get("ProgressID").Value;
                string strLogId = taskname;
                en_LogMessage log = new en_LogMessage(strLogId, ProgressID, taskname, 1, "开始处理");
                // When no rows are found, this initial step is the object that ends up carrying
                // the "no data" message.
                en_Progress step = new en_Progress(ProgressID, taskname, "获取检查开始", 1, 0, 1, "获取检查开始");
                daLog.SetLogMessage(InfoDB, log);
                daLog.SetProgressState(InfoDB, step);
                int dataCount = 0;
                int successCount = 0;
                int errorCount = 0;
                int index = 0;
                // A null table is treated like an empty one, and dataCount remains 0.
                DataTable dt = dal.Sel_JSTRetailSource(db);
                if (dt != null && dt.Rows.Count > 0)
                {
                    dataCount = dt.Rows.Count;
                    step = new en_Progress(ProgressID, taskname, "获取数据开始", dataCount, 1, 1, "已获取:" + dataCount.ToString() + "条数据,批量处理中...");
                    daLog.SetProgressState(InfoDB, step);
                    for (int j = 0; j < dt.Rows.Count; j++)
                    {
                        // The position is reported 1-based: the first row (j = 0) shows as 1.
                        index = j + 1;
                        string order_key = dt.Rows[j]["order_key"].ToString();
                        string io_id = dt.Rows[j]["io_id"].ToString();
                        string u_sell_code = dt.Rows[j]["u_sell_code"].ToString();
                        try
                        {
                            step = new en_Progress(ProgressID, taskname, "正在生成", dataCount, index, 0, "", "", io_id, "");
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", order_key);
                            dobj.Set("u_sell_code", u_sell_code);
                            dobj.Set("io_id", io_id);
                            // isretail "10" travels only inside dobj, which becomes the lookup
                            // criteria for Get_u_sell; OneAdd_Retail does not read the value
                            // itself.
                            dobj.Set("isretail", "10");
                            // Failures found inside OneAdd_Retail come back as Success = false
                            // after a rollback. Thrown exceptions fall through to the catch below.
                            CloudDataEntity result_res = OneAdd_Retail(dobj);
                            step.WorkInfo = result_res.MessageInfo;
                            step.ZhxOrder = result_res.Data;
                            // NowStatus 1 means success and -1 means failure; the reset below
                            // checks for any value other than 1.
                            step.NowStatus = (result_res.Success == true ? 1 : -1);
                            if (result_res.Success == true)
                            {
                                successCount += 1;
                            }
                            else
                            {
                                errorCount += 1;
                            }
                        }
                        catch (Exception ex)
                        {
                            // The row is recorded as failed with the exception message, and
                            // processing continues with the next row.
                            step.NowStatus = -1;
                            step.WorkInfo = "生成出错:" + ex.Message;
                            errorCount += 1;
                        }
                        daLog.SetProgressState(InfoDB, step);
                        //不是成功的处理
                        if (step.NowStatus != 1)
                        {
                            // A failed row gets an empty retailid and isretail "0" on its source
                            // record, written through the outer connection rather than the
                            // rolled-back transaction.
                            DbObject dbEdit = new DbObject();
                            dbEdit.Set("order_key", order_key);
                            dbEdit.Set("io_id", io_id);
                            dbEdit.Set("retailid", "");
                            dbEdit.Set("isretail", "0");
                            dal.EditJSTRetailState(db, dbEdit);
                        }
                    }
                    // The per-row step is replaced by a final one, whose WorkInfo is set below.
                    step = new en_Progress(ProgressID, taskname, "同步结束", 1, 1, 1, "", "", "", "");
                }
                if (dataCount == 0)
                {
                    step.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // For example, 4 rows with all 4 succeeding give "...共获取4,成功4,失败0".
                    step.WorkInfo = "处理完成,本次共获取" + dataCount.ToString() + ",成功" + successCount.ToString() + ",失败" + errorCount.ToString();
                }
                log.workState = 1;
                log.workMessage = step.WorkInfo;
                daLog.SetLogMessage(InfoDB, log);
                daLog.SetProgressState(InfoDB, step);
                // The overall result is always success at this point. Callers learn about failed
                // rows from RecordCount, which holds errorCount.
                result.Success = true;
                result.MessageInfo = "处理完成!";
                result.RecordCount = errorCount;
                result.Value = step.WorkInfo;
            }
            return result;
        }
        /// <summary>
        /// 单条数据处理单据生成--零售销售
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_Retail(DbObject dobj)
        {
            CloudDataEntity result = new CloudDataEntity();
            DARetailAdd dal = new DARetailAdd();
            using (DbBase db = self.GetDbBase())
            {
                // Each missing-data branch rolls back before returning. Commit happens only after
                // the source record has been marked, so both changes commit together.
                db.BeginTransaction();
                string order_key = dobj.GetString("order_key");
                string io_id = dobj.GetString("io_id");
                string u_sell_code = dobj.GetString("u_sell_code");
                self.CheckStringParams("聚水潭单据order_key", order_key, true, 301);
                self.CheckStringParams("聚水潭单据io_id", io_id, true, 301);
                self.CheckStringParams("样例发货单u_sell_code", u_sell_code, true, 301);
                // The whole dobj serves as the lookup criteria. An empty result means nothing is
                // written.
                DbObject u_sellObj = dal.Get_u_sell(db, dobj); if (u_sellObj == null || u_sellObj.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据不存在!";
                    db.Rollback();
                    return result;
                }
                string cr_user = u_sellObj.GetValue("cr_user").ToString();
                string cr_name = u_sellObj.GetValue("cr_name").ToString();
                string u_sell_id = u_sellObj.GetValue("u_sell_id").ToString();
                // set_date of the sell document drives the lock-date check, the audit and the
                // posting.
                DateTime setTime = Convert.ToDateTime(u_sellObj.GetValue("set_date"));
                string depot_id = u_sellObj.GetString("depot_id").ToString();
                DASystemFormBill dal_bill = new DASystemFormBill();
                string u_sell_retail_id = self.NewId;
                // The code is requested only after the new id exists, since GetID receives the
                // form type, the creator and that id.
                string u_sell_retail_code = dal_bill.GetID(db, EnumFormType.零销单_200000056, cr_user, u_sell_retail_id);
                // The header is inserted in state 0 with the sell code in u_sell_code. cr_date is
                // now, while the sell document's own creation date, user and name go into
                // cr_dated, cr_used and cr_named.
                dal.AddSellRetail(db, new { u_sell_retail_id = u_sell_retail_id, u_sell_retail_state = 0, u_sell_retail_code = u_sell_retail_code, u_sell_code = u_sell_code, selltype = u_sellObj.GetValue("selltype"), salestype = u_sellObj.GetValue("salestype"), u_retail_d_type = enum_u_retail_d_type.聚水潭推送零售单, depot_id = u_sellObj.GetString("depot_id"), set_date = u_sellObj.GetValue("set_date"), cr_date = self.GetDate, comment = u_sellObj.GetValue("comment"), isdelete = 0, isxinying = 0, cr_dated = u_sellObj.GetValue("cr_date"), cr_used = u_sellObj.GetValue("cr_user"), cr_named = u_sellObj.GetValue("cr_name") });
                //订单款式明细
                DbObject styleDobj = new DbObject();
                DbObject ma = new DbObject();
                // This single-key filter is reused for both the style query and the SKU query.
                ma.Set("u_sell_id", u_sell_id);
                DbArray u_sell_style = dal.Get_u_sellstyle(db, ma);
                // Returning here also discards the header inserted above, through the rollback.
                if (u_sell_style == null || u_sell_style.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return result;
                }
                foreach (DbObject dbItem in u_sell_style)
                {
                    string retail_style_id = self.NewId;
                    // The map from source style_id to new retail_style_id lets each SKU line find
                    // its style row.
                    styleDobj.Set(dbItem.GetString("style_id"), retail_style_id);
                    // boxid becomes "L" plus the value left-padded with zeros to five characters,
                    // so "7" becomes "L00007".
                    dal.Add_u_retailstyle(db, new { retail_style_id = retail_style_id, u_sell_retail_id = u_sell_retail_id, boxid = "L" + dbItem.GetString("boxid").PadLeft(5, '0'), style_id = dbItem.GetValue("style_id"), nums = dbItem.GetValue("nums"), j_cost = dbItem.GetValue("j_cost"), j_price = dbItem.GetValue("j_price"), x_price = dbItem.GetValue("x_price"), discount = dbItem.GetValue("discount"), s_price = dbItem.GetValue("s_price"), comment = dbItem.GetValue("comment"), });
                }
                //订单SKU明细
                DbArray u_sell_sub = dal.Get_u_sellsub(db, ma);
                if (u_sell_sub == null || u_sell_sub.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return result;
                }
                foreach (DbObject dbItem in u_sell_sub)
                {
                    // all_s_amount is nums × s_price, for example 2 × 150 = 300, and all_s_price
                    // repeats s_price. A non-numeric nums or s_price throws and is counted as a
                    // failure by the caller.
                    dal.Add_u_retailsub(db, new { retail_sub_id = self.NewId, u_sell_retail_id = u_sell_retail_id, retail_style_id = styleDobj.GetValue(dbItem.GetString("style_id")), clothing_id = dbItem.GetValue("clothing_id"), nums = dbItem.GetValue("nums"), j_cost = dbItem.GetValue("j_cost"), j_price = dbItem.GetValue("j_price"), x_price = dbItem.GetValue("x_price"), discount = dbItem.GetValue("discount"), s_price = dbItem.GetValue("s_price"), all_s_price = dbItem.GetValue("s_price"), all_s_amount = (Convert.ToDecimal(dbItem.GetValue("nums"))) * (Convert.ToDecimal(dbItem.GetValue("s_price"))), comment = dbItem.GetValue("comment"), });
                }
                // The summary update follows the insertion of every style and SKU line for this
                // document.
                dal.Update_u_retail_Summany(db, u_sell_retail_id);

                //判断是否锁账并更新最后变动日期 
                CloudParamEntity iniParam = new CloudParamEntity();
                // The checks run as the sell document's creator, and "id" is the new document id.
                iniParam.UserId = cr_user;
                iniParam.UserName = cr_name;
                iniParam.Set("id", u_sell_retail_id);
                Cloud.Domain.BusinessLogic.business.BLFormCheckCommon blCheck = new Cloud.Domain.BusinessLogic.business.BLFormCheckCommon(iniParam);
                // The lock-date check on the depot and set date precedes both the audit and the
                // posting.
                blCheck.CheckLockzmDate(db, depot_id, setTime);
                //单据审核操作
                Cloud.Domain.BusinessLogic.BLFormSureDomain blFormSure = new Cloud.Domain.BusinessLogic.BLFormSureDomain(iniParam, db);
                // The audit comes first; the posting below uses a newly constructed
                // BLFormSureDomain on the same connection.
                blFormSure.ChkSureRetail(EnumFormSureType.审核单据, u_sell_retail_id, setTime, "聚水潭销售出库单自动审核");
                //单据登帐操作
                blFormSure = new Cloud.Domain.BusinessLogic.BLFormSureDomain(iniParam, db);
                blFormSure.ChkSureRetail(EnumFormSureType.登帐账, u_sell_retail_id, setTime, "聚水潭销售出库单自动登帐");
                //修改聚水潭验货单为已处理，并返回生成的销售单号
                DbObject dbEdit = new DbObject();
                // The source record is marked processed (isretail "1") with the new document code
                // inside the transaction, just before Commit.
                dbEdit.Set("order_key", order_key);
                dbEdit.Set("io_id", io_id);
                dbEdit.Set("retailid", u_sell_retail_code);
                dbEdit.Set("isretail", "1");
                dal.EditJSTRetailState(db, dbEdit);
                // The caller copies Data, the new document code, into step.ZhxOrder.
                result.Data = u_sell_retail_code;
                result.MessageInfo = "正常销售单生成成功!";
                result.Success = true;
                db.Commit();
            }
            return result;
        }
    }
}
