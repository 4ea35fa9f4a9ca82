/*
 * Sends one posted transfer notice to JST, choosing one of two upload calls by the order's
 * transfer type. SyncMoveplan validates the four JST system parameters and loads header and detail
 * rows through DAMoveplan_JST. It then builds either a same-zone allocate request or a cross-zone
 * request from the same header and lines. Both branches wrap the single order in a one-element
 * array, treat response code 0 as success and then mark the order as synced through
 * EditMoveplanjst. The outcome goes into one log entry via BLHelp.AddLog, and a negative status is
 * rethrown as a ResultException.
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
    [ApiAttr("同区/跨区调拨通知单接口对接")]
    public class BLMoveplan_JST : BaseBusiness
    {
        #region 同区/跨区调拨通知单接口
        /// <summary>
        /// 同区/跨区调拨通知单接口
        /// </summary>
        [ApiAttr("business.moveplan.datasync.allocate", "F100同步登账的同区调拨通知单至JST")]
        public void SyncMoveplan()
        {
            // Nothing is logged until after the try block, so each exit from it, thrown or not,
            // produces exactly one log entry.
            API_LogMsg logMsg = new API_LogMsg("F100同步登账的同区或跨区调拨通知单至JST", 0, "", "");
            try
            {
                // A missing or blank parameter becomes an empty string and is rejected below with
                // a message naming its code. That ResultException is caught further down and
                // logged as status -1.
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
                    DAMoveplan_JST da = new DAMoveplan_JST();
                    var id = new { id = self.Get("id").Value };

                    //获取调拨通知单主信息
                    var item = da.GetMoveplan(db, id);
                    // The log id is the request value itself, not a column of the loaded header.
                    logMsg.ApiID = id.id;
                    logMsg.ApiCode = item.GetString("code");

                    //获取调拨通知单明细
                    var list = da.GetMoveplanSub(db, id);

                    // item.Count is checked as well as null, so an empty header row set is handled
                    // like a missing order, and both header and details must be non-empty before
                    // anything is sent.
                    if (item != null && item.Count > 0 && list != null && list.Count > 0)
                    {
                        //判断调拨类型 如果调拨类型为同区,则调用创建同区调拨发货单接口。
                        if (item.GetString("d_type_desc") == "同区调拨")
                        {
                            // 组装同区调拨单明细数据集
                            List<Model_AllocateUploadSku> lst = new List<Model_AllocateUploadSku>();
                            Model_AllocateUploadSku itm;
                            // Same-zone lines carry only quantity and SKU. The header maps
                            // setec_depotid to warehouse and ec_depotid to link_warehouse, and an
                            // empty comment is sent as 无.
                            foreach (var dbList in list)
                            {
                                itm = new Model_AllocateUploadSku()
                                {
                                    qty = dbList.GetInt32("nums"),
                                    sku_id = dbList.GetString("clothingid")
                                };
                                lst.Add(itm);
                            }

                            // 创建同区调拨单接口参数
                            var model_allocateupload = new Model_AllocateUpload()
                            {
                                io_date = item.GetString("set_date"),
                                warehouse = item.GetInt32("setec_depotid"),
                                link_warehouse = item.GetInt32("ec_depotid"),
                                remark = string.IsNullOrEmpty(item.GetString("comment")) ? "无" : BLHelp.ReplaceStr(item.GetString("comment")),
                                so_id = item.GetString("code"),
                                items = lst,
                            };

                           

                            // A single order is sent as a one-element list converted to an array,
                            // because the upload call takes an array of orders.
                            List<Model_AllocateUpload> item_allocateupload = new List<Model_AllocateUpload>();
                            item_allocateupload.Add(model_allocateupload);

                             
                            // This client authenticates with the order's settoken column instead
                            // of the configured token. The configured token must still be
                            // non-empty to pass the checks above.
                            JSTModel jst = new JSTModel(hostname, partnerid, key, item.GetString("settoken"));
                            var request = new AllocateUploadRequest()
                            {
                                item = item_allocateupload.ToArray()
                            };
                            //调用接口API            
                            var reponse = jst.AllocateUpload(request.item);
                            logMsg.ApiParam = reponse.postValues;

                            // Success is judged by response code 0 here, and no id from the
                            // response is stored; EditMoveplanjst is given only the order id.
                            if (reponse.code == 0)
                            {
                                if (da.EditMoveplanjst(db, item.GetString("id")) > 0)
                                {
                                    logMsg.status = 1;
                                    logMsg.ApiResult = "同步成功，状态字段已记录。";
                                }
                                else
                                {
                                    logMsg.status = -1;
                                    logMsg.ApiResult = "接口同步成功,标识同区调拨发货单同步状态失败";
                                }
                            }
                            else
                            {
                                logMsg.status = -1;
                                logMsg.ApiResult = reponse.msg;
                            }

                        }
                        //判断调拨类型 如果调拨类型为跨区,则调用创建跨区调拨发货单接口。
                        else
                        {
                            // 组装跨区调拨单明细数据集
                            List<Model_AllocateKcUploadSku> lst = new List<Model_AllocateKcUploadSku>();
                            Model_AllocateKcUploadSku itm;
                            // Cross-zone lines are built the same way. The header also carries
                            // setmerchantid as go_co_id and merchantid as link_co_id. A null
                            // comment becomes an empty string, while an empty one is passed
                            // through BLHelp.ReplaceStr.
                            foreach (var dbList in list)
                            {
                                itm = new Model_AllocateKcUploadSku()
                                {
                                    qty = dbList.GetInt32("nums"),
                                    sku_id = dbList.GetString("clothingid")
                                };
                                lst.Add(itm);
                            }

                            // 创建跨区调拨单接口参数
                            var model_allocatekcupload = new Model_AllocateKcUpload()
                            {
                                so_id = item.GetString("code"),
                                io_date = item.GetString("set_date"),
                                go_co_id = item.GetInt32("setmerchantid"),
                                link_co_id = item.GetInt32("merchantid"),
                                warehouse = item.GetInt32("setec_depotid"),
                                link_warehouse = item.GetInt32("ec_depotid"),
                                remark = item.GetString("comment") == null ? "" : BLHelp.ReplaceStr(item.GetString("comment")),
                                items = lst,
                            };

                           

                            List<Model_AllocateKcUpload> item_allocatekcupload = new List<Model_AllocateKcUpload>();
                            item_allocatekcupload.Add(model_allocatekcupload);

                   

                            // Unlike the same-zone branch, this client uses the configured token.
                            JSTModel jst = new JSTModel(hostname, partnerid, key, token);
                            var request = new AllocateKcUploadRequest()
                            {
                                item = item_allocatekcupload.ToArray()
                            };
                            //调用接口API            
                            var reponse = jst.AllocateKcUpload(request.item);
                            logMsg.ApiParam = reponse.postValues;

                            // The success rule is the same as in the same-zone branch; only the
                            // failure message differs, naming the cross-zone order.
                            if (reponse.code == 0)
                            {
                                if (da.EditMoveplanjst(db, item.GetString("id")) > 0)
                                {
                                    logMsg.status = 1;
                                    logMsg.ApiResult = "同步成功，状态字段已记录。";
                                }
                                else
                                {
                                    logMsg.status = -1;
                                    logMsg.ApiResult = "接口同步成功,标识跨区调拨发货单同步状态失败";
                                }
                            }
                            else
                            {
                                logMsg.status = -1;
                                logMsg.ApiResult = reponse.msg;
                            }

                        }
                    }
                    else
                    {
                        logMsg.status = 0;
                        logMsg.ApiResult = "发货仓非WMS仓,此单不同步JST";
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


            // Statuses 0 and 1 return normally. -1 throws with the log result followed by the
            // posted payload, which keeps its initial value when the failure came before any
            // upload.
            if (logMsg.status < 0)
            {
                // 调用出错则抛出异常
                throw new ResultException(logMsg.ApiResult + "        " + logMsg.ApiParam);
            }
        }

   
        #endregion
    }
}
