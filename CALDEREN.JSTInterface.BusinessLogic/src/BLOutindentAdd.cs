/*
 * Turns pending JST return records in the interface table into a pair of store return documents.
 * The first is a return dispatch (u_outindentset), which is approved and posted; the second is a
 * matching return receipt (u_outindent), which is also approved and posted. JSTOutindentSource
 * reads the pending rows and hands each order_key/io_id pair to OneAdd_GyOutindent, writing
 * progress and log records and counting successes and failures. OneAdd_GyOutindent does every
 * insert, approval and the interface-row update for one record inside one transaction on its own
 * connection. It reports back through Success, Tag and Data. When a record fails, the batch loop
 * marks the interface row itself and uses Tag to tell missing detail apart from other failures.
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
    /// 聚水潭电商销售退货生成F100门店退货业务
    /// </summary>
    [ApiAttr("聚水潭电商销售退货生成F100门店退货业务")]
    public class BLOutindentAdd : BaseBusiness
    {
        /// <summary>
        /// 聚水潭电商退货转门店退货数据
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity JSTOutindentSource()
        {
            // Result for the scheduler: Success is set true once the loop finishes, even if some
            // records failed. RecordCount carries the failure count and Value carries the summary
            // text.
            CloudDataEntity c = new CloudDataEntity();
            DAOutindentAdd data = new DAOutindentAdd();
            DALog dlog = new DALog();
            using (DbBase db = self.GetDbBase())
            {
                DbLog dblog = self.GetDbLog();
                string type = "202实际收货查询生成退货";
                // The ProgressID request parameter keys every log and progress record written in
                // this run, so all rows of one run are grouped under one id.
                string id = self.Get("ProgressID").Value;//打印用过程组件

                //初始化输出日志
                en_LogMessage ec_logMsg = new en_LogMessage(type, id, type, 1, "开始处理");
                //初始化过程对象
                en_Progress ec_pro = new en_Progress(id, type, "获取检查开始", 1, 0, 1, "获取检查开始");
                dlog.SetLogMessage(dblog, ec_logMsg);
                dlog.SetProgressState(dblog, ec_pro);

                // total, success and fail feed the closing summary; ln is the 1-based row position
                // reported in each progress record.
                int total = 0, success = 0, fail = 0, ln = 0;
                // Each returned row must have order_key and io_id columns. That pair identifies
                // one return record in the lookups, in the single-record method and in the failure
                // write-back.
                DataTable dt = data.Sel_JSTOutindentSource(db);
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
                        int nstatus = 0;
                        try
                        {
                            // A fresh progress record is created for each row, with current status
                            // 0 until the outcome is known and io_id shown as the row's reference.
                            ec_pro = new en_Progress(id, type, "正在生成", total, ln, 0, "", "", io_id, "");
                            DbObject dbobj = new DbObject();
                            dbobj.Set("order_key", order_key);
                            dbobj.Set("io_id", io_id);
                            // isout "10" travels in this object to the data-access lookups inside
                            // OneAdd_GyOutindent. A success later writes isout "1"; a failure
                            // writes the Tag value below.
                            dbobj.Set("isout", "10");
                            CloudDataEntity cd = OneAdd_GyOutindent(dbobj);
                            // Tag is kept outside the try so the failure write-back can use it. It
                            // is -1 when the header, style lines or SKU lines were missing, and 0
                            // for other rejections such as an empty cr_user. It also stays 0 when
                            // an exception escapes.
                            nstatus = cd.Tag;
                            ec_pro.WorkInfo = cd.MessageInfo;
                            // On success Data holds the new return dispatch code, which is stored
                            // in the progress record.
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
                            // An exception from the single-record method counts as a failure.
                            // Commit is that method's last step, so an exception means its
                            // transaction never committed.
                            ec_pro.NowStatus = -1;
                            ec_pro.WorkInfo = "生成出错:" + ex.Message;
                            fail += 1;
                        }
                        dlog.SetProgressState(dblog, ec_pro);

                        //处理失败的修改接口表状态
                        if (ec_pro.NowStatus != 1)
                        {
                            // Only failed records reach this update, and it runs on the loop's own
                            // connection, outside the per-record transaction that has already
                            // ended. With Tag -1 it writes the invalid-detail text into outsetid
                            // and isout -1. With Tag 0, including after an exception, it writes an
                            // empty outsetid and isout 0.
                            DbObject dbobj = new DbObject();
                            dbobj.Set("order_key", order_key);
                            dbobj.Set("io_id", io_id);
                            dbobj.Set("outsetid", (nstatus == -1 ? "单据明细无效" : ""));
                            dbobj.Set("outgetid", "");
                            dbobj.Set("isout", nstatus);
                            data.EditOutindentState(db, dbobj);
                        }
                    }   //循环订单结束
                    // After the loop the progress record is replaced with a closing one. When no
                    // rows were read, the initial record is reused for the summary instead.
                    ec_pro = new en_Progress(id, type, "同步结束", 1, 1, 1, "", "", "", "");
                }
                if (total == 0)
                {
                    ec_pro.WorkInfo = "处理结束：未检测到任何有效数据";
                }
                else
                {
                    // Example: 5 rows with 2 failures give the text "处理完成,本次共获取5,成功3,失败2" and
                    // RecordCount 2.
                    ec_pro.WorkInfo = "处理完成,本次共获取" + total + ",成功" + success + ",失败" + fail;
                }

                ec_logMsg.workState = 1;
                ec_logMsg.workMessage = ec_pro.WorkInfo;
                // The run's log message is written again, now with state 1 and the summary, after
                // all per-row progress entries.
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
        /// 生成一笔退货单（PC端专用）
        /// </summary>
        /// <param name="dobj">订单对象</param>
        /// <returns></returns>
        CloudDataEntity OneAdd_GyOutindent(DbObject dobj)
        {
            // Tag starts at 0. It becomes -1 for missing header, style or SKU data, and 1 only
            // after a full success; Success and MessageInfo carry the outcome text.
            CloudDataEntity c = new CloudDataEntity();
            DAOutindentAdd da = new DAOutindentAdd();
            c.Tag = 0;  //退货单ID
            // Opens its own connection and transaction, separate from the caller's. Every early
            // return rolls back, and Commit is reached only after both documents are posted and
            // the interface row is updated.
            using (DbBase db = self.GetDbBase())
            {
                db.BeginTransaction();

                string order_key = dobj.GetString("order_key");
                string io_id = dobj.GetString("io_id");
                self.CheckStringParams("聚水潭单据order_key", order_key, true, 301);
                self.CheckStringParams("聚水潭单据io_id", io_id, true, 301);

                // The header lookup receives order_key, io_id and the isout value set by the
                // caller. An empty result is reported as not found or already generated, with Tag
                // -1.
                DbObject dhard = da.Get_JST_Outindent(db, dobj);
                if (dhard == null || dhard.Count <= 0)
                {
                    c.Tag = -1;
                    c.Success = false;
                    c.MessageInfo = "单据不存在或已生成!";
                    db.Rollback();
                    return c;
                }
                // cr_user becomes the numbering user, approver, creator and acting user for both
                // documents, so an empty value stops the record here. Tag stays 0 in this case.
                if (dhard.GetValue("cr_user") == null || string.IsNullOrEmpty(dhard.GetValue("cr_user").ToString()))
                {
                    c.Success = false;
                    c.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return c;
                }
                DASystemFormBill dasbill = new DASystemFormBill(); //单据状态

                //主订单资料 
                string cruserid = dhard.GetValue("cr_user").ToString();
                string cruser = dhard.GetValue("cr_name").ToString();
                // headid is generated before the numbering call because GetID takes it together
                // with the form type and the user.
                string headid = self.NewId;
                string code = dasbill.GetID(db, EnumFormType.OutIndentSet, cruserid, headid);
                // set_date is converted once and reused for both lock-date checks and all four
                // approve/post calls. A value Convert.ToDateTime cannot parse throws, which the
                // batch loop counts as a failure.
                DateTime dtset_date = Convert.ToDateTime(dhard.GetValue("set_date"));
                string setdepot_id = dhard.GetString("setdepot_id").ToString();
                string depot_id = dhard.GetString("depot_id").ToString();

                //生成发货单表头数据
                enum_u_outindentset_d_type en_type = enum_u_outindentset_d_type.jstorder; //聚水潭电商发货单
                // The dispatch header is inserted with approve, nulled and locked at 0. It is then
                // taken through the Sure and Account steps further down.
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
                    nulled = 0,
                    locked = 0,
                    approve = 0,
                    approve_date = dhard.GetValue("cr_date"),
                    approve_user = cruserid,
                    approve_name = cruser
                };
                da.AddGYOutindent(db, en);

                //生成发货款式明细数据
                DbArray styleary = da.Get_JST_RetSellStyle(db, dobj);
                // Missing style lines end the record with Tag -1, and the rollback also removes
                // the header just inserted.
                if (styleary == null || styleary.Count <= 0)
                {
                    c.Tag = -1;
                    c.Success = false;
                    c.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return c;
                }
                // dstyle maps each source style_id to the new style-line id so SKU lines can point
                // at their style line. If two style rows share a style_id, the later id replaces
                // the earlier one.
                DbObject dstyle = new DbObject();
                foreach (DbObject item in styleary)
                {
                    string rowstyle_id = self.NewId;
                    dstyle.Set(item.GetString("style_id"), rowstyle_id);   //用于sku对该款式生成的新明细ID
                    // boxid gets an L prefix and is left-padded with zeros to five characters:
                    // "12" becomes "L00012". A longer value is kept whole, so "123456" becomes
                    // "L123456".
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
                    da.Add_u_outindentsetstyle(db, endstyle);
                }

                ////生成发货sku明细数据
                DbArray skuary = da.Get_JST_RetSellSub(db, dobj);
                // Missing SKU lines also end the record with Tag -1, rolling back the header and
                // style lines.
                if (skuary == null || skuary.Count <= 0)
                {
                    c.Tag = -1;
                    c.Success = false;
                    c.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return c;
                }
                foreach (DbObject item in skuary)
                {
                    // Each SKU line gets a new id and the style-line id looked up through dstyle
                    // by its style_id, so the style loop must run first.
                    var ensku = new
                    {
                        id = self.NewId,
                        parent_id = headid,
                        outindentsetstyleid = dstyle.GetValue(item.GetString("style_id")),
                        clothing_id = item.GetValue("clothing_id"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price"),
                        comment = item.GetValue("comment")
                    };
                    da.Add_u_outindentsetsub(db, ensku);
                }

                //更新发货定额表
                DbObject sumobj = da.GetOutindentSummany(db, headid);
                // The header totals (quantity plus the four price and cost sums) are read back
                // from the lines just inserted in this transaction, then written onto the header.
                var ensum = new
                {
                    znums = sumobj.GetValue("znums"),
                    spsums = sumobj.GetValue("spsums"),
                    jcsums = sumobj.GetValue("jcsums"),
                    xpsums = sumobj.GetValue("xpsums"),
                    jpsums = sumobj.GetValue("jpsums")
                };
                da.UpdateOutindentSummany(db, ensum, headid);

                //调用审核、登账相关基础业务操作
                // 放在这里是为了让数据库同步更新，否则直接调用接口获取到的都是无更新数据
                CloudParamEntity paramEn = new CloudParamEntity();
                // The approval steps act as the document's creating user, with the dispatch id as
                // the form id.
                paramEn.UserId = cruserid;
                paramEn.UserName = cruser;
                paramEn.Set("id", headid, CloudDataType.String);
                // The lock-date check runs against the dispatching depot (setdepot_id) and
                // set_date before anything is approved.
                BLFormCheckCommon comdata = new BLFormCheckCommon(paramEn);
                //检查上次关账截止日期是否大于关账日期
                comdata.CheckLockzmDate(db, setdepot_id, dtset_date);
                // Sure (approve) comes before Account (post). Each step gets a new domain object
                // that shares this connection and transaction.
                BLFormSureDomain bsure = new BLFormSureDomain(paramEn, db);
                bsure.ChkSureOutIndentSet(EnumFormSureType.Sure, headid, dtset_date, "聚水潭退货发货单自动审核");
                bsure = new BLFormSureDomain(paramEn, db);
                bsure.ChkSureOutIndentSet(EnumFormSureType.Account, headid, dtset_date, "聚水潭退货发货单自动登帐");

                //退货收货单数据
                //获取退货单信息
                DbObject dobjout = da.getOutindentset(db, headid);
                // The receipt is built from the dispatch as read back after posting. It carries
                // the dispatch id, the dispatch code and the totals, and d_type marks it as a
                // refund.
                string outheadid = self.NewId; //退货收货单资料，使用用于后面明细使用
                string code_out = dasbill.GetID(db, EnumFormType.OutIndent, cruserid, outheadid);
                var en_out = new
                {
                    id = outheadid,
                    bill = 0,
                    code = code_out,
                    bill_type = dobjout.GetValue("bill"),
                    outindentset_id = dobjout.GetValue("id"),
                    outindentset_code = dobjout.GetValue("code"),
                    d_type = enum_u_outindent_d_type.refund,
                    setmerchant_id = dobjout.GetString("setmerchant_id"),
                    setdepot_id = dobjout.GetString("setdepot_id"),
                    merchant_id = dobjout.GetString("merchant_id"),
                    depot_id = dobjout.GetString("depot_id"),
                    set_date = dobjout.GetValue("set_date"),
                    get_date = dobjout.GetValue("get_date"),
                    back_date = self.GetDate,
                    comment = dobjout.GetValue("comment"),
                    selltype = dobjout.GetValue("selltype"),
                    salestype = dobjout.GetValue("salestype"),
                    nulled = 0,
                    locked = 0,
                    cr_date = self.GetDate,
                    cr_userid = cruserid,
                    cr_user = cruser,
                    znums = dobjout.GetValue("znums"),
                    spsums = dobjout.GetValue("spsums"),
                    jcsums = dobjout.GetValue("jcsums"),
                    xpsums = dobjout.GetValue("xpsums"),
                    jpsums = dobjout.GetValue("jpsums")
                };
                // The receipt header is inserted through the generic table insert into
                // u_outindent.
                self.TableInsert(db, "u_outindent", en_out);
                //生成发货sku明细数据

                da.SetOutindentsetSub(db, headid, outheadid);
                // SetOutindentsetSub has just been given both header ids to fill the receipt's
                // lines. A new parameter object now carries the receipt id, so the approval steps
                // that follow act on the receipt.
                paramEn = new CloudParamEntity();
                paramEn.UserId = cruserid;
                paramEn.UserName = cruser;
                paramEn.Set("id", outheadid, CloudDataType.String);
                comdata = new BLFormCheckCommon(paramEn);
                //检查上次关账截止日期是否大于关账日期
                comdata.CheckLockzmDate(db, depot_id, dtset_date);
                // The receipt's lock-date check above used the receiving depot_id rather than
                // setdepot_id, with the same set_date. Approval then follows the same
                // Sure-then-Account order as the dispatch.
                bsure = new BLFormSureDomain(paramEn, db);
                bsure.ChkSureOutIndent(EnumFormSureType.Sure, outheadid, dtset_date, "聚水潭退货收货单自动审核");
                bsure = new BLFormSureDomain(paramEn, db);
                bsure.ChkSureOutIndent(EnumFormSureType.Account, outheadid, dtset_date, "聚水潭退货收货单自动登帐");
                //end调用审核、登账相关基础业务操作



                //更新退货流水中的退货发货单、退货收货单单据id
                DbObject frd = new DbObject();
                // The interface row records both document codes and isout "1". This runs inside
                // the same transaction, so it commits or rolls back together with the documents.
                frd.Set("order_key", order_key);
                frd.Set("io_id", io_id);
                frd.Set("outsetid", code);
                frd.Set("outgetid", code_out);
                frd.Set("isout", "1");
                da.EditOutindentState(db, frd);
                // Data returns the dispatch code, not the receipt code.
                c.Tag = 1;
                c.Data = code;
                c.MessageInfo = "退货单生成成功!";
                c.Success = true;
                db.Commit();
            }
            return c;
        }
    }
}
