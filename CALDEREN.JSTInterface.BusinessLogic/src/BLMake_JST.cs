/*
 * Pushes one posted production order to JST as a purchase order and records the outcome. SyncMake
 * reads four system parameters, loads the order header and detail lines through DAMake_JST, builds
 * a PurchaseUploadRequest, sends it through JSTModel and, on success, writes the returned purchase
 * id back onto the order. Every exit from its try block, including missing parameters and caught
 * exceptions, ends in a single log entry via BLHelp.AddLog. Only a negative status then raises a
 * ResultException to the caller. SyncMakeCancel only logs a fixed message and returns.
 */
using Cloud.DataService.BusinessLogic;
using Cloud.Domain.BusinessLogic;
using Cloud.Public;
using Cloud.Public.Entity;
using F100JSTSDK;
using S000.System.DataAccess;
using CALDEREN.JSTInterface.BusinessLogic;
using CALDEREN.JSTInterface.DataAccess;
using System;
using System.Collections.Generic;
using System.Data;

namespace CALDEREN.JSTInterface.BusinessLogic
{
    [ApiAttr("生产制造单接口对接")]
    public class BLMake_JST : BaseBusiness
    {
        /// <summary>
        /// The order id comes from the request field id. Status ends as 1 when JST accepted the
        /// order and the row was marked, 0 when the receiving depot fails the WMS check, and -1 for
        /// every other outcome.
        /// </summary>
        [ApiAttr("business.make.datasync.purchase", "F100同步登账的生产制造单至JST")]
        public void SyncMake()
        {

            // Status starts at 0 and the log is written after the try block, so a setting check
            // that throws below is still recorded with its message before the final
            // ResultException.
            API_LogMsg logMsg = new API_LogMsg("F100同步登账的生产制造单至JST", 0, "", "");
            try
            {

                // A null or empty setting becomes an empty string, so the checks below reject both
                // missing and blank values; their messages name the four settings as the JST
                // address, partnerid, token and key.
                string hostname = string.IsNullOrEmpty(this.self.SystemParams.GetString("P1022051")) ? "" : this.self.SystemParams.GetString("P1022051");
                string partnerid = string.IsNullOrEmpty(this.self.SystemParams.GetString("P1022052")) ? "" : this.self.SystemParams.GetString("P1022052");
                string token = string.IsNullOrEmpty(this.self.SystemParams.GetString("P1022053")) ? "" : this.self.SystemParams.GetString("P1022053");
                string key = string.IsNullOrEmpty(this.self.SystemParams.GetString("P1022054")) ? "" : this.self.SystemParams.GetString("P1022054");

                if (string.IsNullOrEmpty(hostname))
                    throw new ResultException("请检查【系统参数】【P1022051 聚水潭接口地址】是否设置！");
                if (string.IsNullOrEmpty(partnerid))
                    throw new ResultException("请检查【系统参数】【P1022052 聚水潭接口partnerid】是否设置！");
                if (string.IsNullOrEmpty(token))
                    throw new ResultException("请检查【系统参数】【P1022053 聚水潭接口token】是否设置！");
                if (string.IsNullOrEmpty(key))
                    throw new ResultException("请检查【系统参数】【P1022054 聚水潭接口key】是否设置！");

                using (DbBase db = self.GetDbBase())
                {
                    DAMake_JST da = new DAMake_JST();
                    // Both data-access queries receive the request id as a property named id on
                    // this anonymous object.
                    var id = new { id = self.Get("id").Value };

                    //获取生产制造单主信息
                    var item = da.GetMake(db, id);
                    // The null-conditional reads let a missing order reach the branch below, with
                    // an empty log id and code, instead of failing here.
                    logMsg.ApiID = item?.GetString("id");
                    logMsg.ApiCode = item?.GetString("code");

                    //校验收货仓是否有wms仓
                    if (item == null || da.ChkWmsDpt(db, item.GetString("depot_id")))
                    {
                        //获取生产制造单明细
                        var list = da.GetMakeSub(db, id);

                        // A missing order, or one with no detail lines, is logged as a failure and is
                        // not sent.
                        if (item != null && list != null && list.Count > 0)
                        {
                            // 组装创建采购单接口参数data数据集
                            List<Model_PurchaseSku> lst = new List<Model_PurchaseSku>();
                            Model_PurchaseSku itm;
                            // One purchase line per detail row: quantity from nums, SKU from
                            // clothingid, unit price from s_price, plus that row's own arrival
                            // date and remark.
                            foreach (var dbList in list)
                            {
                                itm = new Model_PurchaseSku()
                                {
                                    qty = dbList.GetInt32("nums"),
                                    sku_id = dbList.GetString("clothingid"),
                                    price = dbList.GetDecimal("s_price"),
                                    plan_arrive_date = dbList.GetString("plan_arrive_date"),
                                    remark = dbList.GetString("remark")
                                };
                                lst.Add(itm);
                            }

                            // 创建采购单接口参数
                            var request = new PurchaseUploadRequest()
                            {
                                wms_co_id = item.GetInt32("merchantid"), //聚水潭商户id
                                supplier_id = item.GetInt32("supplier_id"),
                                external_id = item.GetString("code"),
                                remark = string.IsNullOrEmpty(item.GetString("comment")) ? "无" : BLHelp.ReplaceStr(item.GetString("comment")),
                                purchaser_name = item.GetString("sure_name") == null ? "" : BLHelp.ReplaceStr(item.GetString("sure_name")),
                                plan_arrive_date = item.GetString("set_date"),
                                po_date = item.GetString("sure_date"),
                                items = lst
                            };

                            //调用接口API            
                            JSTModel jst = new JSTModel(hostname, partnerid, key, token);
                            // The header sends merchantid as the JST company id and the order code
                            // as external_id, with set_date and sure_date as the planned arrival
                            // and order dates. An empty comment is sent as 无, and a null sure_name
                            // as an empty purchaser name.
                            var reponse = jst.PurchaseUpload(request);

                            // postValues is kept in the log and appended to any exception text, so
                            // a failed call can be traced with the exact payload.
                            logMsg.ApiParam = reponse.postValues;

                            if (!reponse.issuccess)
                            {
                                logMsg.status = -1;
                                logMsg.ApiResult = reponse.msg;
                            }
                            else
                            {
                                // On success the returned po_id is stored on the order through
                                // EditMakejst. Status 1 requires that update to touch at least one
                                // row, so an accepted upload with no row updated is still reported
                                // as an error.
                                var rsdata = reponse.data;

                                if (!string.IsNullOrEmpty(rsdata.po_id.ToString() ))
                                {
                                    if (da.EditMakejst(db, item.GetString("id"), rsdata.po_id.ToString() ) > 0)
                                    {
                                        logMsg.status = 1;
                                        logMsg.ApiResult = "同步成功，状态字段已记录。";
                                    }
                                    else
                                    {
                                        logMsg.status = -1;
                                        logMsg.ApiResult = "接口同步成功,标识生产制造单同步状态失败";
                                    }
                                }
                                else
                                {
                                    logMsg.status = -1;
                                    logMsg.ApiResult = "返回采购单ID信息为空,不作处理!";
                                }
                            }
                        }
                        else
                        {
                            logMsg.status = -1;
                            logMsg.ApiResult = "未能获取有效业务数据!";
                        }
                    }
                    else
                    {
                        logMsg.status = 0;
                        logMsg.ApiResult = "收货仓非WMS仓,此单不同步JST";
                    }
                }
            }
            catch (Exception ex)
            {
                logMsg.status = -1;
                logMsg.ApiResult = "同步出错" + ex.Message;
            }

            BLHelp bhp = new BLHelp();
            bhp.AddLog(self, logMsg);


            // Status 0 (skipped depot) and status 1 return normally; only -1 propagates, carrying
            // the result text and the posted payload.
            if (logMsg.status < 0)
            {
                // 调用出错则抛出异常
                throw new ResultException(logMsg.ApiResult + "        " + logMsg.ApiParam);
            }
        }

        #region 生产制造单作废
        /// <summary>
        /// 生产制造单作废
        /// </summary>
        [ApiAttr("business.make.datasync.purchase.cancel", "F100同步反登账已推送的生产制造单至JST")]
        public void SyncMakeCancel()
        {
            BLHelp bhp = new BLHelp();
            API_LogMsg logMsg = new API_LogMsg("F100同步反登账已推送的生产制造单至JST", 0, "", "");
            try
            {
                // The method logs a fixed message with status 0 and returns here, so callers get
                // no exception from it.
                logMsg.ApiResult = "2021-02-01 暂时取消此接口";
                bhp.AddLog(self, logMsg);
                return;
            }
            catch (Exception ex)
            {
                logMsg.status = -1;
                logMsg.ApiResult = "同步出错" + ex.Message;
            }

            bhp = new BLHelp();
            bhp.AddLog(self, logMsg);


            if (logMsg.status < 0)
            {
                // 调用出错则抛出异常
                throw new ResultException(logMsg.ApiResult + "        " + logMsg.ApiParam);
            }
        }
        #endregion
    }
}
