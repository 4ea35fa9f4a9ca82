/*
 * Pushes one sell document to JST as an "out" upload, but only when its dispatching depot passes
 * the WMS check. SyncSell reads the four connection settings from system parameters and loads the
 * sell header and lines by the request id. It builds the upload request and posts it through
 * JSTModel, writing a returned io_id back to the sell record. Every outcome is written to the API
 * log through BLHelp, and any negative status is then raised as a ResultException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using CALDEREN.JSTInterface.DataAccess;
using S000.System.DataAccess;
using F100JSTSDK;

namespace CALDEREN.JSTInterface.BusinessLogic
{
    /// <summary>
    /// 发货单接口对接
    /// </summary>
    [ApiAttr("发货单接口对接")]
    public class BLSell_JST : BaseBusiness
    {
        /// <summary>
        /// F100上传发货单至JST
        /// </summary>
        [ApiAttr("business.sell.datasync.other", "F100同步登账的发货单至JST")]
        public void SyncSell()
        {
            API_LogMsg logobj = new API_LogMsg("F100同步待发货的发货单至JST", 0, "", "");
            BLHelp blh;
            try
            {
                // Each setting becomes "" when empty. A missing setting throws below, is caught by
                // the catch at the end, is logged with status -1 and is raised again as a
                // ResultException.
                string url = string.IsNullOrEmpty(self.SystemParams.GetString("P1022051")) ? "" : self.SystemParams.GetString("P1022051");
                string partnerid = string.IsNullOrEmpty(self.SystemParams.GetString("P1022052")) ? "" : self.SystemParams.GetString("P1022052");
                string token = string.IsNullOrEmpty(self.SystemParams.GetString("P1022053")) ? "" : self.SystemParams.GetString("P1022053");
                string key = string.IsNullOrEmpty(self.SystemParams.GetString("P1022054")) ? "" : self.SystemParams.GetString("P1022054");
                if (string.IsNullOrEmpty(url))
                {
                    throw new ResultException("请检查【系统参数】【P1022051 聚水潭接口地址】是否设置！");
                }
                if (string.IsNullOrEmpty(partnerid))
                {
                    throw new ResultException("请检查【系统参数】【P1022052 聚水潭接口partnerid】是否设置！");
                }
                if (string.IsNullOrEmpty(token))
                {
                    throw new ResultException("请检查【系统参数】【P1022053 聚水潭接口token】是否设置！");
                }
                if (string.IsNullOrEmpty(key))
                {
                    throw new ResultException("请检查【系统参数】【P1022054 聚水潭接口key】是否设置！");
                }
                using (DbBase db = self.GetDbBase())
                {
                    DASell_JST da = new DASell_JST();
                    // The sell id comes from the request's id parameter and selects both the
                    // header and the lines.
                    var id = new { id = self.Get("id").Value };
                    DbObject dobj = da.GetSell(db, id);
                    logobj.ApiID = dobj.GetString("id");
                    logobj.ApiCode = dobj.GetString("code");
                    //发货仓非WMS仓不用传聚水潭
                    if (da.ChkWmsDpt(db, dobj.GetString("setdepot_id")))
                    {
                        // Lines are loaded only for WMS depots. An empty line set gives status -1
                        // with the no-valid-data message.
                        DbArray subary = da.GetSellSub(db, id);
                        if (dobj != null && subary != null && subary.Count > 0)
                        {
                            List<Model_OtherInOutUploadSku> items = new List<Model_OtherInOutUploadSku>();

                            Model_OtherInOutUploadSku ss;
                            foreach (DbObject item in subary)
                            {
                                // Each line sends its nums as qty and its clothingid as sku_id.
                                ss = new Model_OtherInOutUploadSku();
                                ss.qty = item.GetInt32("nums");
                                ss.sku_id = item.GetString("clothingid");
                                items.Add(ss);
                            }

                            OtherInOutUploadRequest uploadsell = new OtherInOutUploadRequest();
                            // The JST identifiers come from the header: merchantid as wms_co_id
                            // and ec_depotid as warehouse. external_id is the sell code.
                            uploadsell.wms_co_id = dobj.GetInt32("merchantid");
                            uploadsell.type = "out";
                            uploadsell.external_id = dobj.GetString("code");
                            uploadsell.warehouse = dobj.GetInt32("ec_depotid");
                            // An empty comment is sent as "无"; otherwise the comment is passed
                            // through BLHelp.ReplaceStr first.
                            uploadsell.remark = string.IsNullOrEmpty(dobj.GetString("comment")) ? "无" : BLHelp.ReplaceStr(dobj.GetString("comment"));
                            uploadsell.receiver_name = dobj.GetString("get_depotid");
                            uploadsell.receiver_mobile = dobj.GetString("get_phone");
                            uploadsell.receiver_state = dobj.GetString("get_province");
                            uploadsell.receiver_address = dobj.GetString("get_address");
                            uploadsell.items = items;
                            JSTModel jmodel = new JSTModel(url, partnerid, key, token);
                            OtherInOutUploadResponse resp = jmodel.OtherInOutUpload(uploadsell);
                            // The posted values are kept in the log and are appended to the
                            // exception message when the status ends negative.
                            logobj.ApiParam = resp.postValues;
                            //上传失败
                            if (!resp.issuccess)
                            {
                                logobj.status = -1;
                                logobj.ApiResult = resp.msg;
                            }
                            else
                            {
                                //上传成功
                                Ret_Model_OtherInOutUpload res = resp.data;
                                // A non-empty io_id is written back to the sell record. If that
                                // update touches 0 rows, the status is -1 even though the upload
                                // itself succeeded. With an empty io_id, status and result stay as
                                // the log object was created.
                                if (!string.IsNullOrEmpty(res.io_id.ToString()))
                                {
                                    //回写同步表
                                    if (da.EditSelljst(db, dobj.GetString("id"), res.io_id.ToString()) > 0)
                                    {
                                        logobj.status = 1;
                                        logobj.ApiResult = "同步成功，状态字段已记录。";
                                    }
                                    else
                                    {
                                        logobj.status = -1;
                                        logobj.ApiResult = "接口同步成功,标识发货单同步状态失败";
                                    }
                                }
                            }
                        }
                        else
                        {
                            logobj.status = -1;
                            logobj.ApiResult = "未能获取有效业务数据!";
                        }
                    }
                    else
                    {
                        // A non-WMS depot gets status 0: it is logged but raises no exception.
                        logobj.status = 0;
                        logobj.ApiResult = "发货仓非WMS仓,此单不同步JST";
                    }
                }
            }
            catch (Exception ex)
            {
                logobj.status = -1;
                logobj.ApiResult = "同步出错" + ex.Message;
            }
            // The log is written in every case, including after exceptions, before any exception
            // is raised.
            blh = new BLHelp();
            blh.AddLog(self, logobj);
            if (logobj.status < 0)
            {
                // The message is the result text, eight spaces, then the posted values.
                string errmsg = logobj.ApiResult + "        " + logobj.ApiParam;
                throw new ResultException(errmsg);
            }
        }
    }
}
