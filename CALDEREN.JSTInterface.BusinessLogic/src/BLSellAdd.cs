/*
 * Turns pending JST sales-outbound records in the interface table into sales dispatch documents
 * (sell). JSTSellSource reads the pending rows, calls OneAdd_Sell for each order_key/io_id pair,
 * and records progress, counts and a closing summary. OneAdd_Sell runs in one transaction on its
 * own connection. It builds the header, style lines and SKU lines, totals the header, and runs
 * approve, post, receive-approve and receive-post on the same document. It then marks the
 * interface row as done. Failed records are reset in the interface table by the batch loop.
 */
using System;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using CALDEREN.JSTInterface.DataAccess;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public.DataAccess.business;
using Cloud.Public.DataAccess.system;
using Cloud.Domain.BusinessLogic;

namespace CALDEREN.JSTInterface.BusinessLogic
{
    /// <summary>
    /// 聚水潭电商销售出库生成F100发货单业务
    /// </summary>
    [ApiAttr("聚水潭电商销售出库生成F100发货单业务")]
    public class BLSellAdd : BaseBusiness
    {
        /// <summary>
        /// 聚水潭电商销售出库数据
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity JSTSellSource()
        {
            // Success is set true once the loop finishes, even if some records failed. RecordCount
            // holds the failure count and Value holds the summary text.
            CloudDataEntity c = new CloudDataEntity();
            DASellAdd data = new DASellAdd();
            DALog dlog = new DALog();
            using (DbBase db = self.GetDbBase())
            {
                DbLog dblog = self.GetDbLog();
                string type = "201销售出库查询生成发货";
                // The ProgressID request parameter keys every log and progress record of this run.
                string id = self.Get("ProgressID").Value;//打印用过程组件

                //初始化输出日志
                en_LogMessage ec_logMsg = new en_LogMessage(type, id, type, 1, "开始处理");
                //初始化过程对象
                en_Progress ec_pro = new en_Progress(id, type, "获取检查开始", 1, 0, 1, "获取检查开始");
                dlog.SetLogMessage(dblog, ec_logMsg);
                dlog.SetProgressState(dblog, ec_pro);

                int total = 0, success = 0, fail = 0, ln = 0;
                // Each returned row must have order_key and io_id columns; the pair identifies one
                // outbound record through the whole flow.
                DataTable dt = data.Sel_JSTSellSource(db);
                if (dt != null && dt.Rows.Count > 0)
                {
                    total = dt.Rows.Count;
                    ec_pro = new en_Progress(id, type, "获取数据开始", total, 1, 1, "已获取:" + total.ToString() + "条数据,批量处理中...");
                    dlog.SetProgressState(dblog, ec_pro);

                    for (int i = 0; i < dt.Rows.Count; i++)
                    {

                        ln = i + 1;    //条数
                        string order_key = dt.Rows[i]["order_key"].ToString();
                        string io_id = dt.Rows[i]["io_id"].ToString();
                        try
                        {
                            // A fresh progress record is created for each row, with status 0 until
                            // the outcome is known and io_id shown as the reference.
                            ec_pro = new en_Progress(id, type, "正在生成", total, ln, 0, "", "", io_id, "");
                            DbObject dbobj = new DbObject();
                            dbobj.Set("order_key", order_key);
                            dbobj.Set("io_id", io_id);
                            // issell "10" travels in this object to the lookups inside
                            // OneAdd_Sell. A success writes issell "1"; a failure writes "0"
                            // below.
                            dbobj.Set("issell", "10");
                            CloudDataEntity cd = OneAdd_Sell(dbobj);
                            ec_pro.WorkInfo = cd.MessageInfo;
                            ec_pro.ZhxOrder = cd.Data;
                            ec_pro.NowStatus = (cd.Success ? 1 : -1);
                            if (cd.Success == true)
                            {
                                success += 1;
                            }
                            else
                            {
                                fail += 1;
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception counts as a failure. Commit is OneAdd_Sell's last step,
                            // so nothing from that record was committed.
                            ec_pro.NowStatus = -1;
                            ec_pro.WorkInfo = "生成出错:" + ex.Message;
                            fail += 1;
                        }
                        dlog.SetProgressState(dblog, ec_pro);

                        //处理失败的修改接口表状态
                        if (ec_pro.NowStatus != 1)
                        {
                            // This failure write-back runs on the loop's connection. Unlike the
                            // return flow, every failure is reset the same way, clearing sellid
                            // and setting issell "0" whatever the cause.
                            DbObject dbobj = new DbObject();
                            dbobj.Set("order_key", order_key);
                            dbobj.Set("io_id", io_id);
                            dbobj.Set("sellid", "");
                            dbobj.Set("issell", "0");
                            data.Edit_JST_SellState(db, dbobj);
                        }
                    }   //循环订单结束
                    // After the loop the progress record is replaced with a closing one. When no
                    // rows were read, the initial record carries the summary instead.
                    ec_pro = new en_Progress(id, type, "同步结束", 1, 1, 1, "", "", "", "");
                }
                if (total == 0)
                {
                    ec_pro.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // Example: 3 rows with 1 failure give the text "处理完成,本次共获取3,成功2,失败1" and
                    // RecordCount 1.
                    ec_pro.WorkInfo = "处理完成,本次共获取" + total + ",成功" + success + ",失败" + fail;
                }

                ec_logMsg.workState = 1;
                ec_logMsg.workMessage = ec_pro.WorkInfo;
                // The run's log message is written again with state 1 and the summary.
                dlog.SetLogMessage(dblog, ec_logMsg);
                dlog.SetProgressState(dblog, ec_pro);
                c.Success = true;
                c.MessageInfo = "处理完成!";
                c.RecordCount = fail;
                c.Value = ec_pro.WorkInfo;
            }
            return c;
        }

        /// <summary>
        /// 生成一笔销售单（PC端专用）
        /// </summary>
        /// <param name="dobj">订单对象</param>
        /// <returns></returns>
        CloudDataEntity OneAdd_Sell(DbObject dobj)
        {
            // There is no Tag here. The outcome travels only through Success and MessageInfo, with
            // Data set to the sell code on success.
            CloudDataEntity c = new CloudDataEntity();
            DASellAdd da = new DASellAdd();
            using (DbBase db = self.GetDbBase())
            {
                // Opens a transaction on its own connection. Every early return rolls back, and
                // Commit is the last step after the interface row is updated.
                db.BeginTransaction();

                string order_key = dobj.GetString("order_key");
                string io_id = dobj.GetString("io_id");
                self.CheckStringParams("聚水潭单据order_key", order_key, true, 301);
                self.CheckStringParams("聚水潭单据io_id", io_id, true, 301);

                // The header lookup receives order_key, io_id and the issell value from the
                // caller; an empty result rolls back with a not-found message.
                DbObject dhard = da.Get_JST_Sell(db, dobj);
                if (dhard == null || dhard.Count <= 0)
                {
                    c.Success = false;
                    c.MessageInfo = "单据不存在!";
                    db.Rollback();
                    return c;
                }
                // cr_user is required because it becomes the numbering user, the creator and the
                // acting user of all four approval calls.
                if (dhard.GetValue("cr_user") == null || string.IsNullOrEmpty(dhard.GetValue("cr_user").ToString()))
                {
                    c.Success = false;
                    c.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return c;
                }
                string formuserid = dhard.GetValue("cr_user").ToString();
                string formuser = dhard.GetValue("cr_name").ToString();

                // set_date feeds the lock-date check and all four approval calls. An unparseable
                // value throws, and the batch loop counts that as a failure.
                DateTime dtset_date = Convert.ToDateTime(dhard.GetValue("set_date"));

                DASystemFormBill dasbill = new DASystemFormBill(); //单据状态

                //主订单资料 
                string headid = self.NewId;
                // headid is generated first because GetID takes it along with the Sell form type
                // and the user.
                string code = dasbill.GetID(db, EnumFormType.Sell, formuserid, headid);
                //生成发货单表头数据
                enum_u_sell_d_type en_type = enum_u_sell_d_type.jstorder; //聚水潭电商发货单
                // The header is inserted with sure, account, get_sure, get_account, printed and
                // sync all at 0. The four approval calls below then act on this header.
                var en = new
                {
                    id = headid,
                    bill = 0,
                    code = code,
                    bill_type = dhard.GetValue("bill"),
                    selltype = dhard.GetValue("selltype"),
                    salestype = dhard.GetValue("salestype"),
                    d_type = en_type,
                    setmerchant_id = dhard.GetString("setmerchant_id"),
                    setdepot_id = dhard.GetString("setdepot_id"),
                    depot_id = dhard.GetString("depot_id"),
                    merchant_id = dhard.GetString("merchant_id"),
                    set_date = dhard.GetValue("set_date"),
                    get_date = dhard.GetValue("get_date"),
                    back_date = self.GetDate,
                    comment = dhard.GetValue("comment"),
                    backdate = dhard.GetValue("backdate"),
                    nulled = 0,
                    locked = 0,
                    approve = 0,
                    sure = 0,
                    account = 0,
                    get_sure = 0,
                    get_account = 0,
                    printed = 0,
                    sync = 0,
                    cr_date = dhard.GetValue("cr_date"),
                    cr_user = formuserid,
                    cr_name = formuser
                };
                da.Add_JST_Sell(db, en);

                //生成发货款式明细数据
                DbArray styleary = da.Get_JST_SellStyle(db, dobj);
                // Missing style lines roll back the header just inserted.
                if (styleary == null || styleary.Count <= 0)
                {
                    c.Success = false;
                    c.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return c;
                }
                // dstyle maps each source style_id to its new style-line id so SKU lines can link
                // to it. Duplicate style_ids keep the later id.
                DbObject dstyle = new DbObject();
                foreach (DbObject item in styleary)
                {
                    string rowstyle_id = self.NewId;
                    dstyle.Set(item.GetString("style_id"), rowstyle_id);   //用于sku对该款式生成的新明细ID
                    // boxid gets an L prefix and is zero-padded on the left to five characters:
                    // "7" becomes "L00007", while a longer value is kept whole.
                    var endstyle = new
                    {
                        id = rowstyle_id,
                        parent_id = headid,
                        boxid = "L" + item.GetString("boxid").PadLeft(5, '0'),
                        style_id = item.GetValue("style_id"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price"),
                        comment = item.GetValue("comment")
                    };
                    da.Add_JST_SellStyle(db, endstyle);
                }

                //生成发货sku明细数据
                DbArray skuary = da.Get_JST_SellSku(db, dobj);
                // Missing SKU lines roll back the header and style lines.
                if (skuary == null || skuary.Count <= 0)
                {
                    c.Success = false;
                    c.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return c;
                }
                foreach (DbObject item in skuary)
                {
                    // Each SKU line links to its style line through dstyle, so the style loop must
                    // run first.
                    var ensku = new
                    {
                        id = self.NewId,
                        parent_id = headid,
                        sellstyleid = dstyle.GetValue(item.GetString("style_id")),
                        clothing_id = item.GetValue("clothing_id"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price"),
                        comment = item.GetValue("comment")
                    };
                    da.Add_JST_SellSub(db, ensku);
                }

                //更新发货定额表
                DbObject sumobj = da.Get_JST_SellSummany(db, headid);
                // Totals are read back from the lines inserted in this transaction and written
                // onto the header.
                var ensum = new
                {
                    znums = sumobj.GetValue("znums"),
                    spsums = sumobj.GetValue("spsums"),
                    jcsums = sumobj.GetValue("jcsums"),
                    xpsums = sumobj.GetValue("xpsums"),
                    jpsums = sumobj.GetValue("jpsums")
                };
                da.Update_JST_Summany(db, ensum, headid);

                //调用审核、登账相关基础业务操作
                // 放在这里是为了让数据库同步更新，否则直接调用接口获取到的都是无更新数据
                CloudParamEntity paramEn = new CloudParamEntity();
                paramEn.UserId = formuserid;
                paramEn.UserName = formuser;
                paramEn.Set("id", headid, CloudDataType.String);
                // The lock-date check uses the header's dispatching depot (en.setdepot_id) against
                // set_date, before any approval.
                BLFormCheckCommon comdata = new BLFormCheckCommon(paramEn);
                //检查上次关账截止日期是否大于关账日期
                comdata.CheckLockzmDate(db, en.setdepot_id, dtset_date);
                BLFormSureDomain bsure = new BLFormSureDomain(paramEn, db);
                // The order is Sure, Account, GetSure, then GetAccount, each with a new domain
                // object on this connection and transaction. All four act on the same headid, so
                // one sell document carries both the dispatch and the receipt approvals.
                bsure.ChkSureSell(EnumFormSureType.Sure, headid, dtset_date, "聚水潭电商发货单自动审核");
                bsure = new BLFormSureDomain(paramEn, db);
                bsure.ChkSureSell(EnumFormSureType.Account, headid, dtset_date, "聚水潭电商发货单自动登帐");

                bsure = new BLFormSureDomain(paramEn, db);
                bsure.ChkSureSellGet(EnumFormSureType.GetSure, headid, dtset_date, "聚水潭电商发货收货单自动审核");
                bsure = new BLFormSureDomain(paramEn, db);
                bsure.ChkSureSellGet(EnumFormSureType.GetAccount, headid, dtset_date, "聚水潭电商发货收货单自动登帐");

                //更新聚水潭接口表中的发货单据id
                DbObject frd = new DbObject();
                // The interface row gets the sell code and issell "1" inside the same transaction,
                // so it commits only together with the document.
                frd.Set("order_key", order_key);
                frd.Set("io_id", io_id);
                frd.Set("sellid", code);
                frd.Set("issell", "1");
                da.Edit_JST_SellState(db, frd);
                c.Data = code;
                c.MessageInfo = "正常发货单生成成功!";
                c.Success = true;
                db.Commit();
            }
            return c;
        }
    }
}
