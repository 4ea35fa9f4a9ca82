/*
 * Turns pending stock-movement flow rows into F100 business documents, one database transaction
 * per row. JST_InoutWaterSource reads the rows through DAInoutWater and sends each one, by its
 * type text, to a OneAdd_* builder. It counts each outcome as success, skip or failure and writes
 * progress and log records through DALog. Each builder checks its parameters, loads a head record,
 * inserts or rebuilds the head, style and SKU detail rows, refreshes prices and totals, and runs
 * review and posting. It then marks the source row with ISSell "1" and the new code and commits,
 * or rolls back and reports a Tag on any early exit. Two builders start a background task after
 * the commit to close the linked quota or transfer plan.
 */
using Cloud.DataService.BusinessLogic;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using CALDEREN.JSTInterface.DataAccess;
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace CALDEREN.JSTInterface.BusinessLogic
{
    /// <summary>
    /// The public entry point is JST_InoutWaterSource; the other methods are private. Each builder
    /// opens its own connection from self.GetDbBase and its own transaction, so a row that fails or
    /// rolls back never undoes rows committed before it in the same run.
    /// </summary>
    [ApiAttr("聚水潭流水单据生成F100业务单据处理")]
   public class BLInoutWater: BaseBusiness
    {

        /// <summary>
        /// 将聚水潭中流水单据编号（order_key）将生成F100各业务单据
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity JST_InoutWaterSource()
        {
            //结果集
            CloudDataEntity dataResult = new CloudDataEntity { Tag = 0, Success = false, MessageInfo = "" };

            // This data-access object serves only the outer connection: the source query and the
            // write-back of failed rows. Each builder creates its own instance for its own
            // transaction.
            DAInoutWater myDAInoutWater = new DAInoutWater();
            //日志对象
            DALog dalog = new DALog();

            // Here step only ever takes the values 0 and 1, and the outer catch appends it to the
            // error text. "… 0" means the failure came from the two opening DALog writes. "… 1"
            // means it came later, from the source query, a progress write or a failure
            // write-back.
            int step = 0;  //标识当前操作处理步骤标识（调试）

            // This connection is not put in a transaction here. It is used only to read the
            // pending rows and to write ISSell back for rows whose builder did not succeed.
            using (var db = self.GetDbBase())
            {
                // All DALog calls go through this log handle, not through db, so progress and log
                // records are written on their own path regardless of what happens to the business
                // transactions.
                DbLog oDbLog = self.GetDbLog();

                String operateEvent = "301进出仓流水";
                // Both records take ProgressID from the request parameters. The same id is passed
                // to every later en_Progress, so all progress updates of this run share one key.
                en_LogMessage dbLogMessage = new en_LogMessage(operateEvent, self.Get("ProgressID").Value, operateEvent, 1, "开始处理");
                en_Progress dbProgress = new en_Progress(self.Get("ProgressID").Value, operateEvent, "获取检查开始", 1, 0, 1, "获取检查开始");

                try
                {
                    // These two writes happen before step becomes 1, which is how the outer catch
                    // tells a logging failure apart from a processing failure.
                    dalog.SetLogMessage(oDbLog, dbLogMessage);
                    dalog.SetProgressState(oDbLog, dbProgress);

                    step = 1;

                    // iAllSize is set once from the row count. Inside the loop each row adds one
                    // to exactly one of iCompletedSzie, iSkipSize or iFailSize, so after a full
                    // loop the three add up to iAllSize.
                    int iAllSize = 0;
                    int iCompletedSzie = 0;
                    int iFailSize = 0;
                    int iSkipSize = 0;
                    int iIndex = 0;
                    //1.获取服务数据
                    DataTable dtSource = myDAInoutWater.Sel_JSTSource(db);

                    if (dtSource != null && dtSource.Rows.Count > 0)
                    {
                        iAllSize = dtSource.Rows.Count;
                        // This progress record carries the total count, so a reader of the
                        // progress table can compare later per-row index values against it.
                        dbProgress = new en_Progress(self.Get("ProgressID").Value, operateEvent, "获取数据开始", iAllSize, 1, 1, "已获取:" + iAllSize.ToString() + "条数据,批量处理中...");
                        dalog.SetProgressState(oDbLog, dbProgress);

                        for (int i = 0; i < dtSource.Rows.Count; i++)
                        {
                             // iIndex is 1-based for display. For example, the third row of ten is
                             // reported as index 3 with total 10.
                             iIndex = i + 1;
                            //获取同款式各SKU数据
                            string strOrderKey = dtSource.Rows[i]["order_key"].ToString();
                            // The columns are read by name through ToString, so a DBNull so_id
                            // becomes an empty string. OneAdd_MoveMSell treats an empty so_id as a
                            // transfer with no plan.
                            string strIoId = dtSource.Rows[i]["io_id"].ToString();
                            string so_id = dtSource.Rows[i]["so_id"].ToString();
                            string strModifiedType = dtSource.Rows[i]["type"].ToString();
                            string modified = dtSource.Rows[i]["modified"].ToString();
                            try
                            {
                                // A new progress object is created for each row and carries the
                                // row's io_id. Fields set on it below belong to this row only.
                                dbProgress = new en_Progress(self.Get("ProgressID").Value, operateEvent, "正在生成", iAllSize, iIndex, 0, "", "", strIoId, "");
                               
                                // mdobj is the parameter bag every builder receives. Post_feeCheck
                                // and SellSureDate are converted to int from the request
                                // parameters here, and each builder reads them back with GetString
                                // and converts them again. issell is fixed at 0 and passed as a
                                // filter to every lookup.
                                DbObject mdobj = new DbObject();
                                mdobj.Set("order_key", strOrderKey);
                                mdobj.Set("io_id", strIoId);
                                mdobj.Set("Post_feeCheck", Convert.ToInt32(self.Get("Post_feeCheck").Value));
                                mdobj.Set("SellSureDate", Convert.ToInt32(self.Get("SellSureDate").Value));
                                mdobj.Set("issell", 0);//未生成
                                // This is the result when the type text matches no case: Tag -3
                                // with Success false. The branch below counts it as a failure, not
                                // a skip, and writes ISSell -3 back to the source row.
                                CloudDataEntity dr = new CloudDataEntity { Tag = -3, Success = false, MessageInfo = "单据类型无效，不做处理：" + strModifiedType, Data = "" };
                                // The five recognised type texts each map to one builder. "采购退货"
                                // uses the outbound factory document builder. "调拨出" is the only
                                // case that also passes so_id and modified.
                                switch (strModifiedType)
                                {
                                    case "采购进仓":
                                        dr = OneAdd_Indepot(mdobj);
                                        break;

                                    case "采购退货":
                                        //复用出厂单，需要额外处理下订货及厂点编号
                                        dr = OneAdd_Outdepot(mdobj);
                                        break;

                                    case "其它出库":
                                        dr = OneAdd_Sell(mdobj);
                                        break;

                                    case "其它退货":
                                        dr = OneAdd_Outindent(mdobj);
                                        break;

                                    case "调拨出":
                                        dr = OneAdd_MoveMSell(mdobj, so_id, modified);
                                        break;
                                }

                                // WorkInfo takes the builder's message and ZhxOrder its Data. On
                                // success Data is the new document code. For an unmatched type it
                                // is the empty string from the default result.
                                dbProgress.WorkInfo = dr.MessageInfo;
                                dbProgress.ZhxOrder = dr.Data;

                                // The Tag is copied into UpStatus whatever the outcome. For
                                // example, a builder that returns Tag 1 with Success true is
                                // counted as completed, and its Tag 1 is what the source row
                                // already holds as ISSell.
                                if (dr.Success)
                                {
                                    dbProgress.NowStatus = 1;
                                    dbProgress.UpStatus = dr.Tag;//聚水潭返回状态可能订单已生成
                                    iCompletedSzie = iCompletedSzie + 1;
                                }
                                else
                                {
                                    dbProgress.NowStatus = -1;
                                    dbProgress.UpStatus = dr.Tag;
                                    // Only Tag 0 counts as a skip. Builders return it when a
                                    // difference document already exists for a return, when a
                                    // planless transfer is held until the next day, when a
                                    // transfer is already processed, and for any exception inside
                                    // OneAdd_MoveMSell. Tags -1, -2 and -3 count as failures.
                                    if (dr.Tag == 0)//单据无效或已生成
                                    {
                                        iSkipSize = iSkipSize + 1;
                                    }
                                    else
                                    {
                                        iFailSize = iFailSize + 1;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                //未处理成功：不设置
                                dbProgress.NowStatus = -1;
                                // Only exceptions that leave a builder arrive here.
                                // OneAdd_MoveMSell catches its own, so they never do. This branch
                                // does not set UpStatus, so the write-back below uses whatever
                                // UpStatus the progress object already holds.
                                dbProgress.WorkInfo = "生成出错:" + ex.Message;
                                iFailSize = iFailSize + 1;
                            }

                            //改变同步状态
                            dalog.SetProgressState(oDbLog, dbProgress);

                            //如为成功，不回写源单ISSELL类型数据
                            if (dbProgress.NowStatus != 1)
                            {
                                // A successful builder has already set ISSell "1" and sellid to
                                // the new code inside its own committed transaction. Any other
                                // outcome was rolled back there, so the state is recorded here on
                                // the outer connection. For example, "单据无效!" with Tag -3 stores
                                // ISSell -3 and that message as sellid.
                                DbObject sourceRow = new DbObject();
                                sourceRow.Set("order_key", strOrderKey);
                                sourceRow.Set("io_id", strIoId);
                                sourceRow.Set("ISSell", dbProgress.UpStatus);
                                sourceRow.Set("sellid", dbProgress.WorkInfo);
                                myDAInoutWater.EditInOutWaterState(db, sourceRow);
                            }
                            
                        }
                        //同步处理数据完成 
                        dbProgress = new en_Progress(self.Get("ProgressID").Value, operateEvent, "同步结束", 1, 1, 1, "", "", "", "");
                    }

                    // With no rows, dbProgress is still the opening "获取检查开始" object, and only its
                    // WorkInfo is overwritten before it is written again.
                    if (iAllSize == 0)
                    {
                        dbProgress.WorkInfo = "处理结束：未检测到任何有效数据";
                    }
                    else
                    {
                        // For example, five rows with three successes, one Tag 0 and one Tag -1
                        // produce "处理完成,本次共获取5,成功3,失败1,跳过1".
                        dbProgress.WorkInfo = "处理完成,本次共获取" + iAllSize.ToString() + ",成功" + iCompletedSzie.ToString() + ",失败" + iFailSize.ToString()+ ",跳过"+ iSkipSize.ToString();
                    }

                    // The log is closed with state 1 whenever the loop ran to its end, even if
                    // some rows failed. The row-level outcomes appear only in the counts within
                    // the message.
                    dbLogMessage.workState = 1;
                    dbLogMessage.workMessage = dbProgress.WorkInfo;
                    dalog.SetLogMessage(oDbLog, dbLogMessage);
                    dalog.SetProgressState(oDbLog, dbProgress);

                    // Success is true as long as the outer steps completed. Per-row failures show
                    // up only in RecordCount, which holds the failure count, and in Value, which
                    // holds the summary text.
                    dataResult.Success = true;
                    dataResult.MessageInfo = "处理完成!";
                    dataResult.RecordCount = iFailSize;
                    dataResult.Value = dbProgress.WorkInfo;

                }
                catch (Exception ex)
                {
                    // The outer catch replaces the whole result, so counts gathered before the
                    // error are not returned. The message is the exception text followed by two
                    // spaces and the step value.
                    dataResult = new CloudDataEntity { Tag = 0, Success = false, MessageInfo = ex.Message + "  " + step.ToString() };

                    //异常只回写到进度中
                    dbLogMessage = new en_LogMessage(operateEvent, self.Get("ProgressID").Value, operateEvent, -1, dataResult.MessageInfo);
                    // The failure record reuses ProgressID with total 1 and index 0, so it
                    // overwrites the run's progress state and does not add a per-row entry.
                    dbProgress = new en_Progress(self.Get("ProgressID").Value, operateEvent, "处理失败", 1, 0, 1, dataResult.MessageInfo);
                    dalog.SetLogMessage(oDbLog, dbLogMessage);
                    dalog.SetProgressState(oDbLog, dbProgress);

                }
            }
            // The result is returned from outside the using block, so the outer connection is
            // released before the caller sees it.
            return dataResult;
        }

        /// <summary>
        /// 流水单生成入库通知单
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_Indepot(DbObject dobj)
        {
            //结果集
            CloudDataEntity dataResult = new CloudDataEntity { Tag = 0, Success = false, MessageInfo = "" };

            // The inbound builder follows the sequence shared by the builders: validate, find the
            // source head, insert head and details, refresh price and totals, check the lock date,
            // review, post and mark the source. Any early return rolls back first. Exceptions are
            // not caught here and go to the per-row catch in JST_InoutWaterSource.
            DAInoutWater daInoutWater = new DAInoutWater();

            using (var db = self.GetDbBase())
            {
                // Everything below, including the document code allocation and the source-row
                // mark, runs in this one transaction. Either the whole document with its source
                // mark is committed, or none of it is.
                db.BeginTransaction();

                string strOrder_key = dobj.GetString("order_key");
                string strIoId = dobj.GetString("io_id");
                // The values were stored as int by the caller and are read back as strings, so
                // Convert.ToInt32 reverses that conversion.
                int iPost_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int iSellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int iissell = Convert.ToInt32(dobj.GetString("issell"));

                //参数校验
                self.CheckStringParams("聚水潭单据order_key", strOrder_key);
                // The four parameters are checked by the base class helpers before any query runs.
                // iSellSureDate takes part only in this check.
                self.CheckStringParams("聚水潭单据io_id", strIoId);
                self.CheckIntParams("聚水潭运费是否参与计算Post_feeCheck", iPost_feeCheck);
                self.CheckIntParams("聚水潭单据登帐日期类型SellSureDate", iSellSureDate);

                //2.可处理单据-入库通知单-厂订货
                DbObject dbData = daInoutWater.GetIndepotByMake(db, strOrder_key, strIoId, iissell);
                // The lookup tries the factory-order source first. Only when that yields null or
                // no fields does it fall back to the lookup without a dispatch. Both are filtered
                // by order_key, io_id and issell.
                if (dbData == null || dbData.Count <= 0)
                {
                    //2.可处理单据-入库通知单-无派单
                    dbData = daInoutWater.GetIndepotByNone(db, strOrder_key, strIoId, iissell);
                }

                // When neither lookup returns a head the result is Tag -3. The caller counts it as
                // a failure and stores -3 in ISSell.
                if (dbData == null || dbData.Count <= 0)
                {
                    dataResult.Tag = -3;
                    dataResult.MessageInfo = "单据无效!";

                    db.Rollback();
                    return dataResult;
                }

                // A missing supplier also gives Tag -3, so in the source table it cannot be told
                // apart from an invalid document except by the message text.
                if (dbData.GetValue("supplier_id") == null || string.IsNullOrEmpty(dbData.GetValue("supplier_id").ToString()))
                {
                    dataResult.Tag = -3;
                    dataResult.MessageInfo = "供应商无效";
                    db.Rollback();
                    return dataResult;
                }

                //2.1 表头数据
                if (dbData.GetValue("cr_user") == null || string.IsNullOrEmpty(dbData.GetValue("cr_user").ToString()))
                {
                    // cr_user is required because it is used below both as the creator of the new
                    // head and as the user for code allocation. Without it the row fails with Tag
                    // -1.
                    dataResult.Tag = -1;
                    dataResult.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return dataResult;
                }


                //订货系统--单据编号获取-需要基础平台数据访问层支持-屏蔽DBFactory泛型，转换类型
                var Bdasfb = new Cloud.Public.DataAccess.system.DASystemFormBill();
                string UserID = dbData.GetValue("cr_user").ToString();
                string UserName = dbData.GetValue("cr_name").ToString();
                string strNewID = self.NewId;
                // The internal id comes from self.NewId. The visible code comes from
                // DASystemFormBill.GetID for the MRuIndepot form type and is allocated inside this
                // transaction, so a rollback also takes back this allocation step.
                string strThisNewCode = Bdasfb.GetID(db, EnumFormType.MRuIndepot, UserID, strNewID); //指定的静态类型无法强制转化成泛型



                // set_date is parsed here because the lock-date check further down needs it as a
                // DateTime. Convert.ToDateTime throws on a value it cannot parse, and that
                // exception leaves the method.
                DateTime dtThisSetDate = Convert.ToDateTime(dbData.GetValue("set_date"));
                string lockZMTargetDepot=dbData.GetString("depot_id").ToString();
                var dbDataHead =
                    new { id = strNewID, states = 0, code = strThisNewCode,
                    bill = dbData.GetValue("bill"), cz_id = dbData.GetValue("cz_id"), cz_code = dbData.GetValue("cz_code"), selltype = dbData.GetValue("selltype"), d_type = enum_u_indepot_d_type.None, depot_id = dbData.GetString("depot_id"), merchant_id = dbData.GetString("merchant_id"),
                      supplier_id = dbData.GetString("supplier_id"), set_date = dbData.GetValue("set_date"), act_date = dbData.GetValue("set_date"), price_date = self.GetDate, comment = dbData.GetValue("comment"), znums = 0, spsums = 0, jcsums = 0, xpsums = 0, jpsums = 0,
                     cr_date = dbData.GetValue("cr_date"), cr_user = UserID, cr_name = UserName };
                // The head is inserted with states 0 and all five totals at 0. The totals are
                // overwritten after the details exist. act_date copies set_date, and price_date is
                // the current time from self.GetDate.
                daInoutWater.AddIndepot(db, dbDataHead);


                //2.2 明细表数据- u_indepotstyle
                DbArray dbDataIndepotStyle = daInoutWater.GetIndepotStyle(db, strOrder_key, strIoId, iPost_feeCheck);
                // Style detail rows are fetched with Post_feeCheck, so that flag can change which
                // rows come back. If none come back, the rollback also removes the head already
                // inserted.
                if (dbDataIndepotStyle == null || dbDataIndepotStyle.Count <= 0)
                {
                    dataResult.Tag = -1;
                    dataResult.MessageInfo = "单据款式明细不存在!";

                    db.Rollback();
                    return dataResult;
                }

                //保存款式编号，用于SKU明细关联
                DbObject dbDataStyle = new DbObject();

                // The DbObject dbDataStyle is used as a map from source style_id to the new
                // style-row id. The SKU loop below needs it to attach each SKU row to its style
                // row.
                foreach (DbObject dbRow in dbDataIndepotStyle)
                {
                    string strThisStyeDetailId = self.NewId;

                    dbDataStyle.Set(dbRow.GetString("style_id"), strThisStyeDetailId);

                    //明细数据
                    var dbDetail =
                         new { id = strThisStyeDetailId, code = strNewID, index = "L" + dbRow.GetString("boxid").PadLeft(5, '0'),
                         style_id = dbRow.GetValue("style_id"), nums = dbRow.GetValue("nums"), j_cost = dbRow.GetValue("j_cost"), j_price = dbRow.GetValue("j_price"), x_price = dbRow.GetValue("x_price"),
                           discount = dbRow.GetValue("discount"), s_price = dbRow.GetValue("s_price"), comment = dbRow.GetValue("comment") };

                    // The index column is "L" plus boxid padded on the left with zeros to five
                    // characters. For example, boxid 7 gives "L00007", while a six-character boxid
                    // such as 123456 stays unpadded as "L123456".
                    daInoutWater.AddIndepotStyle(db, dbDetail);
                }

                //2.3 尺码明细
                DbArray dbDataIndepotSKU = daInoutWater.GetIndepotSku(db,strOrder_key, strIoId, iPost_feeCheck);
                // The SKU check comes after the style rows are inserted. A missing SKU set
                // therefore rolls back both the head and the style rows.
                if (dbDataIndepotSKU == null || dbDataIndepotSKU.Count <= 0)
                {
                    dataResult.Tag = -1;
                    dataResult.MessageInfo = "单据SKU明细不存在!";

                    db.Rollback();
                    return dataResult;
                }


                foreach (DbObject dbRow in dbDataIndepotSKU)
                {
                    var dbDetailSku =
                                  new { id = self.NewId,
                                  code = strNewID, u_style_id = dbDataStyle.GetValue(dbRow.GetString("style_id")), clothing_id = dbRow.GetValue("clothing_id"), nums = dbRow.GetValue("nums"), j_cost = dbRow.GetValue("j_cost"), j_price = dbRow.GetValue("j_price"), x_price = dbRow.GetValue("x_price"),
                           discount = dbRow.GetValue("discount"), s_price = dbRow.GetValue("s_price"), comment = dbRow.GetValue("comment") };
                    // Detail rows link to the head through code = strNewID, the internal id, not
                    // through strThisNewCode. u_style_id is looked up in the style map by the SKU
                    // row's own style_id.
                    daInoutWater.AddIndepotSub(db, dbDetailSku);
                }

                //刷新货品销售价

                if (dbData.GetValue("cz_id") != null && !string.IsNullOrEmpty(dbData.GetValue("cz_id").ToString()))
                {
                    //生成入库通知单后刷新CZID
                    var dbDetailPrice = new { id = strNewID, cz_id = dbData.GetValue("cz_id").ToString() };
                    // The price refresh runs only when the source head has a non-empty cz_id. It
                    // runs before the totals are read, so any price it writes is included in the
                    // totals.
                    daInoutWater.RefreshIndepotPrice(db, dbDetailPrice);
                }

                //更新单据合计
                DbObject dbDataInSummany = daInoutWater.GetIndepotSummany(db, strNewID);

                //更新单据合计
                var dbDataHeadSummany =
                    new { znums = dbDataInSummany.GetValue("znums"), spsums = dbDataInSummany.GetValue("spsums"), jcsums = dbDataInSummany.GetValue("jcsums"), xpsums = dbDataInSummany.GetValue("xpsums"), jpsums = dbDataInSummany.GetValue("jpsums") }; daInoutWater.UpdateIndepotSummany(db, dbDataHeadSummany, strNewID);

                // By this point the head totals have been replaced with the sums read back from
                // the inserted details. The lock-date check runs under the identity of cr_user,
                // with the new id in its parameters.
                CloudParamEntity cParams = new CloudParamEntity();
                cParams.UserId = UserID;
                cParams.UserName = UserName;
                cParams.Set("id", strNewID, CloudDataType.DataText);
                BLFormCheckCommon blFormCheck = new BLFormCheckCommon(cParams);
                // The lock-date check uses the destination depot and the document's set_date. It
                // runs before review and posting, so a failure here leaves the method before any
                // status or stock change.
                blFormCheck.CheckLockzmDate(db, lockZMTargetDepot, dtThisSetDate);


                //完成后，删除0数量的明细
                daInoutWater.DeleteInDepotSubByNumsInZero(db, strNewID);


                //4审核备案 u_indepot
                var sureparams =
                    new { states = 1, chk_sure = 1, chk_date = self.GetDate, chk_user = self.UserId, chk_name = self.UserName, chk_comment = "聚水潭接口审核" };
                // Review (states 1) and posting (states 2) are two separate updates and must stay
                // in this order. Both stamp self.UserId and self.UserName, the caller's identity,
                // not the cr_user who created the head.
                daInoutWater.chkSure(db, "u_indepot", sureparams, strNewID);
                //4登帐
                var sureparams2 =
                    new { states = 2, sure = 1, sure_date = self.GetDate, sure_user = self.UserId, sure_name = self.UserName, sure_comment = "聚水潭接口登账" };
                daInoutWater.chkSure(db, "u_indepot", sureparams2, strNewID);


                //登账入库
                Cloud.Public.BusinessLogic.stock.BLFormStockCommon StockManager = new Cloud.Public.BusinessLogic.stock.BLFormStockCommon(self.Params);
                // Stock is booked only after the head is in posted state. It uses the current
                // request parameters, self.Params, not the cParams built for the lock check.
                StockManager.FormIndepot(db, strNewID);


                //---------同步外配流水单完边
                DbObject updateIo = new DbObject();
                updateIo.Set("order_key", strOrder_key);
                updateIo.Set("io_id", strIoId);
                updateIo.Set("sellid", strThisNewCode);
                updateIo.Set("ISSell", "1");//已生成
                // The source row is marked inside the same transaction as the document. A later
                // failure before the commit therefore leaves it unmarked, and JST_InoutWaterSource
                // then stores the failure Tag instead.
                daInoutWater.EditInOutWaterState(db, updateIo);
                //---------------


                dataResult.Tag = 1;//聚水潭修改状态
                // Data carries the visible document code, which the caller copies into the
                // progress record's ZhxOrder.
                dataResult.Data = strThisNewCode;
                dataResult.MessageInfo = "入库单生成成功!";//一切都处理完了
                dataResult.Success = true;

                // Commit is the last step and the result was filled in before it. If Commit
                // throws, the caller's catch counts the row as failed even though the result
                // already said success.
                db.Commit();
            }

            return dataResult;
        }

        /// <summary>
        /// 流水单生成出厂单
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_Outdepot(DbObject dobj)
        {
            //结果集
            CloudDataEntity dataResult = new CloudDataEntity { Tag = 0, Success = false, MessageInfo = "" };
            // This builder produces the outbound factory document for "采购退货" rows. Its steps and
            // rollback rules match the inbound builder, but it uses the outdepot lookups, tables
            // and stock call.
            DAInoutWater daInoutWater = new DAInoutWater();

            using (var db = self.GetDbBase())
            {
                db.BeginTransaction();

                string strOrder_key = dobj.GetString("order_key");
                string strIoId = dobj.GetString("io_id");
                int iPost_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int iSellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int iissell = Convert.ToInt32(dobj.GetString("issell"));

                //参数校验
                self.CheckStringParams("聚水潭单据order_key", strOrder_key);
                self.CheckStringParams("聚水潭单据io_id", strIoId);
                self.CheckIntParams("聚水潭运费是否参与计算Post_feeCheck", iPost_feeCheck);
                self.CheckIntParams("聚水潭单据登帐日期类型SellSureDate", iSellSureDate);

                //2.可处理单据-出厂单-跟计划单
                DbObject dbData = daInoutWater.GetOutdepotByPlan(db, strOrder_key, strIoId, iissell);
                if (dbData == null || dbData.Count <= 0)
                {
                    //2.可处理单据-出厂单-无计划单
                    dbData = daInoutWater.GetOutdepotByNone(db, strOrder_key, strIoId, iissell);
                }

                if (dbData == null || dbData.Count <= 0)
                {
                    dataResult.Tag = -3;
                    dataResult.MessageInfo = "单据无效!";
                    db.Rollback();
                    return dataResult;
                }



               
                // As on the inbound side, a missing supplier returns Tag -3 with a rollback,
                // before any row of the new document is written.
                if (dbData.GetValue("supplier_id") == null || string.IsNullOrEmpty(dbData.GetValue("supplier_id").ToString()))
                {
                    dataResult.Tag = -3;
                    dataResult.MessageInfo = "供应商无效";
                    db.Rollback();
                    return dataResult;
                }
                //2.1 表头数据
                if (dbData.GetValue("cr_user") == null || string.IsNullOrEmpty(dbData.GetValue("cr_user").ToString()))
                {
                    dataResult.Tag = -1;
                    dataResult.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return dataResult;
                }


                //订货系统--单据编号获取-需要基础平台数据访问层支持-屏蔽DBFactory泛型，转换类型
                Cloud.Public.DataAccess.system.DASystemFormBill Bdasfb = new Cloud.Public.DataAccess.system.DASystemFormBill();
                string UserID = dbData.GetValue("cr_user").ToString();
                string UserName = dbData.GetValue("cr_name").ToString();
                string strNewID = self.NewId;
                // The code is allocated with the MRuOutdepot form type, so outbound documents draw
                // from a different numbering sequence than inbound ones.
                string strThisNewCode = Bdasfb.GetID(db, EnumFormType.MRuOutdepot, UserID, strNewID); //指定的静态类型无法强制转化成泛型
                DateTime dtThisSetDate = Convert.ToDateTime(dbData.GetValue("set_date"));
                string lockZMTargetDepot = dbData.GetString("depot_id").ToString();
                var dbDataHead =
                     new { id = strNewID, states = 0, code = strThisNewCode,
                     bill = dbData.GetValue("bill"), cz_id = dbData.GetValue("cz_id"), cz_code = dbData.GetValue("cz_code"), selltype = dbData.GetValue("selltype"), salestype = dbData.GetValue("salestype"), d_type = 0, depot_id = dbData.GetString("depot_id"), merchant_id = dbData.GetString("merchant_id"),
                      supplier_id = dbData.GetString("supplier_id"), set_date = dbData.GetValue("set_date"), act_date = dbData.GetValue("set_date"), price_date = self.GetDate, comment = dbData.GetValue("comment"), znums = 0, spsums = 0, jcsums = 0, xpsums = 0, jpsums = 0,
                     cr_date = dbData.GetValue("cr_date"), cr_user = UserID, cr_name = UserName };
                // Unlike the inbound head, this head also copies salestype and sets d_type to the
                // literal 0. The totals start at 0 and are filled after the details are inserted.
                daInoutWater.AddOutdepot(db, dbDataHead);

                //2.2 明细表数据- u_Outdepotstyle
                DbArray dbDataoutdepotStyle = daInoutWater.GetOutdepotStyle(db, strOrder_key, strIoId, iPost_feeCheck);
                // An empty style set rolls back the head insert above and returns Tag -1.
                if (dbDataoutdepotStyle == null || dbDataoutdepotStyle.Count <= 0)
                {
                    dataResult.Tag = -1;
                    dataResult.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return dataResult;
                }

                //保存款式编号，用于SKU明细关联
                DbObject dbDataStyle = new DbObject();
                // Style rows get fresh ids here, and the style_id map built in this loop is the
                // only link the SKU rows below have to them.
                foreach (DbObject dbRow in dbDataoutdepotStyle)
                {
                    string strThisStyeDetailId = self.NewId;

                    dbDataStyle.Set(dbRow.GetString("style_id"), strThisStyeDetailId);

                    //明细数据
                    var dbDetail =
                         new { id = strThisStyeDetailId, code = strNewID, index = "L" + dbRow.GetString("boxid").PadLeft(5, '0'),
                         style_id = dbRow.GetValue("style_id"), nums = dbRow.GetValue("nums"), j_cost = dbRow.GetValue("j_cost"), j_price = dbRow.GetValue("j_price"), x_price = dbRow.GetValue("x_price"),
                           discount = dbRow.GetValue("discount"), s_price = dbRow.GetValue("s_price"), comment = dbRow.GetValue("comment") };
                    daInoutWater.AddOutdepotStyle(db, dbDetail);
                }

                //2.3 尺码明细
                DbArray dbDataOutdepotSKU = daInoutWater.GetOutdepotSku(db, strOrder_key, strIoId, iPost_feeCheck);
                // A missing SKU set undoes the head and the style rows inserted so far.
                if (dbDataOutdepotSKU == null || dbDataOutdepotSKU.Count <= 0)
                {
                    dataResult.Tag = -1;
                    dataResult.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return dataResult;
                }

                foreach (DbObject dbRow in dbDataOutdepotSKU)
                {
                    var dbDetailSku =
                                  new { id = self.NewId,
                                  code = strNewID, u_style_id = dbDataStyle.GetValue(dbRow.GetString("style_id")), clothing_id = dbRow.GetValue("clothing_id"), nums = dbRow.GetValue("nums"), j_cost = dbRow.GetValue("j_cost"), j_price = dbRow.GetValue("j_price"), x_price = dbRow.GetValue("x_price"),
                           discount = dbRow.GetValue("discount"), s_price = dbRow.GetValue("s_price"), comment = dbRow.GetValue("comment") };
                    // Each SKU row gets its own fresh id from self.NewId and points to the head by
                    // internal id and to its style row through the map.
                    daInoutWater.AddOutdepotSub(db, dbDetailSku);
                }

                //刷新货品销售价
                if (dbData.GetValue("cz_id") != null && !string.IsNullOrEmpty(dbData.GetValue("cz_id").ToString()))
                {
                    var dbDetailPrice = new { id = strNewID, cz_id = dbData.GetValue("cz_id").ToString() };
                    // The refresh takes the head id and the source cz_id. It is skipped when cz_id
                    // is missing or empty, and then prices stay as copied from the source rows.
                    daInoutWater.RefreshOutdepotPrice(db, dbDetailPrice);
                }

                //更新单据合计
                DbObject dbDataOutSummany = daInoutWater.GetOutdepotSummany(db, strNewID);

                //更新单据合计
                var dbDataHeadSummany =
                    new { znums = dbDataOutSummany.GetValue("znums"), spsums = dbDataOutSummany.GetValue("spsums"), jcsums = dbDataOutSummany.GetValue("jcsums"), xpsums = dbDataOutSummany.GetValue("xpsums"), jpsums = dbDataOutSummany.GetValue("jpsums") }; daInoutWater.UpdateOutdepotSummany(db, dbDataHeadSummany, strNewID);

                CloudParamEntity cParams = new CloudParamEntity();
                cParams.UserId = UserID;
                cParams.UserName = UserName;
                cParams.Set("id", strNewID, CloudDataType.DataText);
                BLFormCheckCommon blFormCheck = new BLFormCheckCommon(cParams);
                // The lock-date check covers only the depot_id of the source head, with set_date
                // as the date.
                blFormCheck.CheckLockzmDate(db, lockZMTargetDepot, dtThisSetDate);

                //完成后，删除0数量的明细
                daInoutWater.DeleteOutDepotSubByNumsInZero(db, strNewID);



                //4审核备案 u_Outdepot
                var sureparams =
                    new { states = 1, chk_sure = 1, chk_date = self.GetDate, chk_user = self.UserId, chk_name = self.UserName, chk_comment = "聚水潭接口审核" };
                // The table name "u_Outdepot" is passed as text to the same chkSure call the
                // inbound builder uses. Review (states 1) must come before posting (states 2).
                daInoutWater.chkSure(db, "u_Outdepot", sureparams, strNewID);
                //4登帐 chk
                var sureparams2 =
                    new { states = 2, sure = 1, sure_date = self.GetDate, sure_user = self.UserId, sure_name = self.UserName, sure_comment = "聚水潭接口登账" };
                daInoutWater.chkSure(db, "u_Outdepot", sureparams2, strNewID);

                //登账出库
                Cloud.Public.BusinessLogic.stock.BLFormStockCommon StockManager = new Cloud.Public.BusinessLogic.stock.BLFormStockCommon(self.Params);
                // Stock is booked out only after both status updates have run in this transaction.
                StockManager.FormOutdepot(db, strNewID);



                //---------同步外配流水单完边
                DbObject updateIo = new DbObject();
                updateIo.Set("order_key", strOrder_key);
                updateIo.Set("io_id", strIoId);
                updateIo.Set("sellid", strThisNewCode);
                updateIo.Set("ISSell", "1");//已生成
                // Marking the source row here ties ISSell "1" and the new code to the same commit
                // as the outbound document.
                daInoutWater.EditInOutWaterState(db, updateIo);
                //---------------


                dataResult.Tag = 1;//聚水潭修改状态
                dataResult.Data = strThisNewCode;
                // Data holds the new code, and the message text below is what ends up in the
                // progress record.
                dataResult.MessageInfo = "次品退厂单生成成功!";
                //所有工作完成后 设置返回结果集;//一切都处理完了
                dataResult.Success = true;

                // The commit covers allocation, head, details, status updates, stock booking and
                // the source mark together.
                db.Commit();
            }

            return dataResult;
        }

        /// <summary>
        /// 流水单生成发货单
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_Sell(DbObject dobj)
        {
            //结果集
            CloudDataEntity dataResult = new CloudDataEntity { Tag = 0, Success = false, MessageInfo = "" };
            // This builder fills an existing sales delivery instead of creating one. It takes that
            // document's id and code, replaces its details with the flow-row details, posts it,
            // and afterwards starts a quota close on a separate task.
            DAInoutWater daInoutWater = new DAInoutWater();

            using (var db = self.GetDbBase())
            {
                db.BeginTransaction();

                string strOrder_key = dobj.GetString("order_key");
                string strIoId = dobj.GetString("io_id");
                int iPost_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int iSellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int iissell = Convert.ToInt32(dobj.GetString("issell"));

                //参数校验
                self.CheckStringParams("聚水潭单据order_key", strOrder_key);
                self.CheckStringParams("聚水潭单据io_id", strIoId);
                self.CheckIntParams("聚水潭运费是否参与计算Post_feeCheck", iPost_feeCheck);
                self.CheckIntParams("聚水潭单据登帐日期类型SellSureDate", iSellSureDate);

                //发货单要去掉明细
                DbObject dbData = daInoutWater.GetSell(db, strOrder_key, strIoId, iissell);
                if (dbData == null || dbData.Count <= 0)
                {
                    dataResult.Tag = -3;
                    dataResult.MessageInfo = "单据不存在或已生成!";
                    db.Rollback();
                    return dataResult;
                }
                // A head without cz_id returns Tag -2. The caller counts this as a failure, and
                // cz_id is needed below both for the price refresh and as the quota id.
                if (dbData.GetValue("cz_id") == null || string.IsNullOrEmpty(dbData.GetValue("cz_id").ToString()))
                {
                    dataResult.Tag = -2;
                    dataResult.MessageInfo = "非F100推送单据";
                    db.Rollback();
                    return dataResult;
                }

                //2.1 表头数据
                if (dbData.GetValue("cr_user") == null || string.IsNullOrEmpty(dbData.GetValue("cr_user").ToString()))
                {
                    dataResult.Tag = -1;
                    dataResult.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return dataResult;
                }

                // The quota id is taken from cz_id before the commit, because the background task
                // started after the commit needs it.
                string UserID = dbData.GetValue("cr_user").ToString();
                string UserName = dbData.GetValue("cr_name").ToString();
                string quota_id=dbData.GetString("cz_id");
                string strNewID = dbData.GetString("id");
                string strThisNewCode = dbData.GetString("code");

                // id and code are the existing document's, not newly allocated ones. The call that
                // follows deletes the details copied in from the order, so the inserts below
                // replace them and are not added on top.
                DateTime dtThisSetDate = Convert.ToDateTime(dbData.GetValue("set_date"));

                //2.2 删除订货引用过来的明细
                daInoutWater.DeleteSellStySub(db, strNewID);

                //2.3 明细表数据- u_sellstyle
                DbArray dbDataSellStyle = daInoutWater.GetSellStyle(db, strOrder_key, strIoId, iPost_feeCheck);
                // If the flow row has no style details, the rollback also restores the details
                // deleted just above.
                if (dbDataSellStyle == null || dbDataSellStyle.Count <= 0)
                {
                    dataResult.Tag = -1;
                    dataResult.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return dataResult;
                }

                //保存款式编号，用于SKU明细关联
                DbObject dbDataStyle = new DbObject();
                // The style map is built the same way as in the other builders. The delivery's new
                // style rows keep the existing head id in their code column.
                foreach (DbObject dbRow in dbDataSellStyle)
                {
                    string strThisStyeDetailId = self.NewId;

                    dbDataStyle.Set(dbRow.GetString("style_id"), strThisStyeDetailId);

                    //明细数据
                    var dbDetail =
                        new { id = strThisStyeDetailId, code = strNewID, index = "L" + dbRow.GetString("boxid").PadLeft(5, '0'),
                        style_id = dbRow.GetValue("style_id"), nums = dbRow.GetValue("nums"), j_cost = dbRow.GetValue("j_cost"), j_price = dbRow.GetValue("j_price"), x_price = dbRow.GetValue("x_price"),
                          discount = dbRow.GetValue("discount"), s_price = dbRow.GetValue("s_price"), comment = dbRow.GetValue("comment") };

                    daInoutWater.AddSellStyle(db, dbDetail);
                }

                //2.3 尺码明细
                DbArray dbDataSellSKU = daInoutWater.GetSellSku(db, strOrder_key, strIoId, iPost_feeCheck);
                // With no SKU rows, the rollback undoes both the deletion and the new style rows.
                if (dbDataSellSKU == null || dbDataSellSKU.Count <= 0)
                {
                    dataResult.Tag = -1;
                    dataResult.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return dataResult;
                }


                foreach (DbObject dbRow in dbDataSellSKU)
                {
                    var dbDetailSku =
                                  new { id = self.NewId,
                                  code = strNewID, u_style_id = dbDataStyle.GetValue(dbRow.GetString("style_id")), clothing_id = dbRow.GetValue("clothing_id"), nums = dbRow.GetValue("nums"), j_cost = dbRow.GetValue("j_cost"), j_price = dbRow.GetValue("j_price"), x_price = dbRow.GetValue("x_price"),
                           discount = dbRow.GetValue("discount"), s_price = dbRow.GetValue("s_price"), comment = dbRow.GetValue("comment") };
                    // SKU rows attach to the new style rows through the map built in the previous
                    // loop.
                    daInoutWater.AddSellSub(db, dbDetailSku);
                }

                //刷新货品销售价
                var dbDetailPrice = new { id = strNewID, cz_id = dbData.GetValue("cz_id").ToString() };
                // Unlike the inbound, outbound and return builders, the refresh here runs
                // unconditionally, because the check above has already required cz_id.
                daInoutWater.RefreshSellPrice(db, dbDetailPrice);

                //更新单据合计
                DbObject dbDataSellSummany = daInoutWater.GetSellSummany(db, strNewID);

                //更新单据合计
                var dbDataHeadSummany =
                    new { znums = dbDataSellSummany.GetValue("znums"), spsums = dbDataSellSummany.GetValue("spsums"), jcsums = dbDataSellSummany.GetValue("jcsums"), xpsums = dbDataSellSummany.GetValue("xpsums"), jpsums = dbDataSellSummany.GetValue("jpsums"), bill = dbData.GetValue("bill"), comment = dbData.GetValue("comment"), selltype = dbData.GetValue("selltype") };
                // The totals update also rewrites bill, comment and selltype from the source head,
                // so those fields on the existing delivery take the source values.
                daInoutWater.UpdateSellSummany(db, dbDataHeadSummany, strNewID);

                // Review and posting both use set_date and the cr_user identity. The posting's
                // final flag is read as a boolean from the system parameter P1006009.
                daInoutWater.ChkSure(db, strNewID, dtThisSetDate, UserID, UserName, "聚水潭发货单自动审核", true);
                daInoutWater.Sure(db, strNewID, dtThisSetDate, UserID, UserName, "聚水潭发货单自动登帐",self.SystemParams.GetBoolean(Cloud.Public.Entity.enumForceGuid.P1006009.ToString()));


                ////---------同步外配流水单完边
                DbObject updateIo = new DbObject();
                updateIo.Set("order_key", strOrder_key);
                updateIo.Set("io_id", strIoId);
                updateIo.Set("sellid", strThisNewCode);
                updateIo.Set("ISSell", "1");//已生成
                // The source row is marked with the existing delivery's code, so sellid refers to
                // a document that existed before this run.
                daInoutWater.EditInOutWaterState(db, updateIo);
                ////---------------

                dataResult.Tag = 1;//聚水潭修改状态
                dataResult.Data = strThisNewCode;
                dataResult.MessageInfo = "发货单生成成功!";//一切都处理完了
                dataResult.Success = true;
                // The result is filled in before the commit, and the background task starts only
                // after the commit succeeds.
                db.Commit();

                // The task starts after Commit, so the delivery is already committed when the task
                // opens its own connection. Nothing waits for the task. The result is returned at
                // once, and the task's outcome never reaches the counts kept by
                // JST_InoutWaterSource.
                Task.Factory.StartNew(() => Task_OvSureQuota(db, self,quota_id));

            }

            return dataResult;
        }

        /// <summary>
        /// Closes the quota for the given order id. It works on its own connection from GetDbBase,
        /// which it disposes, and the passed connection is not used.
        /// </summary>
        private void Task_OvSureQuota(DbBase myDb, BaseBusiness mySelf, string quota_id)
        {
            using (DbBase quotaDb = mySelf.GetDbBase())
            {
                // The domain object is built from mySelf.Params and the task's own connection, and
                // the close date is mySelf.GetDate at the time the task runs.
                BLFormSureDomain curBLL = new BLFormSureDomain(mySelf.Params, quotaDb);
                curBLL.OvSureQuota(quota_id, mySelf.GetDate);
            }
        }
        /// <summary>
        /// 流水单生成退货单
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_Outindent(DbObject dobj)
        {
            //结果集
            CloudDataEntity dataResult = new CloudDataEntity { Tag = 0, Success = false, MessageInfo = "" };
            // This builder fills an existing return receipt like the sales builder does. It adds a
            // difference check: when the receipt shows differences, it creates and posts a
            // difference delivery in the same transaction.
            DAInoutWater daInoutWater = new DAInoutWater();
            using (var db = self.GetDbBase())
            {
                db.BeginTransaction();

                string strOrder_key = dobj.GetString("order_key");
                string strIoId = dobj.GetString("io_id");
                int iPost_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int iSellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int iissell = Convert.ToInt32(dobj.GetString("issell"));

                //参数校验
                self.CheckStringParams("聚水潭单据order_key", strOrder_key);
                self.CheckStringParams("聚水潭单据io_id", strIoId);
                self.CheckIntParams("聚水潭运费是否参与计算Post_feeCheck", iPost_feeCheck);
                self.CheckIntParams("聚水潭单据登帐日期类型SellSureDate", iSellSureDate);

                //退货单要去掉明细
                DbObject dbData = daInoutWater.GetOutindent(db, strOrder_key, strIoId, iissell);
                if (dbData == null || dbData.Count <= 0)
                {
                    dataResult.Tag = -3;
                    dataResult.MessageInfo = "单据不存在或已生成!";
                    db.Rollback();
                    return dataResult;
                }
              
                if (dbData.GetValue("cz_id") == null || string.IsNullOrEmpty(dbData.GetValue("cz_id").ToString()))
                {
                    dataResult.Tag = -2;
                    dataResult.MessageInfo = "非F100推送单据";
                    db.Rollback();
                    return dataResult;
                }
                //2.1 表头数据
                if (dbData.GetValue("cr_user") == null || string.IsNullOrEmpty(dbData.GetValue("cr_user").ToString()))
                {
                    dataResult.Tag = -1;
                    dataResult.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return dataResult;
                }

                // The numbering object is used here only to allocate a code for a difference
                // delivery. The return receipt itself keeps its existing id and code.
                var Bdasfb = new Cloud.Public.DataAccess.system.DASystemFormBill();
                string UserID = dbData.GetValue("cr_user").ToString();
                string UserName = dbData.GetValue("cr_name").ToString();
                string strNewID = dbData.GetString("id");
                string strThisNewCode = dbData.GetString("code");
                DateTime dtThisSetDate = Convert.ToDateTime(dbData.GetValue("set_date"));
                // The next call removes the details copied in from the order before the flow-row
                // details are inserted. A later rollback restores them.
                string lockZMTargetDepot = dbData.GetString("depot_id").ToString();  

                //2.2 删除订货引用过来的明细
                daInoutWater.DeleteOutindentStySub(db, strNewID);

                //2.3 明细表数据- u_outindentstyle
                DbArray dbDataSellStyle = daInoutWater.GetOutindentStyle(db, strOrder_key, strIoId, iPost_feeCheck);
                // If there are no style details, the rollback returns the receipt to its state
                // before the deletion.
                if (dbDataSellStyle == null || dbDataSellStyle.Count <= 0)
                {
                    dataResult.Tag = -1;
                    dataResult.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return dataResult;
                }

                //保存款式编号，用于SKU明细关联
                DbObject dbDataStyle = new DbObject();
                // Each style row gets a fresh id recorded in the map under its style_id, and the
                // SKU rows use the map to find their parent style row.
                foreach (DbObject dbRow in dbDataSellStyle)
                {
                    string strThisStyeDetailId = self.NewId;

                    dbDataStyle.Set(dbRow.GetString("style_id"), strThisStyeDetailId);

                    //明细数据
                    var dbDetail =
                        new { id = strThisStyeDetailId, code = strNewID, index = "L" + dbRow.GetString("boxid").PadLeft(5, '0'),
                        style_id = dbRow.GetValue("style_id"), nums = dbRow.GetValue("nums"), j_cost = dbRow.GetValue("j_cost"), j_price = dbRow.GetValue("j_price"), x_price = dbRow.GetValue("x_price"),
                          discount = dbRow.GetValue("discount"), s_price = dbRow.GetValue("s_price"), comment = dbRow.GetValue("comment") };

                    daInoutWater.AddOutindentStyle(db, dbDetail);
                }

                //2.3 尺码明细
                DbArray dbDataSellSKU = daInoutWater.GetOutindentSku(db, strOrder_key, strIoId, iPost_feeCheck);
                // The SKU check comes after the style inserts, so the rollback here also undoes
                // the style rows.
                if (dbDataSellSKU == null || dbDataSellSKU.Count <= 0)
                {
                    dataResult.Tag = -1;
                    dataResult.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return dataResult;
                }

                foreach (DbObject dbRow in dbDataSellSKU)
                {
                    var dbDetailSku =
                                  new { id = self.NewId,
                                  code = strNewID, u_style_id = dbDataStyle.GetValue(dbRow.GetString("style_id")), clothing_id = dbRow.GetValue("clothing_id"), nums = dbRow.GetValue("nums"), j_cost = dbRow.GetValue("j_cost"), j_price = dbRow.GetValue("j_price"), x_price = dbRow.GetValue("x_price"),
                           discount = dbRow.GetValue("discount"), s_price = dbRow.GetValue("s_price"), comment = dbRow.GetValue("comment") };
                    daInoutWater.AddOutindentSub(db, dbDetailSku);
                }

                //刷新货品销售价
                if (dbData.GetValue("cz_id") != null && !string.IsNullOrEmpty(dbData.GetValue("cz_id").ToString()))
                {
                    var dbDetailPrice = new { id = strNewID, cz_id = dbData.GetValue("cz_id").ToString() };
                    // The refresh uses the receipt id and the source cz_id and runs before the
                    // totals query, so refreshed prices feed into the totals.
                    daInoutWater.RefreshOutindentPrice(db, dbDetailPrice);
                }

                //更新单据合计
                DbObject dbDataSellSummany = daInoutWater.GetOutindentSummany(db, strNewID);

                //更新单据合计
                var dbDataHeadSummany =
                    new { znums = dbDataSellSummany.GetValue("znums"), spsums = dbDataSellSummany.GetValue("spsums"), jcsums = dbDataSellSummany.GetValue("jcsums"), xpsums = dbDataSellSummany.GetValue("xpsums"), jpsums = dbDataSellSummany.GetValue("jpsums"), bill = dbData.GetValue("bill"), comment = dbData.GetValue("comment") };
                // As in the sales builder, bill and comment on the receipt head are overwritten
                // from the source head together with the totals.
                daInoutWater.UpdateOutindentSummany(db, dbDataHeadSummany, strNewID);

                CloudParamEntity cParams = new CloudParamEntity();
                cParams.UserId = UserID;
                cParams.UserName = UserName;
                cParams.Set("id", strNewID, CloudDataType.DataText);
                BLFormCheckCommon blFormCheck = new BLFormCheckCommon(cParams);
                // The lock-date check runs for the receipt's depot_id only and uses the cr_user
                // identity from cParams.
                blFormCheck.CheckLockzmDate(db, lockZMTargetDepot, dtThisSetDate);


                BLFormSureDomain bldomain = new BLFormSureDomain(cParams, db);
                // Each stage gets a new domain object. Review (Sure) comes before posting (Exe),
                // and both use set_date and the cr_user identity.
                bldomain.ChkSureOutIndent(EnumFormSureType.Sure, strNewID, dtThisSetDate, "聚水潭退货收货单自动审核");

                bldomain = new BLFormSureDomain(cParams, db);
                bldomain.ChkSureOutIndent(EnumFormSureType.Exe, strNewID, dtThisSetDate, "聚水潭退货收货单自动登帐");

                // The return receipt, the difference check, the difference delivery and the source
                // mark below are committed together at the end.
                ////---------同步外配流水单完边
                string diffOut = "";

                // If a difference document already exists for this return, nothing is kept and the
                // method returns with Tag 0 and Success false. The caller counts that as a skip.
                bool diffExists = daInoutWater.existsOutindetnsetcy(db, strNewID);
                if (diffExists)
                {
                    dataResult.MessageInfo = "已生成差异处理单据，不允许此操作！";
                    db.Rollback();
                    return dataResult;
                }

                // The helper fills a work table from the receipt and its cz_id and returns that
                // table's name. existsCy checks the rows in it, and the two insert calls below
                // copy their style and SKU rows from it.
                string settable = daInoutWater.InsertcyTemptable(db, strNewID, dbData.GetValue("cz_id").ToString());
                if (daInoutWater.existsCy(db,settable))
                {
                    string diffNewID = self.NewId;
                    string diffNewCode = Bdasfb.GetID(db, EnumFormType.NewCThuoShou, UserID, diffNewID); //指定的静态类型无法强制转化成泛型
                    // The suffix carries the new difference code. For example, a receipt with
                    // differences ends its message with "，检查到收货差异，已自动生成差异发货单：" followed by that
                    // code.
                    diffOut = "，检查到收货差异，已自动生成差异发货单：" + diffNewCode;
                    var dbdata =
                        new { id = diffNewID, states = 0, code = diffNewCode,
                        bill = dbData.GetValue("bill"), selltype = "退收差异", d_type = -1, cz_id = strNewID, cz_code = strThisNewCode, setmerchant_id = dbData.GetString("merchant_id"), setdepot_id = dbData.GetString("depot_id"), depot_id = dbData.GetString("setdepot_id"),
                        merchant_id = dbData.GetString("setmerchant_id"), print_date = self.GetDate, set_date = dtThisSetDate, get_date = self.GetDate, comment = "退货收货单["+ strThisNewCode+"]收货差异处理", chk_sure = 0, sure = 0, getchk_sure = 0, get_sure = 0, byref = true,
                        cr_date = self.GetDate, cr_user = self.UserId, cr_name = self.UserName };
                    
                    // The head is written straight to u_sell through the base class, with zero
                    // review and posting flags, so the ChkSure and Sure calls below are the only
                    // steps that advance it.
                    self.TableInsert(db, "u_sell", dbdata);
                    daInoutWater.insertOutsetStyle(db, settable, dbdata.id);
                    daInoutWater.insertOutsetSub(db, settable, dbdata.id);
                    // The style and SKU rows are copied from the work table before the totals are
                    // computed, so the totals reflect the copied rows.
                    daInoutWater.updateOutsetSummanry(db, dbdata.id);
                   
                    // The difference delivery is reviewed and posted under cr_user with the
                    // receipt's set_date. The posting flag comes from the same P1006009 system
                    // parameter as the sales builder.
                    daInoutWater.ChkSure(db, dbdata.id, dtThisSetDate, UserID, UserName, "聚水潭退货收货差异发货单自动审核", true); 
                    daInoutWater.Sure(db, dbdata.id, dtThisSetDate, UserID, UserName, "聚水潭退货收货差异发货单自动登帐", self.SystemParams.GetBoolean(Cloud.Public.Entity.enumForceGuid.P1006009.ToString()));
                                    

                }
                DbObject updateIo = new DbObject();
                updateIo.Set("order_key", strOrder_key);
                updateIo.Set("io_id", strIoId);
                updateIo.Set("sellid", strThisNewCode);
                updateIo.Set("ISSell", "1");//已生成
                // The source row is marked whether or not a difference delivery was created, and
                // sellid always holds the receipt code, never the difference code.
                daInoutWater.EditInOutWaterState(db, updateIo);
                ////---------------


                dataResult.Tag = 1;//聚水潭修改状态
                dataResult.Data = strThisNewCode;
                // The difference code reaches the caller only through this message, while Data
                // keeps the receipt code.
                dataResult.MessageInfo = "退货收货单生成成功!" + diffOut;//一切都处理完了

                dataResult.Success = true;
                db.Commit();

            }

            return dataResult;
        }

        /// <summary>
        /// 流水单生成 调拨通知单
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_MoveMSell(DbObject dobj, string so_id, string modified)
        {
            //结果集
            CloudDataEntity dataResult = new CloudDataEntity { Tag = 0, Success = false, MessageInfo = "" };

            // This builder recreates a transfer document from a flow row. It picks the same-area
            // or cross-area tables by d_type and runs the four review and posting stages. Unlike
            // the other builders, it catches every exception and returns Tag 0, which the caller
            // counts as a skip.
            DAInoutWater daInoutWater = new DAInoutWater();
            // step records how far the build got, and the catch appends it to the message. For
            // example "… 3" means the failure came after the style rows were written, while
            // fetching or inserting SKU rows or refreshing prices.
            int step = 0;
            try
            {
                using (var db = self.GetDbBase())
                {
                    db.BeginTransaction();

                    string strOrder_key = dobj.GetString("order_key");
                    string strIoId = dobj.GetString("io_id");
                    int iPost_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                    int iSellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                    int iissell = Convert.ToInt32(dobj.GetString("issell"));

                    //参数校验
                    self.CheckStringParams("聚水潭单据order_key", strOrder_key);
                    self.CheckStringParams("聚水潭单据io_id", strIoId);
                    self.CheckIntParams("聚水潭运费是否参与计算Post_feeCheck", iPost_feeCheck);
                    self.CheckIntParams("聚水潭单据登帐日期类型SellSureDate", iSellSureDate);

                    /*
                     直接调拨单，无计划：
                        优先判断跨区/同区
                            更新调拨单及调拨单明细状态并再插入
                        无会直接生成跨区/同区订单
                    调拨计划下发的调拨单 带计划（订货系统中的同区/跨区）：
                        直接按照对应的ID更新（更新这个计划单状态）
                     */


                    DbObject main_data = new DbObject();

                    // With no so_id the transfer has no plan and is looked up with
                    // GetMoveMSellByNone. With an so_id it is looked up through the plan with
                    // GetMoveMSellByMovePlan. Only the planless path has the date rule below.
                    if (string.IsNullOrEmpty(so_id))
                    {
                        DateTime modified_date = Convert.ToDateTime(modified);
                        // now_date is today's date at midnight, built by formatting DateTime.Now
                        // without its time and parsing it back.
                        DateTime now_date = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));

                        // Only rows modified before today's midnight go ahead. A row modified
                        // yesterday at 23:59 is processed, while one modified today at 00:01 gets
                        // Tag 0 and is picked up again on a later run. An unparsable modified
                        // value throws and ends in the catch below.
                        if (DateTime.Compare(modified_date, now_date) < 0)
                        {
                            main_data = daInoutWater.GetMoveMSellByNone(db, strOrder_key, strIoId, iissell);

                        }
                        else
                        {
                            // The hold is reported with Tag 0, so the caller counts it as a skip
                            // and stores ISSell 0.
                            dataResult = new CloudDataEntity { Tag = 0, Success = false, MessageInfo = "聚水潭自行发起的调拨单控制次日生成" };
                            db.Rollback();
                            return dataResult;
                        }
                    }
                    else
                    {
                        //调拨计划下发的调拨单则按so_id 到对应的调拨表中找，如果找到的话则设置，未找到则终止不处理
                        main_data = daInoutWater.GetMoveMSellByMovePlan(db, strOrder_key, strIoId, iissell);

                    }


                    // Both lookups end here when nothing is found, with Tag -3 and a rollback.
                    if (main_data == null || main_data.Count <= 0)
                    {
                        dataResult.Tag = -3;
                        dataResult.MessageInfo = "单据无效!";
                        db.Rollback();
                        return dataResult;
                    }

                    //2.1 表头数据
                    if (main_data.GetValue("cr_user") == null || string.IsNullOrEmpty(main_data.GetValue("cr_user").ToString()))
                    {
                        // cr_user becomes the creator of the new head and the user for code
                        // allocation, so a missing value stops the row with Tag -1.
                        dataResult.Tag = -1;
                        dataResult.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                        db.Rollback();
                        return dataResult;
                    }


                    //订货系统--单据编号获取-需要基础平台数据访问层支持-屏蔽DBFactory泛型，转换类型
                    var Bdasfb = new Cloud.Public.DataAccess.system.DASystemFormBill();

                    //调拨单明细
                    //调拨通知单表头
                    string cz_id = main_data.GetString("cz_id");
                    string cz_code = main_data.GetString("cz_code");
                    string UserID = main_data.GetValue("cr_user").ToString();
                    string UserName = main_data.GetValue("cr_name").ToString();
                    // d_type decides everything that depends on the transfer kind below: the table
                    // names, the form type used for numbering, and the set of review and posting
                    // calls.
                    int d_type = main_data.GetInt32("d_type");
                    DateTime dtThisSetDate = Convert.ToDateTime(main_data.GetValue("set_date"));
                    string lockZMSource = main_data.GetString("setdepot_id").ToString();
                    string lockZMTargetDepot = main_data.GetString("depot_id").ToString();

                    // d_type 0 selects the same-area tables u_move, u_movestyle and u_movesub. Any
                    // other value selects u_msell, u_msellstyle and u_msellsub.
                    string d_type_text = d_type == 0 ? "同区" : "跨区";
                    string move_body_table_name = d_type == 0 ? "u_move" : "u_msell";
                    string move_style_table_name = move_body_table_name + "style";
                    string move_sub_table_name = move_body_table_name + "sub";




                    //检查调拨单是否为「新增」状态打，则需要先删除
                    DbObject ds_main = daInoutWater.getMoveOrMsell(db, move_body_table_name, cz_id);
                    // getMoveOrMsell looks up an earlier document built from the same cz_id in the
                    // selected table. If one exists in state 0 with no review or posting, it is
                    // replaced. If it has moved further, the row is refused.
                    int existsBill = 0;
                    if (ds_main.Count > 0)
                    {
                        // Any positive states, chk_sure or sure value counts as already processed.
                        // The method then returns the default Tag 0 with a message naming both
                        // codes, so the caller records a skip.
                        if (ds_main.GetInt32("states") > 0 || ds_main.GetInt32("chk_sure") > 0 || ds_main.GetInt32("sure") > 0)
                        {
                            dataResult.MessageInfo = cz_code + " 此"+d_type_text+"调拨通知单对应调拨单" + ds_main.GetString("code") + "已处理！";
                            db.Rollback();
                            return dataResult;
                        }
                        else
                        {
                            existsBill = 1;
                        }
                    }

                    if (existsBill > 0)
                    {
                        //删除明细
                        db.Delete("u_logistics", new { code = ds_main.GetString("id") });
                        db.Delete(move_sub_table_name, new { code = ds_main.GetString("id") });
                        db.Delete(move_style_table_name, new { code = ds_main.GetString("id") });
                        //删除u_msell 或 u_move
                        db.Delete(move_body_table_name, new { id = ds_main.GetString("id") });

                    }

                    string strNewID = self.NewId;
                    // The numbering sequence follows d_type: MRuMoveApp for same-area and
                    // MRuMsellApp for cross-area, allocated under the cr_user identity.
                    string strThisNewCode = Bdasfb.GetID(db, d_type == 0 ? EnumFormType.MRuMoveApp : EnumFormType.MRuMsellApp, UserID, strNewID); //指定的静态类型无法强制转化成泛型

                    step = 1;
                    // The head starts with states 0, all review and posting flags 0 and zero
                    // totals. It copies both the sending side (setmerchant_id, setdepot_id) and
                    // the receiving side from the source.
                    var dbDataHead =
                        new { id = strNewID,
                            states = 0, code = strThisNewCode,
                            bill = main_data.GetValue("bill"), cz_id = main_data.GetValue("cz_id"), cz_code = main_data.GetValue("cz_code"),
                            selltype = main_data.GetValue("selltype"), d_type = main_data.GetValue("d_type"),
                            setmerchant_id = main_data.GetString("setmerchant_id"), setdepot_id = main_data.GetString("setdepot_id"),
                            depot_id = main_data.GetString("depot_id"), merchant_id = main_data.GetString("merchant_id"),
                            set_date = main_data.GetValue("set_date"), act_date = main_data.GetValue("set_date"), price_date = self.GetDate, comment = main_data.GetValue("comment"),
                            znums = 0, spsums = 0, jcsums = 0, xpsums = 0, jpsums = 0, chk_sure = 0, sure = 0, getchk_sure = 0, get_sure = 0,
                            cr_date = main_data.GetValue("cr_date"), cr_user = UserID, cr_name = UserName };



                    // The head goes into the table chosen by d_type, so the style and SKU inserts
                    // below must use the matching derived table names.
                    daInoutWater.AddMoveMSell(db, move_body_table_name, dbDataHead);



                    step = 2;
                    // A missing style set at this point rolls back the head insert and any earlier
                    // document deletion.
                    DbArray dbDataMoveMSellStyle = daInoutWater.GetMoveMSellStyle(db, strOrder_key, strIoId, iPost_feeCheck);
                    if (dbDataMoveMSellStyle == null || dbDataMoveMSellStyle.Count <= 0)
                    {
                        dataResult.Tag = -1;
                        dataResult.MessageInfo = "单据款式明细不存在!";
                        db.Rollback();
                        return dataResult;
                    }

                    //保存款式编号，用于SKU明细关联
                    DbObject dbDataStyle = new DbObject();

                    // Each style row receives a new id that is stored in the map under its
                    // style_id for the SKU rows.
                    foreach (DbObject dbRow in dbDataMoveMSellStyle)
                    {
                        string strThisStyeDetailId = self.NewId;

                        dbDataStyle.Set(dbRow.GetString("style_id"), strThisStyeDetailId);

                        //明细数据
                        var dbDetail =
                             new { id = strThisStyeDetailId, code = strNewID, index = "L" + dbRow.GetString("boxid").PadLeft(5, '0'),
                             style_id = dbRow.GetValue("style_id"), nums = dbRow.GetValue("nums"), j_cost = dbRow.GetValue("j_cost"), j_price = dbRow.GetValue("j_price"), x_price = dbRow.GetValue("x_price"),
                               discount = dbRow.GetValue("discount"), s_price = dbRow.GetValue("s_price"), comment = dbRow.GetValue("comment") };

                        // The style table name is passed in, so the same call writes either
                        // u_movestyle or u_msellstyle.
                        daInoutWater.AddMoveMSellStyle(db, move_style_table_name, dbDetail);
                    }

                    step = 3;
                    //2.3 尺码明细
                    DbArray dbDataMoveMSellSKU = daInoutWater.GetMoveMSellSku(db, strOrder_key, strIoId, iPost_feeCheck);
                    // A missing SKU set rolls back the head and the style rows, and also any
                    // deleted earlier document.
                    if (dbDataMoveMSellSKU == null || dbDataMoveMSellSKU.Count <= 0)
                    {
                        dataResult.Tag = -1;
                        dataResult.MessageInfo = "单据SKU明细不存在!";
                        db.Rollback();
                        return dataResult;
                    }


                    foreach (DbObject dbRow in dbDataMoveMSellSKU)
                    {
                        var dbDetailSku =
                                      new { id = self.NewId,
                                      code = strNewID, u_style_id = dbDataStyle.GetValue(dbRow.GetString("style_id")), clothing_id = dbRow.GetValue("clothing_id"), nums = dbRow.GetValue("nums"), j_cost = dbRow.GetValue("j_cost"), j_price = dbRow.GetValue("j_price"), x_price = dbRow.GetValue("x_price"),
                               discount = dbRow.GetValue("discount"), s_price = dbRow.GetValue("s_price"), comment = dbRow.GetValue("comment") };
                        // Each SKU row is linked to its style row through the map and to the head
                        // through its internal id.
                        daInoutWater.AddMoveMSellSub(db, move_sub_table_name, dbDetailSku);
                    }

                    //刷新货品销售价

                    if (main_data.GetValue("cz_id") != null && !string.IsNullOrEmpty(main_data.GetValue("cz_id").ToString()))
                    {
                        var dbDetailPrice = new { id = strNewID, cz_id = main_data.GetValue("cz_id").ToString() };
                        // The refresh takes both detail table names, because the price for a
                        // transfer may be stored on either the style rows or the SKU rows.
                        daInoutWater.RefreshMoveMSellPrice(db, move_style_table_name, move_sub_table_name, dbDetailPrice);
                    }

                    step = 4;
                    //更新单据合计
                    DbObject dbDataMoveMSellSummany = daInoutWater.GetMoveMSellSummany(db, move_sub_table_name, strNewID);

                    //更新单据合计
                    var dbDataHeadSummany =
                        new { znums = dbDataMoveMSellSummany.GetValue("znums"), spsums = dbDataMoveMSellSummany.GetValue("spsums"), jcsums = dbDataMoveMSellSummany.GetValue("jcsums"), xpsums = dbDataMoveMSellSummany.GetValue("xpsums"), jpsums = dbDataMoveMSellSummany.GetValue("jpsums"), bill = main_data.GetValue("bill"), comment = main_data.GetValue("comment") };

                    step = 5;
                    // The totals are read from the SKU table and written to the head, together
                    // with bill and comment from the source head.
                    daInoutWater.UpdateMoveMSellSummany(db, move_body_table_name, dbDataHeadSummany, strNewID);

                    step = 6;
                    //默认由生成者审核
                    CloudParamEntity cParams = new CloudParamEntity();
                    cParams.UserId = UserID;
                    cParams.UserName = UserName;
                    cParams.Set("id", strNewID, CloudDataType.DataText);
                    BLFormCheckCommon blFormCheck = new BLFormCheckCommon(cParams);
                    // A transfer touches two depots, so the lock date is checked for both the
                    // sending depot and the receiving depot, against the same set_date.
                    blFormCheck.CheckLockzmDate(db, lockZMSource, dtThisSetDate);
                    blFormCheck.CheckLockzmDate(db, lockZMTargetDepot, dtThisSetDate);

                    // Same-area and cross-area transfers both run four stages in this order:
                    // shipment review (Sure), shipment posting (Exe), receipt review (Sure5) and
                    // receipt posting (Exe6). Each stage uses a new domain object on this
                    // connection.
                    if (d_type == 0)
                    {
                        //同区调拨发货审核 发货登账 收货审核 收货登账
                        BLFormSureDomain bldomain = new BLFormSureDomain(cParams, db);
                        bldomain.ChkSureMove(EnumFormSureType.Sure, strNewID, dtThisSetDate, "聚水潭同区调拨发货单自动审核");

                        bldomain = new BLFormSureDomain(cParams, db);
                        bldomain.ChkSureMove(EnumFormSureType.Exe, strNewID, dtThisSetDate, "聚水潭同区调拨发货单自动登帐");

                        bldomain = new BLFormSureDomain(cParams, db);
                        bldomain.ChkSureMoveGet(EnumFormSureType.Sure5, strNewID, dtThisSetDate, "聚水潭同区调拨收货单自动审核");

                        bldomain = new BLFormSureDomain(cParams, db);
                        bldomain.ChkSureMoveGet(EnumFormSureType.Exe6, strNewID, dtThisSetDate, "聚水潭同区调拨收货单自动登帐");
                    }
                    else
                    {
                        // Cross-area transfers run the same four stages through the move-sell
                        // methods of the domain object.
                        BLFormSureDomain bldomain = new BLFormSureDomain(cParams, db);
                        bldomain.ChkSureMoveSell(EnumFormSureType.Sure, strNewID, dtThisSetDate, "聚水潭跨区调拨发货单自动审核");

                        bldomain = new BLFormSureDomain(cParams, db);
                        bldomain.ChkSureMoveSell(EnumFormSureType.Exe, strNewID, dtThisSetDate, "聚水潭跨区调拨发货单自动登帐");

                        bldomain = new BLFormSureDomain(cParams, db);
                        bldomain.ChkSureMoveSellGet(EnumFormSureType.Sure5, strNewID, dtThisSetDate, "聚水潭跨区调拨收货单自动审核");

                        bldomain = new BLFormSureDomain(cParams, db);
                        bldomain.ChkSureMoveSellGet(EnumFormSureType.Exe6, strNewID, dtThisSetDate, "聚水潭跨区调拨收货单自动登帐");
                    }


                    ////---------同步外配流水单完边
                    step = 7;
                    DbObject updateIo = new DbObject();
                    updateIo.Set("order_key", strOrder_key);
                    updateIo.Set("io_id", strIoId);
                    updateIo.Set("sellid", strThisNewCode);
                    updateIo.Set("ISSell", "1");//已生成
                    // The source row is marked with the new transfer code inside the transaction,
                    // so a rollback also clears the mark.
                    daInoutWater.EditInOutWaterState(db, updateIo);
                    ////---------------

                    dataResult.Tag = 1;//聚水潭修改状态
                    dataResult.Data = strThisNewCode;
                    dataResult.MessageInfo = d_type_text+"调拨单生成成功!";//一切都处理完了
                    dataResult.Success = true;
                    // After the commit, a failure starting the task would still reach the catch
                    // and turn the result into Tag 0, even though the document has been committed.
                    db.Commit();

                    if (main_data.GetValue("cz_id") != null && !string.IsNullOrEmpty(main_data.GetValue("cz_id").ToString()))
                    {
                        // The plan close runs only when cz_id is present. It receives that cz_id
                        // as plan_id together with d_type, so it closes a plan of the same kind as
                        // the transfer.
                        Task.Factory.StartNew(() => Task_OvSureMoveMsellplan(db, self,d_type, main_data.GetValue("cz_id").ToString()));
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch replaces the whole result with Tag 0 and the exception text plus step.
                // The caller counts the row as a skip and stores ISSell 0.
                dataResult = new CloudDataEntity { Tag = 0, Success = false, MessageInfo = ex.Message + "  " + step.ToString() };

            }

            return dataResult;
        }

        /// <summary>
        /// Closes the same-area or the cross-area transfer plan according to d_type, on its own
        /// connection from GetDbBase, which it disposes.
        /// </summary>
        private void Task_OvSureMoveMsellplan(DbBase myDb, BaseBusiness mySelf, int d_type, string plan_id)
        {
            using (DbBase planDb = mySelf.GetDbBase())
            {
                // The domain object uses mySelf.Params on the task's own connection. The close
                // date comes from self.GetDate at the time the task runs.
                BLFormSureDomain curBLL = new BLFormSureDomain(mySelf.Params, planDb);
                // d_type 0 closes a same-area transfer plan. Any other value closes a cross-area
                // plan, matching the table choice in OneAdd_MoveMSell.
                if (d_type == 0)
                {
                    curBLL.OvSureMoveplan(plan_id, self.GetDate);
                }
                else
                {
                    curBLL.OvSureMsellplan(plan_id, self.GetDate);
                }
            }
        }

        /// <summary>
        /// 流水单生成盘点单
        /// </summary>
        /// <param name="dobj"></param>
        /// <returns></returns>
        private CloudDataEntity OneAdd_Inventory(DbObject dobj)
        {
            //结果集
            CloudDataEntity dataResult = new CloudDataEntity { Tag = 0, Success = false, MessageInfo = "" };

            // This builder produces a stocktake document from a flow row. It follows the common
            // sequence, sets the difference flags before the price refresh and totals, and uses
            // DSInventory for review and posting.
            DAInoutWater daInoutWater = new DAInoutWater();

            using (var db = self.GetDbBase())
            {
                db.BeginTransaction();

                string strOrder_key = dobj.GetString("order_key");
                string strIoId = dobj.GetString("io_id");
                int iPost_feeCheck = Convert.ToInt32(dobj.GetString("Post_feeCheck"));
                int iSellSureDate = Convert.ToInt32(dobj.GetString("SellSureDate"));
                int iissell = Convert.ToInt32(dobj.GetString("issell"));

                //参数校验
                self.CheckStringParams("聚水潭单据order_key", strOrder_key);
                self.CheckStringParams("聚水潭单据io_id", strIoId);
                self.CheckIntParams("聚水潭运费是否参与计算Post_feeCheck", iPost_feeCheck);
                self.CheckIntParams("聚水潭单据登帐日期类型SellSureDate", iSellSureDate);

                // The stocktake has only the lookup without a plan and no supplier check. A
                // missing head gives Tag -3.
                DbObject dbData = daInoutWater.GetInventoryByNone(db, strOrder_key, strIoId, iissell);
                if (dbData == null || dbData.Count <= 0)
                {
                    dataResult.Tag = -3;
                    dataResult.MessageInfo = "单据无效!";
                    db.Rollback();
                    return dataResult;
                }

                //2.1 表头数据
                if (dbData.GetValue("cr_user") == null || string.IsNullOrEmpty(dbData.GetValue("cr_user").ToString()))
                {
                    dataResult.Tag = -1;
                    dataResult.MessageInfo = "志华用户编号未设置,请检查配置文件!";
                    db.Rollback();
                    return dataResult;
                }



                //订货系统--单据编号获取-需要基础平台数据访问层支持-屏蔽DBFactory泛型，转换类型
                var Bdasfb = new Cloud.Public.DataAccess.system.DASystemFormBill();
                string UserID = dbData.GetValue("cr_user").ToString();
                string UserName = dbData.GetValue("cr_name").ToString();
                string strNewID = self.NewId;
                // Stocktake codes come from the NSPANDING form type, allocated under the cr_user
                // identity.
                string strThisNewCode = Bdasfb.GetID(db, EnumFormType.NSPANDING, UserID, strNewID); //指定的静态类型无法强制转化成泛型
                DateTime dtThisSetDate = Convert.ToDateTime(dbData.GetValue("set_date"));
                string lockZMTargetDepot = dbData.GetString("depot_id").ToString();
                // The head starts with d_type 1, cy_states 0, review and posting flags 0 and znums
                // 0. It has no cz_id, so there is no cz-based price refresh here.
                var dbDataHead =
                   new { id = strNewID, states = 0, code = strThisNewCode,
                   bill = dbData.GetValue("bill"), selltype = dbData.GetValue("selltype"), salestype = dbData.GetValue("salestype"), d_type = 1, cy_states = 0, depot_id = dbData.GetString("depot_id"), merchant_id = dbData.GetString("merchant_id"),
                      set_date = dbData.GetValue("set_date"), price_date = self.GetDate, comment = dbData.GetValue("comment"), chk_sure = 0, sure = 0, znums = 0,
                     cr_date = dbData.GetValue("cr_date"), cr_user = UserID, cr_name = UserName };
                daInoutWater.AddInventory(db, dbDataHead);

                //2.2 明细表数据
                DbArray dbDataIndepotStyle = daInoutWater.GetInventoryStyle(db, strOrder_key, strIoId, iPost_feeCheck);
                // With no style rows, the rollback removes the stocktake head just inserted.
                if (dbDataIndepotStyle == null || dbDataIndepotStyle.Count <= 0)
                {
                    dataResult.Tag = -1;
                    dataResult.MessageInfo = "单据款式明细不存在!";
                    db.Rollback();
                    return dataResult;
                }

                //保存款式编号，用于SKU明细关联
                DbObject dbDataStyle = new DbObject();

                // As in the other builders, each style row gets a new id recorded under its
                // style_id for the SKU rows.
                foreach (DbObject dbRow in dbDataIndepotStyle)
                {
                    string strThisStyeDetailId = self.NewId;

                    dbDataStyle.Set(dbRow.GetString("style_id"), strThisStyeDetailId);

                    //明细数据
                    var dbDetail =
                        new { id = strThisStyeDetailId, code = strNewID, index = "L" + dbRow.GetString("boxid").PadLeft(5, '0'),
                        style_id = dbRow.GetValue("style_id"), nums = dbRow.GetValue("nums"), j_cost = dbRow.GetValue("j_cost"), j_price = dbRow.GetValue("j_price"), x_price = dbRow.GetValue("x_price"),
                          discount = dbRow.GetValue("discount"), s_price = dbRow.GetValue("s_price"), comment = dbRow.GetValue("comment") };

                    daInoutWater.AddInventoryStyle(db, dbDetail);
                }

                //2.3 尺码明细
                DbArray dbDataIndepotSKU = daInoutWater.GetInventorySku(db, strOrder_key, strIoId, iPost_feeCheck);
                // The SKU check comes after the style inserts, so a failure here also removes
                // those rows.
                if (dbDataIndepotSKU == null || dbDataIndepotSKU.Count <= 0)
                {
                    dataResult.Tag = -1;
                    dataResult.MessageInfo = "单据SKU明细不存在!";
                    db.Rollback();
                    return dataResult;
                }


                foreach (DbObject dbRow in dbDataIndepotSKU)
                {
                    var dbDetailSku =
                                  new { id = self.NewId,
                                  code = strNewID, u_style_id = dbDataStyle.GetValue(dbRow.GetString("style_id")), clothing_id = dbRow.GetValue("clothing_id"), nums = dbRow.GetValue("nums"), j_cost = dbRow.GetValue("j_cost"), j_price = dbRow.GetValue("j_price"), x_price = dbRow.GetValue("x_price"),
                           discount = dbRow.GetValue("discount"), s_price = dbRow.GetValue("s_price"), comment = dbRow.GetValue("comment") };
                    // SKU rows attach to the head by internal id and to their style row through
                    // the map.
                    daInoutWater.AddInventorySub(db, dbDetailSku);
                }
                
                //1.更新盘点单状态为已修改状态
                //查询该盘点单下所有明细的款或是色码明细中的库存数量与差异数量不同
                daInoutWater.UpdateInventoryCy(db, strNewID,1);
                //再更新表头的是否含有差异
                daInoutWater.UpdateInventoryCyStates(db, strNewID);


                //刷共价

                Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic priceRefresh = new Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic(self.Params);
                // The difference flags on the details and the head are updated before this call.
                // The price refresh uses the fixed numeric argument shown, and it runs before the
                // totals query so the totals use the refreshed prices.
                priceRefresh.RefreshPricePublic(db, strNewID, 1020113);
 

                //更新单据合计
                DbObject dbDataInSummany = daInoutWater.GetInventoryummany(db, strNewID);

                //更新单据合计
                var dbDataHeadSummany =
                    new { znums = dbDataInSummany.GetValue("znums"), spsums = dbDataInSummany.GetValue("spsums"), jcsums = dbDataInSummany.GetValue("jcsums"), xpsums = dbDataInSummany.GetValue("xpsums"), jpsums = dbDataInSummany.GetValue("jpsums") }; daInoutWater.UpdateInventorySummany(db, dbDataHeadSummany, strNewID);

                
                //登账 账面库存 防止为0的数据
                DSInventory dsInventory = new DSInventory(self.Params);

                //审核
                dsInventory.Chksure(db, strNewID, dtThisSetDate, "聚水潭接口生成差异自动审核");
                // Review and posting each use a new DSInventory built from self.Params. Both take
                // set_date and run in this transaction, review first.
                dsInventory = new DSInventory(self.Params);
                dsInventory.Sure(db, strNewID, dtThisSetDate, "聚水潭接口生成差异自动登帐");

                ////---------同步外配流水单完成
                DbObject updateIo = new DbObject();
                updateIo.Set("order_key", strOrder_key);
                updateIo.Set("io_id", strIoId);
                updateIo.Set("sellid", strThisNewCode);
                updateIo.Set("ISSell", "1");//已生成
                // The source row is marked with the stocktake code inside the same transaction as
                // the document.
                daInoutWater.EditInOutWaterState(db, updateIo);
                ////---------------


                dataResult.Tag = 1;//聚水潭修改状态
                dataResult.Data = strThisNewCode;
                dataResult.MessageInfo = "盘点单生成成功!";//一切都处理完了
                dataResult.Success = true;

                // The commit covers the code allocation, all inserts, the flag and price updates,
                // review, posting and the source mark at once.
                db.Commit();
            }

            return dataResult;
        }
    }
}
