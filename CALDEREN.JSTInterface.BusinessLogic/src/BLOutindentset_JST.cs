/*
 * Sends one return-receipt order to JST as an inbound other-stock document. SyncOutindent
 * validates the four JST system parameters, loads the order header, checks its depot against WMS
 * and loads detail lines by the header's id. It then builds an OtherInOutUploadRequest with type
 * in and receiver details taken from the header. The io_id that JST returns is saved on the order
 * through EditOutindentsetjst. One log entry is written at the end via BLHelp.AddLog, and only a
 * negative status is rethrown as a ResultException.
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
    [ApiAttr("退货收货单接口对接")]
    public class BLOutindentset_JST : BaseBusiness
    {
        /// <summary>
        /// 退货收货单接口对接
        /// </summary>
        [ApiAttr("business.outindent.datasync.other", "F100同步未登账的退货收货单至JST")]
        public void SyncOutindent()
        {
            API_LogMsg logMsg = new API_LogMsg("F100同步未登账的退货收货单至JST", 0, "", "");
            try
            {

                // Each parameter is normalised to an empty string when null or blank, so the four
                // checks below reject either case with a message naming the parameter code.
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
                    DAOutindentset_JST da = new DAOutindentset_JST();
                    var id = new { id = self.Get("id").Value };

                    //获取退货收货单主信息
                    var item = da.GetOutindent(db, id);
                    logMsg.ApiID = item.GetString("id");
                    logMsg.ApiCode = item.GetString("code");

                    //校验收货仓是否有wms仓
                    if (da.ChkWmsDpt(db, item.GetString("depot_id")))
                    {
                        //获取退货收货单明细
                        var list = da.GetOutindentSub(db, item.GetString("id"));

                        if (item != null && list != null && list.Count > 0)
                        {
                            // 组装创建其它入库单接口参数data数据集
                            List<Model_OtherInOutUploadSku> lst = new List<Model_OtherInOutUploadSku>();
                            Model_OtherInOutUploadSku itm;
                            // Each detail row becomes one inbound line with quantity from nums and
                            // SKU from clothingid.
                            foreach (var dbList in list)
                            {
                                itm = new Model_OtherInOutUploadSku()
                                {
                                    qty = dbList.GetInt32("nums"),
                                    sku_id = dbList.GetString("clothingid")
                                };
                                lst.Add(itm);
                            }

                            // 创建其它入库单接口参数
                            var request = new OtherInOutUploadRequest()
                            {
                                wms_co_id = item.GetInt32("merchantid"), //聚水潭商户id
                                type= "in",
                                external_id= item.GetString("code"),
                                warehouse = item.GetInt32("ec_depotid"),
                                remark = string.IsNullOrEmpty(item.GetString("comment")) ? "无" : BLHelp.ReplaceStr(item.GetString("comment")),
                                receiver_name = item.GetString("get_depotid"),
                                receiver_mobile = item.GetString("get_phone"),
                                receiver_state = item.GetString("get_province"),
                                receiver_address = item.GetString("get_address"),
                                items = lst
                            };

                            //调用接口API            
                            JSTModel jst = new JSTModel(hostname, partnerid, key, token);
                            // The request uses type in for an inbound document, the order code as
                            // external_id and ec_depotid as warehouse. The receiver name, phone,
                            // province and address come from the get_depotid, get_phone,
                            // get_province and get_address columns, and an empty comment is sent
                            // as 无.
                            var reponse = jst.OtherInOutUpload(request);

                            logMsg.ApiParam = reponse.postValues;

                            if (!reponse.issuccess)
                            {
                                logMsg.status = -1;
                                logMsg.ApiResult = reponse.msg;
                            }
                            else
                            {
                                var rsdata = reponse.data;

                                // The returned io_id is saved as text on the order. Status 1
                                // requires the update to affect at least one row; otherwise the
                                // accepted upload is still logged as -1.
                                if (!string.IsNullOrEmpty(rsdata.io_id.ToString()))
                                {
                                    if (da.EditOutindentsetjst(db, item.GetString("id"), rsdata.io_id.ToString()) > 0)
                                    {
                                        logMsg.status = 1;
                                        logMsg.ApiResult = "同步成功，状态字段已记录。";
                                    }
                                    else
                                    {
                                        logMsg.status = -1;
                                        logMsg.ApiResult = "接口同步成功,标识退货收货单同步状态失败";
                                    }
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


            // Status 0 and 1 end normally; -1 throws with the log result followed by the posted
            // payload.
            if (logMsg.status < 0)
            {
                // 调用出错则抛出异常
                throw new ResultException(logMsg.ApiResult + "        " + logMsg.ApiParam);
            }
        }

    }
}
