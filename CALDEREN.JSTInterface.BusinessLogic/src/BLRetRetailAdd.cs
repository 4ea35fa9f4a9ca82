/*
 * Turns each pending return record from the order source into an audited and posted retail sale
 * document of form type 零销单_200000056. The document is copied from a linked return document
 * (u_outindentset) and its style and SKU lines. JSTRetRetailSource reads the candidate rows
 * through DARetRetailAdd and calls OneAdd_RetRetail once per row. It counts successes and failures
 * and writes progress and log entries through DALog. Each document is built inside its own
 * connection and transaction. A row that does not succeed has its source record reset through the
 * outer connection.
 */
using CALDEREN.JSTInterface.DataAccess;
using System;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.system;
using Cloud.Domain.BusinessLogic;
using Cloud.Public.DataAccess;

namespace CALDEREN.JSTInterface.BusinessLogic
{ //使用简易接口服务必需的属性标记
    [ApiAttr("聚水潭电商销售退货生成F100负销售单业务")]
    public class BLRetRetailAdd : BaseBusiness
    {
        /// <summary>
        /// 获取聚水潭销售退货-发货收货门店审核的退货发货单数据
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity JSTRetRetailSource()
        {
            CloudDataEntity result = new CloudDataEntity();
            DARetRetailAdd dal = new DARetRetailAdd();
            DALog daLog = new DALog();
            // This outer connection only reads the candidate rows and resets the rows that fail.
            // All document writes happen on the separate connection opened in OneAdd_RetRetail.
            using (DbBase db = self.GetDbBase())
            {
                DbLog InfoDB = self.GetDbLog();
                string taskname = "206负销售单生成-样例";
                string ProgressID = self.Get("ProgressID").Value;
                string strLogId = taskname;
                // If no rows are found, this first step object is the one that later receives the
                // "no data" message, because the block that replaces it is skipped.
                en_LogMessage log = new en_LogMessage(strLogId, ProgressID, taskname, 1, "开始处理");
                en_Progress step = new en_Progress(ProgressID, taskname, "获取检查开始", 1, 0, 1, "获取检查开始");
                daLog.SetLogMessage(InfoDB, log);
                daLog.SetProgressState(InfoDB, step);
                int dataCount = 0;
                int successCount = 0;
                int errorCount = 0;
                int index = 0;
                // A null table and an empty table are handled the same way: the loop is skipped
                // and dataCount stays 0.
                DataTable dt = dal.Sel_JSTOutRetailSource(db);
                if (dt != null && dt.Rows.Count > 0)
                {
                    dataCount = dt.Rows.Count;
                    step = new en_Progress(ProgressID, taskname, "获取数据开始", dataCount, 1, 1, "已获取:" + dataCount.ToString() + "条数据,批量处理中...");
                    daLog.SetProgressState(InfoDB, step);
                    for (int j = 0; j < dt.Rows.Count; j++)
                    {
                        // The progress position is 1-based, so the third row (j = 2) is reported
                        // as 3 of dataCount.
                        index = j + 1;
                        string order_key = dt.Rows[j]["order_key"].ToString();
                        string io_id = dt.Rows[j]["io_id"].ToString();
                        string u_outset_code = dt.Rows[j]["outsetid"].ToString();
                        try
                        {
                            step = new en_Progress(ProgressID, taskname, "正在生成", dataCount, index, 0, "", "", io_id, "");
                            DbObject dobj = new DbObject();
                            dobj.Set("order_key", order_key);
                            dobj.Set("io_id", io_id);
                            // isretail "10" is only carried inside dobj, and dobj is used as the
                            // lookup criteria in Get_u_outindentset. OneAdd_RetRetail does not
                            // read this value directly.
                            dobj.Set("isretail", "10");
                            dobj.Set("u_outset_code", u_outset_code);
                            // A missing header or missing detail lines give Success = false, and
                            // the transaction is already rolled back. Exceptions raised inside the
                            // call, including those from the parameter checks, land in the catch
                            // below.
                            CloudDataEntity result_res = OneAdd_RetRetail(dobj);
                            step.WorkInfo = result_res.MessageInfo;
                            step.ZhxOrder = result_res.Data;
                            // NowStatus is 1 only on success and -1 otherwise; the reset of the
                            // source record further down depends on this value.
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
                            // The exception text is stored on the progress step and counted as an
                            // error, and the loop moves on to the next row.
                            step.NowStatus = -1;
                            step.WorkInfo = "生成出错:" + ex.Message;
                            errorCount += 1;
                        }
                        daLog.SetProgressState(InfoDB, step);
                        //不是成功的处理
                        if (step.NowStatus != 1)
                        {
                            // Any result other than success clears retailid and sets isretail to
                            // "0" on the source record. This update uses the outer connection, not
                            // the per-row transaction.
                            DbObject dbEdit = new DbObject();
                            dbEdit.Set("order_key", order_key);
                            dbEdit.Set("io_id", io_id);
                            dbEdit.Set("retailid", "");
                            dbEdit.Set("isretail", "0");
                            dal.EditJSTRetRetailState(db, dbEdit);
                        }
                    }
                    // A fresh final step replaces the per-row one; its WorkInfo is filled in just
                    // below.
                    step = new en_Progress(ProgressID, taskname, "同步结束", 1, 1, 1, "", "", "", "");
                }
                if (dataCount == 0)
                {
                    step.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // For example, 5 rows with 3 successes and 2 failures produce
                    // "...共获取5,成功3,失败2".
                    step.WorkInfo = "处理完成,本次共获取" + dataCount.ToString() + ",成功" + successCount.ToString() + ",失败" + errorCount.ToString();
                }
                log.workState = 1;
                log.workMessage = step.WorkInfo;
                daLog.SetLogMessage(InfoDB, log);
                daLog.SetProgressState(InfoDB, step);
                // Success is true whenever this point is reached, even if every row failed. The
                // number of failures is reported in RecordCount.
                result.Success = true;
                result.MessageInfo = "处理完成!";
                result.RecordCount = errorCount;
                result.Value = step.WorkInfo;
            }
            return result;
        }
        /// <summary>
        /// 单条数据处理单据生成--退货零售销售
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_RetRetail(DbObject dobj)
        {
            CloudDataEntity result = new CloudDataEntity();
            DARetRetailAdd dal = new DARetRetailAdd();
            // Every early return below calls Rollback first. Commit happens only at the very end,
            // so the new document and the source record's state change are committed together.
            using (DbBase db = self.GetDbBase())
            {
                db.BeginTransaction();
                string order_key = dobj.GetString("order_key");
                string io_id = dobj.GetString("io_id");
                string u_outset_code = dobj.GetString("u_outset_code");
                self.CheckStringParams("聚水潭单据order_key", order_key, true, 301);
                self.CheckStringParams("聚水潭单据io_id", io_id, true, 301);
                self.CheckStringParams("样例退货单u_outset_code", u_outset_code, true, 301);
                // The whole incoming dobj is used as the lookup criteria. A null or empty result
                // stops processing before anything is written.
                DbObject u_outindentsetObj = dal.Get_u_outindentset(db, dobj); if (u_outindentsetObj == null || u_outindentsetObj.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据不存在!";
                    db.Rollback();
                    return result;
                }
                string cr_user = u_outindentsetObj.GetValue("cr_user").ToString();
                string cr_name = u_outindentsetObj.GetValue("cr_name").ToString();
                string u_outset_id = u_outindentsetObj.GetValue("u_outset_id").ToString();
                // setTime comes from the source document's set_date. It is used for the lock-date
                // check, the audit and the posting.
                DateTime setTime = Convert.ToDateTime(u_outindentsetObj.GetValue("set_date"));
                string depot_id = u_outindentsetObj.GetString("depot_id").ToString();
                DASystemFormBill dal_bill = new DASystemFormBill();
                // The new id is generated before the code is requested, because GetID takes the
                // form type, the creator and this id to produce the document code.
                string u_sell_retail_id = self.NewId;
                string u_sell_retail_code = dal_bill.GetID(db, EnumFormType.零销单_200000056, cr_user, u_sell_retail_id);
                // The header is inserted with state 0 and stores the return code as u_sell_code.
                // cr_date is the current time, while the source document's creation date, user and
                // name are copied into cr_dated, cr_used and cr_named.
                dal.AddRetSellRetail(db,
                    new
                    {
                        u_sell_retail_id = u_sell_retail_id,
                        u_sell_retail_state = 0,
                        u_sell_retail_code = u_sell_retail_code,
                        u_sell_code = u_outset_code,
                        selltype = u_outindentsetObj.GetValue("selltype"),
                        salestype = u_outindentsetObj.GetValue("salestype"),
                        u_retail_d_type = enum_u_retail_d_type.聚水潭推送零售单,
                        depot_id = u_outindentsetObj.GetString("depot_id"),
                        set_date = u_outindentsetObj.GetValue("set_date"),
                        cr_date = self.GetDate,
                        comment = u_outindentsetObj.GetValue("comment"),
                        isdelete = 0,
                        isxinying = 0,
                        cr_dated = u_outindentsetObj.GetValue("cr_date"),
                        cr_used = u_outindentsetObj.GetValue("cr_user"),
                        cr_named = u_outindentsetObj.GetValue("cr_name")
                    });
                //退货单款式明细
                DbObject styleDobj = new DbObject();
                // ma holds only u_outset_id and is used as the filter for both the style lines and
                // the SKU lines.
                DbObject ma = new DbObject();
                ma.Set("u_outset_id", u_outset_id);
                DbArray u_retailset_style = dal.Get_u_outindentset_style(db, ma);
                // With no style lines, the rollback also undoes the header insert above.
                if (u_retailset_style == null || u_retailset_style.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return result;
                }
                foreach (DbObject dbItem in u_retailset_style)
                {
                    string retail_style_id = self.NewId;
                    // styleDobj maps each source style_id to its new retail_style_id, so that SKU
                    // lines can be attached to the matching style row below.
                    styleDobj.Set(dbItem.GetString("style_id"), retail_style_id);
                    // boxid is zero-padded to five characters and prefixed with "L", so "12"
                    // becomes "L00012". Values of five characters or more are only prefixed.
                    dal.Add_u_retailstyle(db, new { retail_style_id = retail_style_id, u_sell_retail_id = u_sell_retail_id, boxid = "L" + dbItem.GetString("boxid").PadLeft(5, '0'), style_id = dbItem.GetValue("style_id"), nums = dbItem.GetValue("nums"), j_cost = dbItem.GetValue("j_cost"), j_price = dbItem.GetValue("j_price"), x_price = dbItem.GetValue("x_price"), discount = dbItem.GetValue("discount"), s_price = dbItem.GetValue("s_price"), comment = dbItem.GetValue("comment"), });
                }
                //订单SKU明细
                DbArray u_retailset_stylesub = dal.Get_u_outindentset_sub(db, ma);
                if (u_retailset_stylesub == null || u_retailset_stylesub.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return result;
                }
                foreach (DbObject dbItem in u_retailset_stylesub)
                {
                    // all_s_price copies s_price, and all_s_amount is nums times s_price, for
                    // example 3 × 99.5 = 298.5. A value that cannot be converted to a decimal
                    // throws, and the caller's catch counts it as a failure.
                    dal.Add_u_retailsub(db, new { retail_sub_id = self.NewId, u_sell_retail_id = u_sell_retail_id, retail_style_id = styleDobj.GetValue(dbItem.GetString("style_id")), clothing_id = dbItem.GetValue("clothing_id"), nums = dbItem.GetValue("nums"), j_cost = dbItem.GetValue("j_cost"), j_price = dbItem.GetValue("j_price"), x_price = dbItem.GetValue("x_price"), discount = dbItem.GetValue("discount"), s_price = dbItem.GetValue("s_price"), all_s_price = dbItem.GetValue("s_price"), all_s_amount = (Convert.ToDecimal(dbItem.GetValue("nums"))) * (Convert.ToDecimal(dbItem.GetValue("s_price"))), comment = dbItem.GetValue("comment"), });
                }
                // This runs only after all style and SKU rows have been inserted for the new id.
                dal.Update_u_retail_Summany(db, u_sell_retail_id);

                //判断是否锁账并更新最后变动日期 
                CloudParamEntity iniParam = new CloudParamEntity();
                // The checks run as the source document's creator, and "id" carries the new
                // document id.
                iniParam.UserId = cr_user;
                iniParam.UserName = cr_name;
                iniParam.Set("id", u_sell_retail_id);
                Cloud.Domain.BusinessLogic.business.BLFormCheckCommon blCheck = new Cloud.Domain.BusinessLogic.business.BLFormCheckCommon(iniParam);
                // The lock-date check for the depot and set date runs before the audit and the
                // posting.
                blCheck.CheckLockzmDate(db, depot_id, setTime);
                //单据审核操作
                Cloud.Domain.BusinessLogic.BLFormSureDomain blFormSure = new Cloud.Domain.BusinessLogic.BLFormSureDomain(iniParam, db);
                // The document is audited first; the posting step below uses a newly created
                // BLFormSureDomain on the same connection.
                blFormSure.ChkSureRetail(EnumFormSureType.审核单据, u_sell_retail_id, setTime,"聚水潭销售退货单自动审核");
                //单据登帐操作
                blFormSure = new Cloud.Domain.BusinessLogic.BLFormSureDomain(iniParam, db);
                blFormSure.ChkSureRetail(EnumFormSureType.登帐账, u_sell_retail_id, setTime,"聚水潭销售退货单自动登帐");
                //修改聚水潭验货单为已处理，并返回生成的销售单号
                DbObject dbEdit = new DbObject();
                // The source record is marked isretail "1" with the new document code inside the
                // same transaction, just before Commit.
                dbEdit.Set("order_key", order_key);
                dbEdit.Set("io_id", io_id);
                dbEdit.Set("retailid", u_sell_retail_code);
                dbEdit.Set("isretail", "1");
                dal.EditJSTRetRetailState(db, dbEdit);
                // The document code is returned in Data, and the caller stores it in
                // step.ZhxOrder.
                result.Data = u_sell_retail_code;
                result.MessageInfo = "退货销售单生成成功!";
                result.Success = true;
                db.Commit();
            }
            return result;
        }
    }
}
