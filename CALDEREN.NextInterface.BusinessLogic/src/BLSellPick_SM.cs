/*
 * Exposes two API calls that create and cancel pending-pick shipment documents for an offline
 * retail order. Creating first validates the request without writing anything. It then writes an
 * order header and SKU rows in one transaction and either builds an allocation document, confirms
 * it automatically and copies it into a shipment, or copies the order straight into a shipment, as
 * a system parameter decides. After commit, a separate connection flags the shipment for automatic
 * printing and queues a pick record. Cancelling deletes the shipment and its pick data by retail
 * code and runs the un-confirm routines on any linked allocation before committing.
 */
using System;
using System.Text;
using CALDEREN.NextInterface.DataAccess;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.Entity.system;
using Cloud.Public.DataAccess.system;
using Cloud.Public.BusinessLogic.store;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public;

namespace CALDEREN.NextInterface.BusinessLogic
{
    [ApiAttr("NEXT生成线下待捡货状态发货单")]
    public class BLSellPick_SM : BaseBusiness
    {
        /// <summary>
        /// Validation misses found in this method return the failure entity with a message rather
        /// than throwing. On success, Data carries the shipment code serialized as JSON.
        /// </summary>
        [ApiAttr("next.sell.add.sellpick", "待捡货状态发货单生成")]
        public CloudDataEntity AddSellPick()
        {
            // Starts as a failure so each early return below only has to set MessageInfo. It is
            // replaced by a new entity once one of the shipment paths finishes.
            CloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!");
            // The request must carry these six keys. selltype, salestype and comment are read
            // later with GetString and are not part of this check.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "retail", "dtype", "setdepotid", "depotid", "setdate", "retailSubModel" });
            using (DbBase dbase = self.GetDbBase())
            {
                #region 声明
                DASellPick da = new DASellPick();
                DADepot de = new DADepot();
                BLRefreshSummary bl = new BLRefreshSummary();
                // The retail code is the duplicate guard. An existing order or shipment with this
                // bill stops the call before anything is written, so resubmitting the same retail
                // code returns a message instead of creating a second document.
                string retail_code = self.GetDbObject.GetString("retail");
                //订单是否存在生成订单
                if (da.ExistsOrder(dbase, new { bill = retail_code }))
                {
                    result.MessageInfo = retail_code + "此单已生成订单!";
                    return result;
                }
                //订单是否存在生成发货单
                if (da.ExistsSell(dbase, new { bill = retail_code }))
                {
                    result.MessageInfo = retail_code + "此单已生成发货单!";
                    return result;
                }
                // The request object itself is passed as the lookup key, so the owning store comes
                // from its depotid. A null result, an empty result and a result without an id all
                // give the same message.
                DbObject depotInfo = de.getDepotInfo(dbase, self.GetDbObject);
                if (depotInfo == null || depotInfo.Count == 0)
                {
                    result.MessageInfo = "订单所属店铺不存在,请核查!";
                    return result;
                }
                if (string.IsNullOrEmpty(depotInfo.GetString("id")))
                {
                    result.MessageInfo = "订单所属店铺不存在,请核查!";
                    return result;
                }
                string depot_id = depotInfo.GetString("id");
                string merchant_id = depotInfo.GetString("merchant_id");
                // The same lookup is reused for the shipping store by putting setdepotid under the
                // depotid key of a fresh one-key object.
                DbObject itemp = new DbObject();
                itemp.Add("depotid", self.GetDbObject.GetString("setdepotid"));
                DbObject setdepotInfo = de.getDepotInfo(dbase, itemp);
                if (setdepotInfo == null || setdepotInfo.Count == 0)
                {
                    result.MessageInfo = "订单发货店铺不存在,请核查!";
                    return result;
                }
                if (string.IsNullOrEmpty(setdepotInfo.GetString("id")))
                {
                    result.MessageInfo = "订单发货店铺不存在,请核查!";
                    return result;
                }
                DSFormPublic dspublic = new DSFormPublic();
                // CheckDepotForStore must return true for the shipping store, or the request
                // stops. This check runs only after the store is known to exist.
                if (!dspublic.CheckDepotForStore(dbase, setdepotInfo.GetString("id")))
                {
                    result.MessageInfo = "发货地不能为店铺！";
                    return result;
                }
                string setdepot_id = setdepotInfo.GetString("id");
                string set_merchant_id = setdepotInfo.GetString("merchant_id");

                // A set date later than the server's current time is rejected. An equal time
                // passes because Compare must return a strictly positive value to reject.
                DateTime set_date = self.GetDbObject.GetDateTime("setdate");
                if (DateTime.Compare(set_date, self.GetDate) > 0)
                {
                    result.MessageInfo = "setdate单据日期不能大于当前时间!";
                    return result;
                }
                // retailSubModel arrives as JSON text and is parsed into rows. Each row must carry
                // clothingid and nums; the price fields are not required.
                DbArray arrysku = JsonHelper.JsonToDbArray(self.GetDbObject.GetValue("retailSubModel").ToString());
                DAHelp.CheckContainsPram(arrysku, new string[] { "clothingid", "nums" });
                // Every SKU is checked before the transaction opens. The first unknown clothingid
                // is reported, and no rows are written.
                foreach (DbObject item in arrysku)
                {
                    // 校验 sku 是否存在
                    if (!da.ExistsSku(dbase, new { clothingid = item.GetValue("clothingid") }))
                    {
                        result.MessageInfo = item.GetValue("clothingid")?.ToString() + ":此商品不存在!";
                        return result;
                    }
                }

                // The transaction starts only after all reads and checks pass. From here on, each
                // failure path must roll back before it returns.
                dbase.BeginTransaction();

                // The new id is the order header's key and the code that every detail row points
                // to. The header is written with zeroed check and state flags, and d_type is fixed
                // to the pending-pick shipment type.
                string order_id = self.NewId;
                var paramorder = new
                {
                    id = order_id,
                    chk_sure = 0,
                    bill = retail_code,
                    retail_code = retail_code,
                    selltype = self.GetDbObject.GetString("selltype"),
                    salestype = self.GetDbObject.GetString("salestype"),
                    d_type = enum_u_sell_d_type.线下待捡货发货单,
                    depot_id = depot_id,
                    setdepot_id = setdepot_id,
                    set_date = set_date,
                    get_date = self.GetDate,
                    comment = self.GetDbObject.GetString("comment"),
                    chk_states = 0,
                    states = 0,
                    stamp = self.GetDate,
                    user_id = self.UserName,
                    user_ids = self.UserId
                };
                //添加订单表头
                da.addOrder(dbase, paramorder);
                //删除订单表身
                da.delOrderSub(dbase, order_id);

                // Each request row becomes one order detail row with a fresh id and index 0.
                // fcalcsums is fcalcprice times nums, for example 12.50 × 3 = 37.50. A null
                // fcalcprice converts to 0, which makes the sum 0.
                foreach (DbObject item in arrysku)
                {
                    // 添加订单明细SKU
                    var paramorderdetail = new
                    {
                        id = self.NewId,
                        index = 0,
                        code = order_id,
                        clothingid = item.GetValue("clothingid"),
                        nums = item.GetValue("nums"),
                        x_price = item.GetValue("xprice"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("sprice"),
                        fcalcprice = item.GetValue("fcalcprice"),
                        fcalcsums = Convert.ToDecimal(item.GetValue("fcalcprice")) * Convert.ToInt32(item.GetValue("nums")),
                        type_id = 0,
                        comment = item.GetValue("comment"),
                        cr_name = self.UserName,
                        cr_date = self.GetDate
                    };
                    // If an insert reports no affected rows, the rollback undoes the header and
                    // every earlier detail row, and the message names the failing clothingid.
                    if (da.insertOrderSub(dbase, paramorderdetail) <= 0)
                    {
                        dbase.Rollback();
                        result.MessageInfo = "订单明细SKU：" + item.GetValue("clothingid")?.ToString() + "记录失败!";
                        return result;
                    }
                }
                //判断是否根据配置参数进行后续状态变更
                //重算订单信息
                bl.RefreshOrderFooter(dbase, order_id);
                // A value of 1 builds an allocation document first; 0 copies the order directly
                // into a shipment. Only the exact text "仅待捡货发货单" in system parameter P1001021
                // selects 0; an empty, missing or different value keeps 1. Both paths read the
                // order back inside the transaction, after RefreshOrderFooter has run.
                int refreshsell = 1;
                if (!string.IsNullOrEmpty(self.SystemParams.GetString("P1001021")))
                {
                    if (self.SystemParams.GetString("P1001021") == "仅待捡货发货单")
                    {
                        refreshsell = 0;
                    }
                }
                if (refreshsell == 1)
                {
                    // The commit happens before EditPickState, which opens its own connection, so
                    // it reads the shipment only after the shipment is committed. Its writes are
                    // outside this transaction: an exception there leaves the shipment committed
                    // and propagates instead of this result being returned. Data gets the shipment
                    // code, while the shipment id and allocation id go to EditPickState.
                    CloudDataEntity resultsell = OrderToQuotaSell(dbase, order_id, set_merchant_id, merchant_id);
                    if (resultsell.Success)
                    {
                        result = new VelretecCloudDataEntity(true, "配货发货单生成成功!", 1);
                        result.Data = JsonHelper.ModelToJson<string>(resultsell.MessageInfo);
                        dbase.Commit();
                        //拿返回来的单号进行简单的修改状态
                        EditPickState(resultsell.Data, 1, resultsell.Value);
                    }
                    else
                    {
                        result = new VelretecCloudDataEntity(false, "配货发货单生成失败!");
                        dbase.Rollback();
                    }
                }
                else
                {
                    // The direct path uses the same commit-then-mark order. EditPickState gets
                    // type 0 and an empty allocation id here, so no form reference row is written.
                    CloudDataEntity resultsell = OrderTosell(dbase, order_id, set_merchant_id, merchant_id);
                    if (resultsell.Success)
                    {
                        result = new VelretecCloudDataEntity(true, "发货单生成成功!", 1);
                        result.Data = JsonHelper.ModelToJson<string>(resultsell.MessageInfo);
                        dbase.Commit();
                        //拿返回来的单号进行简单的修改状态
                        EditPickState(resultsell.Data, 0, "");
                    }
                    else
                    {
                        result = new VelretecCloudDataEntity(false, "发货单生成失败!");
                        dbase.Rollback();
                    }
                }
                #endregion
            }
            return result;
        }
        /// <summary>
        /// Builds the allocation document and then its shipment inside the caller's transaction,
        /// without committing or rolling back itself. Insert results are not inspected, and Success
        /// is set only at the end. Data returns the shipment id, MessageInfo its code and Value the
        /// allocation id.
        /// </summary>
        private CloudDataEntity OrderToQuotaSell(DbBase db, string id, string setmerchant_id, string merchant_id)
        {
            CloudDataEntity result = new CloudDataEntity();
            DASellPick da = new DASellPick();
            DASystemFormBill dafrombill = new DASystemFormBill();
            // Reads back the order header written earlier in this transaction. Its states, bill,
            // cz_code, dates and depots seed the allocation header, while the two merchant ids
            // come from the caller's store lookups.
            DbObject tentity = da.GetOrder(db, id);
            #region 添加配货单 u_quota
            string quotaid = self.NewId;
            // The document number comes from GetID for the order-form type, keyed by the new id.
            // retail_code stores the internal order id rather than the retail code. selltype and
            // salestype are fixed texts, not the request's values.
            string quotabill = dafrombill.GetID(db, EnumFormType.订货, self.UserId, quotaid);
            var paramqutoa = new
            {
                id = quotaid,
                chk_states = tentity.GetValue("states"),
                code = quotabill,
                bill = tentity.GetValue("bill"),
                retail_code = id,
                order_code = tentity.GetValue("cz_code"),
                selltype = "调拨发货",
                salestype = "线上订单",
                d_type = enum_u_quota_d_type.调拨发货订单,
                setmerchant_id = setmerchant_id,
                setdepot_id = tentity.GetString("setdepot_id"),
                depot_id = tentity.GetString("depot_id"),
                merchant_id = merchant_id,
                set_date = tentity.GetValue("set_date"),
                get_date = self.GetDate,
                comment = tentity.GetValue("comment"),
                chk_sure = 0,
                sure = 0,
                chk_check = 0,
                check = 0,
                stamp = self.GetDate,
                user_id = self.UserId,
                user_ids = self.UserName
            };
            da.AddQuota(db, paramqutoa);
            // Style rows come from Getstyle on the order. itemp maps each style_id to its new
            // allocation style row id so the SKU rows below can point at their parent. The index
            // is "L" plus a five-digit counter: 1 gives "L00001" and 42 gives "L00042". PadLeft
            // never truncates, so 123456 gives "L123456".
            DbArray arraystyle = da.Getstyle(db, id);
            DbObject itemp = new DbObject();
            int sindex = 1;
            foreach (DbObject item in arraystyle)
            {
                string quotastyleid = self.NewId;
                itemp.Set(item.GetString("style_id"), quotastyleid);
                var paramquotastyle = new
                {
                    id = quotastyleid,
                    code = paramqutoa.id,
                    index = "L" + sindex.ToString().PadLeft(5, '0'),
                    style_id = item.GetValue("style_id"),
                    nums = item.GetValue("nums"),
                    j_cost = item.GetValue("j_cost"),
                    j_price = item.GetValue("j_price"),
                    x_price = item.GetValue("x_price"),
                    discount = item.GetValue("discount"),
                    s_price = item.GetValue("s_price")
                };
                da.AddQuotaStyle(db, paramquotastyle);
                sindex++;
            }
            // Each order SKU row is copied with typed numeric reads. It is linked to its
            // allocation style row by looking up its style_id in itemp.
            DbArray arrysku = da.GetOrderSub(db, id);
            foreach (DbObject item in arrysku)
            {
                var paramquotasub = new
                {
                    id = self.NewId,
                    code = paramqutoa.id,
                    u_style_id = itemp.GetValue(item.GetString("style_id")),
                    clothing_id = item.GetValue("clothing_id"),
                    nums = item.GetInt32("nums"),
                    j_cost = item.GetDecimal("j_cost"),
                    j_price = item.GetDecimal("j_price"),
                    x_price = item.GetDecimal("x_price"),
                    discount = item.GetDecimal("discount"),
                    s_price = item.GetDecimal("s_price"),
                    comment = item.GetValue("comment")
                };
                da.AddQuotaSub(db, paramquotasub);
            }
            // Totals and prices are recalculated before the two confirmation calls. ChkSure and
            // Sure use DateTime.Now rather than self.GetDate, and both get the same comment built
            // from the bill.
            BLRefreshSummary bl = new BLRefreshSummary();
            bl.RefreshQuota(db, paramqutoa.id);
            BLStylePriceRefreshPublic blprice = new BLStylePriceRefreshPublic(self.Params);
            blprice.RefreshPricePublic(db, paramqutoa.id, 1021001);
            //配货单自动确认复核
            string comment = "线上订单[" + paramqutoa.bill.ToString() + "]自动生成配货单";
            DSQuota dorlqutoa = new DSQuota(self.Params);
            dorlqutoa.ChkSure(db, paramqutoa.id, DateTime.Now, comment);
            dorlqutoa.Sure(db, paramqutoa.id, DateTime.Now, comment);
            #endregion

            #region 添加发货单
            // The confirmed allocation is read back and becomes the source of the shipment header,
            // including backrate, backdate and djkj_rate, which the direct path does not set. Here
            // auto_pick and auto_check are 1.
            DbObject tquota = da.GetQuota(db, quotaid);
            string sellid = self.NewId;
            string sellbill = dafrombill.GetID(db, EnumFormType.送货, self.UserId, sellid);

            var paramsell = new
            {
                id = sellid,
                chk_sure = 0,
                code = sellbill,
                bill = tquota.GetValue("bill"),
                cz_id = tquota.GetValue("id"),
                cz_code = tquota.GetValue("code"),
                d_type = enum_u_sell_d_type.线下待捡货发货单,
                setmerchant_id =tquota.GetString("setmerchant_id"),
                setdepot_id = tquota.GetString("setdepot_id"),
                merchant_id = tquota.GetString("merchant_id"),
                depot_id = tquota.GetString("depot_id"),
                set_date = tquota.GetValue("set_date"),
                get_date = tquota.GetValue("get_date"),
                print_date = self.GetDate,
                comment = tquota.GetValue("comment"),
                comment1 = tquota.GetValue("comment1"),
                selltype = tquota.GetValue("selltype"),
                salestype = tquota.GetValue("salestype"),
                chk_states = 0,
                states = 0,
                print_stamp = self.GetDate,
                print_user_id = self.UserId,
                print_user_ids = self.UserName,
                auto_pick = 1,
                auto_check = 1,
                chk_pick = 0,
                check = 0,
                backrate = tquota.GetValue("backrate"),
                backdate = tquota.GetValue("backdate"),
                djkj_rate = tquota.GetValue("djkj_rate")
            };
            da.AddSell(db, paramsell);

            // Shipment styles come from the allocation's style rows and are remapped through
            // itempsell. The SKU rows are taken from the order again, so both sides are joined by
            // style_id. For example, two styles give L00001 and L00002 here as well.
            DbArray arraystylesell = da.GetQuotaStyle(db, quotaid);
            DbObject itempsell = new DbObject();
            int sindexsell = 1;
            foreach (DbObject item in arraystylesell)
            {
                string sellstyleid = self.NewId;
                itempsell.Set(item.GetString("style_id"), sellstyleid);
                var paramsellstyle = new
                {
                    id = sellstyleid,
                    code = paramsell.id,
                    index = "L" + sindexsell.ToString().PadLeft(5, '0'),
                    style_id = item.GetValue("style_id"),
                    nums = item.GetValue("nums"),
                    j_cost = item.GetValue("j_cost"),
                    j_price = item.GetValue("j_price"),
                    x_price = item.GetValue("x_price"),
                    discount = item.GetValue("discount"),
                    s_price = item.GetValue("s_price")
                };
                da.AddSellStyle(db, paramsellstyle);
                sindexsell++;
            }
            DbArray arrysell = da.GetOrderSub(db, id);
            foreach (DbObject item in arrysell)
            {
                var paramsellsub = new
                {
                    id = self.NewId,
                    code = paramsell.id,
                    u_style_id = itempsell.GetValue(item.GetString("style_id")),
                    clothing_id = item.GetValue("clothing_id"),
                    nums = item.GetInt32("nums"),
                    j_cost = item.GetDecimal("j_cost"),
                    j_price = item.GetDecimal("j_price"),
                    x_price = item.GetDecimal("x_price"),
                    discount = item.GetDecimal("discount"),
                    s_price = item.GetDecimal("s_price"),
                    comment = item.GetValue("comment")
                };
                da.AddSellSub(db, paramsellsub);
            }
            // The BLRefreshSummary created for the allocation is reused to total the shipment.
            // Prices are then refreshed with a different code from the one the allocation used.
            bl.RefreshSell(db, paramsell.id);
            //添加商品变价辅销存自动变价
            BLStylePriceRefreshPublic blprice2 = new BLStylePriceRefreshPublic(self.Params);
            blprice2.RefreshPricePublic(db, paramsell.id, 1021002);
            #endregion

            // AddSellPick reads all three values: MessageInfo becomes its response Data, while
            // Data and Value are passed to EditPickState.
            result.Success = true;
            result.Data = paramsell.id; //返回 发货单id
            result.MessageInfo = paramsell.code; //返回发货单编号
            result.Value = paramqutoa.id; //返回订货单id
            return result;
        }
        /// <summary>
        /// Copies the order straight into a shipment inside the caller's transaction, with no
        /// allocation document. The shipment header takes the order's own id, and sellid only keys
        /// the GetID number request, so Data returns the order id. auto_pick and auto_check are 0,
        /// and chk_sure copies the order's states.
        /// </summary>
        private CloudDataEntity OrderTosell(DbBase db, string id, string setmerchant_id, string merchant_id)
        {
            CloudDataEntity result = new CloudDataEntity();
            DASellPick da = new DASellPick();
            DASystemFormBill dafrombill = new DASystemFormBill();
            string sellid = self.NewId;
            DbObject torder = da.GetOrder(db, id);
            #region 添加发货单
            string sellbill = dafrombill.GetID(db, EnumFormType.送货, self.UserId, sellid);

            var paramsell = new
            {
                id = torder.GetString("id"),
                chk_sure = torder.GetValue("states"),
                code = sellbill,
                bill = torder.GetValue("bill"),
                retail_code = id,
                cz_code = torder.GetValue("cz_code"),
                selltype = "调拨发货",
                salestype = "线上订单",
                d_type = enum_u_sell_d_type.线下待捡货发货单,
                setmerchant_id = setmerchant_id,
                setdepot_id = torder.GetString("setdepot_id"),
                merchant_id = merchant_id,
                depot_id = torder.GetString("depot_id"),
                set_date = torder.GetValue("set_date"),
                get_date = self.GetDate,
                comment = torder.GetValue("comment"),
                chk_states = 0,
                states = 0,
                print_stamp = self.GetDate,
                print_user_id = self.UserId,
                print_user_ids = self.UserName,
                auto_pick = 0,
                auto_check = 0,
                chk_pick = 0,
                chk_check = 0,
                check = 0,
                sure = 0,
                print_states = 0
            };
            da.AddSell(db, paramsell);

            // Styles and SKUs are copied the same way as on the allocation path, but both levels
            // come from the order. Getstyle supplies the L-numbered style rows, and GetOrderSub
            // supplies the SKU rows linked through itempsell.
            DbArray arraystylesell = da.Getstyle(db, id);
            DbObject itempsell = new DbObject();
            int sindexsell = 1;
            foreach (DbObject item in arraystylesell)
            {
                string sellstyleid = self.NewId;
                itempsell.Set(item.GetString("style_id"), sellstyleid);
                var paramsellstyle = new
                {
                    id = sellstyleid,
                    code = paramsell.id,
                    index = "L" + sindexsell.ToString().PadLeft(5, '0'),
                    style_id = item.GetValue("style_id"),
                    nums = item.GetValue("nums"),
                    j_cost = item.GetValue("j_cost"),
                    j_price = item.GetValue("j_price"),
                    x_price = item.GetValue("x_price"),
                    discount = item.GetValue("discount"),
                    s_price = item.GetValue("s_price")
                };
                da.AddSellStyle(db, paramsellstyle);
                sindexsell++;
            }
            DbArray arrysell = da.GetOrderSub(db, id);
            foreach (DbObject item in arrysell)
            {
                var paramsellsub = new
                {
                    id = self.NewId,
                    code = paramsell.id,
                    u_style_id = itempsell.GetValue(item.GetString("style_id")),
                    clothing_id = item.GetValue("clothing_id"),
                    nums = item.GetInt32("nums"),
                    j_cost = item.GetDecimal("j_cost"),
                    j_price = item.GetDecimal("j_price"),
                    x_price = item.GetDecimal("x_price"),
                    discount = item.GetDecimal("discount"),
                    s_price = item.GetDecimal("s_price"),
                    comment = item.GetValue("comment")
                };
                da.AddSellSub(db, paramsellsub);
            }
            // Totals and prices are refreshed with fresh helper instances, using the same price
            // code as the allocation path's shipment step.
            new BLRefreshSummary().RefreshSell(db, paramsell.id);
            new BLStylePriceRefreshPublic(self.Params).RefreshPricePublic(db, paramsell.id, 1021002);
            #endregion

            result.Success = true;
            result.Data = paramsell.id; //返回 发货单id
            result.MessageInfo = paramsell.code; //返回发货单编号
            return result;
        }
        /// <summary>
        /// Runs after the commit on its own connection with no transaction, so each write below
        /// stands alone. It throws ResultException if the shipment is missing, already checked
        /// (chk_sure is not 0) or already flagged bypick. The caller does not catch these
        /// exceptions.
        /// </summary>
        private void EditPickState(string id, int quota_type, string quota_id)
        {
            self.CheckStringParams("单据编号", id, true, 301);
            using (DbBase db = self.GetDbBase())
            {
                DASellPick da = new DASellPick();
                DbObject entity = da.check_status(db, id);
                if (entity == null) { throw new ResultException("此单不存在，不允许此操作！"); }
                if (entity.GetInt32("chk_sure") != 0) { throw new ResultException("发货单已审核，不允许此操作！"); }
                if (entity.GetBoolean("bypick")) { throw new ResultException("发货单已通知捡货，不允许此操作！"); }

                // The shipment is flagged for automatic printing before the pick_states test, so
                // the flag is set even when no pick row is added.
                da.edit(db, new
                {
                    autoprint = true
                },id);

                // A pick row is inserted with zeroed states, stamped with the current user and
                // time, only when pick_states is -1. Any other value skips both the insert and the
                // reference step.
                if (entity.GetInt32("pick_states") == -1)
                {
                    da.insertSellPick(db, new { code = entity.GetString("id"), states = 0, print_states = 0, pick_states1 = 0, print_user = self.UserName, print_date = self.GetDate });
                    // On the allocation path, the allocation gets a form reference under 1013 and
                    // 1012, the same pair CancelSellPick passes to its delete. If a reference
                    // already exists, it is updated instead of a second one being added.
                    if (quota_type == 1)
                    {
                        if (da.formrefbill(db, quota_id, 1013, 1012) == null)
                        {
                            var parambill = new
                            {
                                id = self.NewId,
                                ref_type = 1,
                                code = quota_id,
                                reftype = 1013,
                                dtype = 1012,
                                ref_state = 1
                            };
                            da.AddFromRef(db, parambill);
                        }
                        else
                        {
                            da.UptFromRef(db, quota_id, 1013);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Cancels a pending-pick shipment by retail code. Both status checks run before the
        /// transaction. The delete and the allocation un-confirm calls run on the same connection
        /// before the single commit.
        /// </summary>
        [ApiAttr("next.sell.cancel.sellpickremove", "待捡货状态发货单删除")]
        public CloudDataEntity CancelSellPick()
        {
            CloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!");
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "retail" });
            using (DbBase dbase = self.GetDbBase())
            {
                #region 声明
                DASellPick da = new DASellPick();
                string retail_code = self.GetDbObject.GetString("retail");
                //订单是否存在生成发货单
                if (da.ExistsDelSell(dbase, new { bill = retail_code }))
                {
                    result.MessageInfo = retail_code + "此单已发货，不能删除!";
                    return result;
                }
                //订单是否已通知捡货
                if (da.ExistsDelSellPick(dbase, new { bill = retail_code }))
                {
                    result.MessageInfo = retail_code + "此单已拣货，不能删除!";
                    return result;
                }
                dbase.BeginTransaction();
                // The delete is keyed by bill plus the reference pair used when the pick was
                // queued. Zero affected rows means the shipment is gone or its state has changed,
                // and the transaction is rolled back.
                if (da.DelSellandPick(dbase, new { bill = retail_code, reftype = 1013, dtype = 1012}) > 0)
                {
                    result = new VelretecCloudDataEntity(true, "订单发货取消成功!", 1);
                    // The delete is committed together with the allocation's reversal, so a
                    // failure in the reversal keeps the shipment.
                    // A shipment made by the direct path has no allocation, so nothing more
                    // happens after the delete.
                    DbObject to = da.CHK_CZ_Quota(dbase, retail_code);
                    // CHK_CZ_Quota finds the allocation by retail code. OvSureQuota runs through
                    // the domain layer on this connection, then proc_ovsure_quota is executed with
                    // @id bound from overQuotaQuery. Finally, the allocation row is logged as JSON
                    // under the cancel-pick log type.
                    if (to != null && to.Count > 0)
                    {
                        string qutoaid = to.GetString("id");
                        var overQuotaQuery = new
                        {
                            id = qutoaid
                        };
                        new Cloud.Domain.BusinessLogic.BLFormSureDomain(self.Params,dbase).OvSureQuota(qutoaid, self.GetDate);
                        dbase.Execute("exec proc_ovsure_quota @id;", overQuotaQuery);
                        LogHelper2.Add(self.UserName, self.MenuId, EnumLogType2.取消捡货, qutoaid, to.GetString("code"), self.GetDate, JsonHelper.ModelToJson(to), "");
                    }
                    dbase.Commit();
                }
                else
                {
                    result = new VelretecCloudDataEntity(false, "订单发货取消失败,单据不存在或单据状态已变更!");
                    dbase.Rollback();
                }
                #endregion
            }
            return result;
        }
    }
}
