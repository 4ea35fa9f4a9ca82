/*
 * Turns an incoming online retail order into an offline indent inside one database transaction.
 * AddIndent first validates the request: the required keys, that no order or indent already exists
 * for the retail bill, both depots, every SKU, a setdate that is not in the future, and a dtype
 * from 0 to 4. It then writes an order header and its lines, refreshes the order footer and passes
 * the order id to OrderToIndent. OrderToIndent numbers the indent by dtype and copies the order
 * into an indent header, style rows and SKU rows. It then rewrites the header totals, refreshes
 * prices, and runs check-sure and then sure. The transaction is committed in AddIndent only after
 * OrderToIndent reports success.
 */
using System;
using System.Linq;
using System.Text;
using Cloud;
using CALDEREN.NextInterface.DataAccess;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.Domain;
using Cloud.Public.BusinessLogic.system;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.formchksure;
using Cloud.Public.Entity.system;
using Cloud.Public.DataAccess.system;

namespace CALDEREN.NextInterface.BusinessLogic
{
    /// <summary>
    /// NEXT生成线下订货单
    /// </summary>
    [ApiAttr("NEXT生成线下订货单")]
    public class BLVIndent : BaseBusiness
    {
        /// <summary>
        /// 订货单生成
        /// </summary>
        /// <returns></returns>
        [ApiAttr("next.retail.add.indent", "订货单生成")]
        public CloudDataEntity AddIndent()
        {
            // Starts as a failure result. Every early return below sends this object back with
            // only MessageInfo replaced, so success is reported only where the model is rebuilt
            // after OrderToIndent.
            VelretecCloudDataEntity model = new VelretecCloudDataEntity(false, "调用失败!", 0);
            //首先判断传进来的参数格式是否正确!
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, "retail", "dtype", "setdepotid", "depotid", "setdate", "retailSubModel"); //这个是强验证!
            // All reads, writes and the transaction share this one connection, which the using
            // block disposes on every exit path, including the early returns.
            using (DbBase db = self.GetDbBase())
            {
                DAIndent dal = new DAIndent();
                DADepot depotDa = new DADepot();
                BLRefreshSummary refreshSum = new BLRefreshSummary();
                //判断订单状态是否存在 以及是否存在订货单已存在!
                string retailId = self.GetDbObject.GetString("retail"); //订单ID!
                // Both duplicate checks key on the incoming retail id. The order header written
                // below stores it as bill, and the indent copies that bill, so a repeated call
                // with the same retail id is turned away here or at the next check.
                if (dal.ExistsOrder(db, new { bill = retailId }))
                {  //订单生成此订货单的订单
                    model.MessageInfo = retailId + "此单已生成订单!";
                    return model;
                }
                if (dal.ExistsIndent(db, new { bill = retailId }))
                {  //订单生成此订货单的订单
                    model.MessageInfo = retailId + "此单已生成订货单!";
                    return model;
                }
                //判断订货店铺是否存在 也是订单的发货店铺
                DbObject setdepot = depotDa.getDepotInfo(db, self.GetDbObject);
                if (setdepot == null || setdepot.Count == 0)
                {
                    model.MessageInfo = "订单订货店铺不存在,请核查!";
                    return model;
                }
                if (string.IsNullOrEmpty(setdepot.GetString("id")))
                {
                    model.MessageInfo = "订单订货店铺不存在,请核查!";
                    return model;
                }
                string setdepotId = setdepot.GetString("id");
                string setdepotmerchant_id = setdepot.GetString("merchant_id");
                //判断订货仓库是否存在 也是订单的发货仓库
                DbObject obj = new DbObject();
                obj.Add("depotid", self.GetDbObject.GetString("setdepotid"));
                DbObject depot = depotDa.getDepotInfo(db, obj);
                if (depot == null || depot.Count == 0)
                {
                    model.MessageInfo = "订单发货仓库不存在,请核查!";
                    return model;
                }
                if (string.IsNullOrEmpty(depot.GetString("id")))
                {
                    model.MessageInfo = "订单发货仓库不存在,请核查!";
                    return model;
                }
                string depotId = depot.GetString("id");
                string depotmerchant_id = depot.GetString("merchant_id");

                //明细数组SKU判断
                DbArray subArray = JsonHelper.JsonToDbArray(self.GetDbObject.GetValue("retailSubModel").ToString());
                DAHelp.CheckContainsPram(subArray, "clothingid", "nums", "xprice", "sprice", "jprice", "discount");
                // Every line's clothingid must exist. The first missing one ends the call, and
                // because this runs before the transaction begins, nothing has been written yet.
                foreach (DbObject subDbobj in subArray)
                {
                    if (!dal.ExistsSku(db, new { clothingid = subDbobj.GetValue("clothingid") }))
                    {
                        model.MessageInfo = subDbobj.GetValue("clothingid") + ":此商品不存在!";
                        return model;
                    }
                }
                DateTime setDate = self.GetDbObject.GetDateTime("setdate");
                //比较日期
                if (DateTime.Compare(setDate, self.GetDate) > 0)
                {
                    model.MessageInfo = "setdate单据日期不能大于当前时间!";
                    return model;
                }
                int d_type = self.GetDbObject.GetInt32("dtype");
                // The range 0 to 4 matches the cases OrderToIndent switches on, so after this
                // check a bill number and a log type are always chosen there.
                if (d_type < 0 || d_type > 4)
                {
                    model.MessageInfo = "dtype订单类型无效,请在0-4之间!";
                    return model;
                }
                // Every write after this point is inside the transaction. The line-insert failure
                // below rolls back, and only the success branch at the end commits.
                db.BeginTransaction();
                //开始组装单据
                string orderId = self.NewId;

                // The header's d_type is fixed to the online value whatever dtype was sent; the
                // requested dtype reaches only the indent. The header totals znums and spsums
                // start at zero.
                var orderm = new
                {
                    id = orderId,
                    states = 0,
                    bill = retailId,
                    x_bill = retailId,
                    selltype = self.GetDbObject.GetString("selltype"),
                    salestype = self.GetDbObject.GetString("salestype"),//guid --
                    d_type = enum_u_retail_d_type._ONLINE,
                    setdepot_id = setdepotId,//guid --
                    depot_id = depotId,//guid --
                    set_date = setDate,//datetime --
                    arr_date = self.GetDate,//datetime --
                    comment = self.GetDbObject.GetString("comment"),
                    znums = 0,
                    spsums = 0,
                    arr_enddate = self.GetDate,
                    cr_name = self.UserName,
                    cr_id = self.UserId,
                };
                //插入主表
                dal.addOrder(db, orderm);//添加主信息

                //先删除子表用于存储过程的清空判断!jump订单明细
                dal.delOrderSub(db, orderId);

                // Each line written gets its own boxid, the key the indent join below matches on.
                foreach (DbObject subDbobj in subArray)
                {
                    var orderr = new
                    {
                        id = self.NewId,
                        states = 0,
                        code = orderId,
                        clothingid = subDbobj.GetValue("clothingid"),
                        nums = subDbobj.GetValue("nums"),//订单数量
                        j_price = subDbobj.GetValue("jprice"),//吊牌价
                        x_price = subDbobj.GetValue("xprice"),//零售价
                        discount = subDbobj.GetValue("discount"),//折扣,销售折扣
                        s_price = subDbobj.GetValue("sprice"),//销售实价
                        arr_qty = 0,//已到数量
                        comment = subDbobj.GetValue("comment"),
                        cr_name = self.UserName,
                        cr_date = self.GetDate
                    };
                    // A line insert that reports no affected rows rolls back the header and any
                    // lines already written before returning.
                    if (dal.insertOrderSub(db, orderr) <= 0)
                    {
                        db.Rollback();
                        model.MessageInfo = "订单明细SKU：" + subDbobj.GetValue("clothingid") + "记录失败!";
                        return model;
                    }
                }
                // Runs after all lines are written and before OrderToIndent, which reads the
                // header's znums, spsums, xpsums, jcsums and jpsums back from the database.
                refreshSum.RefreshOrderFooter(db, orderId);
                // The shipping warehouse's merchant becomes the indent's merchant_id and the
                // ordering store's its setmerchant_id, beside depot_id and setdepot_id.
                CloudDataEntity retailInfo = OrderToIndent(db, orderId, d_type, depotmerchant_id, setdepotmerchant_id);
                if (retailInfo.Success)
                {
                    model = new VelretecCloudDataEntity(true, "订货单生成成功!", 1);
                    // MessageInfo of the inner result holds the indent number produced by
                    // OrderToIndent, so the caller's Data is that number as JSON, and the commit
                    // follows.
                    model.Data = JsonHelper.ModelToJson(retailInfo.MessageInfo);
                    db.Commit();
                }
                else
                {
                    model = new VelretecCloudDataEntity(false, "订货单生成失败!");
                }
            }
            return model;
        }

        /// <summary>
        /// 订单生成订货单
        /// </summary>
        /// <returns></returns>
        private CloudDataEntity OrderToIndent(DbBase db, string id, int d_type, string merchant_id, string setmerchant_id)
        {
            // Works inside the caller's open transaction and neither commits nor rolls back. Its
            // result carries the new indent id in Data and the generated indent number in
            // MessageInfo.
            CloudDataEntity retailInfo = new CloudDataEntity();
            DAIndent da = new DAIndent();
            DASystemFormBill _billDa = new DASystemFormBill();
            //订货单号生成
            string indentUid = self.NewId;
            int bizLogType = 0;
            DbObject order = da.GetOrder(db, id);
            string bill = "";
            // Each dtype picks a form type for GetID, which generates the indent number against
            // indentUid, and a matching log type for the price refresh. For example, dtype 2 uses
            // _STORERETAILINTEGRAL and 1020103.
            switch (d_type)
            {
                case 0:
                    bill = _billDa.GetID(db, EnumFormType._STORERETAILDEALER, self.UserId, indentUid);
                    bizLogType = 1020101;
                    break;
                case 1:
                    bill = _billDa.GetID(db, EnumFormType._STORERETAILVIP, self.UserId, indentUid);
                    bizLogType = 1020102;
                    break;
                case 2:
                    bill = _billDa.GetID(db, EnumFormType._STORERETAILINTEGRAL, self.UserId, indentUid);
                    bizLogType = 1020103;
                    break;
                case 3:
                    bill = _billDa.GetID(db, EnumFormType._STORERETAILPUBLIC, self.UserId, indentUid);
                    bizLogType = 1020104;
                    break;
                case 4:
                    bill = _billDa.GetID(db, EnumFormType._STORERETAILVIRTUAL, self.UserId, indentUid);
                    bizLogType = 1020105;
                    break;
            }

            // Header totals are first copied from the order and are overwritten after the lines
            // are written. begin_date and end_date both take the order's set_date, and
            // validate_date is thirty days after the current date.
            var data = new
            {
                id = indentUid,
                states = 0,
                x_bill = id,//相关单据，原批发单号
                code = bill,
                bill = order.GetValue("bill"),
                selltype = order.GetValue("selltype"),//4,//订货类型，同批发单
                dtype = d_type,//2,//单据类型：0批发 1零售 2积分 3公关 4虚拟
                merchant_id = merchant_id,
                setdepot_id = order.GetString("setdepot_id"),
                depot_id = order.GetString("depot_id"),
                setmerchant_id = setmerchant_id,
                begin_date = order.GetDateTime("set_date"),
                end_date = order.GetDateTime("set_date"),
                znums = order.GetValue("znums"),//14,//总数量
                spsums = order.GetValue("spsums"),//421.00,//销售实价合计s_price_250
                xpsums = order.GetValue("xpsums"),//884.00,//零售价合计x_price_250
                jcsums = order.GetValue("jcsums"),//259.00,//成本价合计j_cost_250
                jpsums = order.GetValue("jpsums"),//876.00,//吊牌价合计j_price_250
                set_date = self.GetDate,
                comment = order.GetValue("comment"),
                print_num = 0,
                validate_date = self.GetDate.AddDays(30),
                arr_qty = 0,
                arr_status = 0,
                cr_date = self.GetDate,
                cr_name = self.UserName,
                cr_id = self.UserId
            };
            self.TableInsert(db, "u_indent", data);
            //物流加载单品明细
            DbArray orderDbArray = da.GetOrderSub(db, id);
            // Builds one style row per order line, each with a new id, sorted by the styleid
            // value. That sort order fixes the styleno sequence assigned further down.
            var results = orderDbArray.OrderBy(t1 => t1.GetString("styleid")).Select(t1 => new
            {
                id = self.NewId,//--id Varchar(36)
                states = t1.GetInt32("states"),//--
                boxid = t1.GetValue("boxid"),//--boxid Varchar(36)
                style_id = t1.GetString("style_id"),//--style_id
                code = data.id,// --indent_id Varchar(36)
                nums = t1.GetInt32("nums"),//--nums      int
                j_cost = t1.GetValue("j_cost"),//0, //--j_cost decimal
                j_price = t1.GetValue("j_price"),//--j_price decimal
                x_price = t1.GetValue("x_price"),//--x_price decimal
                s_price = t1.GetValue("s_price"),//--s_price decimal
                discount = t1.GetValue("discount"),//--discount decimal
                comment = t1.GetValue("comment")
            }).ToList();
            // Each style row is paired with every order line whose boxid equals its own. Each pair
            // becomes one SKU row whose style_code points at the style row's id and whose quantity
            // and prices come from the order line.
            foreach (var sub in results.Join(orderDbArray, t1 => new { boxid = t1.boxid }, t2 => new { boxid = t2.GetValue("boxid") },
                (t1, t2) => new
            {
                id = self.NewId,
                states = t1.states,
                style_id = t1.style_id,
                code = data.id,
                style_code = t1.id,
                clothing_id = t2.GetValue("clothing_id"),
                nums = t2.GetInt32("nums"),
                j_cost = t2.GetDecimal("j_cost"),
                j_price = t2.GetDecimal("j_price"),
                x_price = t2.GetDecimal("x_price"),
                discount = t2.GetDecimal("discount"),
                s_price = t2.GetDecimal("s_price"),
                cr_name = t2.GetValue("cr_name"),//--cr_name
                cr_date = t2.GetValue("cr_date"),//cr_date
                comment = t2.GetValue("comment")
            }))
            {
                da.AddIndentSub(db, new { id = sub.id, code = sub.code, style_code = sub.style_code, clothing_id = sub.clothing_id, nums = sub.nums, j_cost = sub.j_cost, j_price = sub.j_price, x_price = sub.x_price, discount = sub.discount, s_price = sub.s_price, comment = sub.comment });
            }

            // Styles are numbered from 1 in sorted order and padded to five digits: the first
            // becomes L00001 and the twelfth L00012.
            int i = 1;
            foreach (var t1 in results)
            {
                da.AddIndentStyle(db, new { id = t1.id, code = t1.code, styleno = "L" + i.ToString().PadLeft(5, '0'), style_id = t1.style_id, nums = t1.nums, j_cost = t1.j_cost, j_price = t1.j_price, x_price = t1.x_price, s_price = t1.s_price, discount = t1.discount, comment = t1.comment });
                i++;
            }

            //订货单统计
            DbObject indentSummany = da.GetIndentSummany(db, data.id);
            var indenthz = new
            {
                znums = indentSummany.GetValue("znums"),//品类数量
                spsums = indentSummany.GetValue("spsums"),//销售实价合计s_price_250
                jcsums = indentSummany.GetValue("jcsums"),//成本价合计j_cost_250
                xpsums = indentSummany.GetValue("xpsums"),//零售价合计x_price_250
                jpsums = indentSummany.GetValue("jpsums")//吊牌价合计j_price_250
            };
            da.UpdateIndentSummany(db, indenthz, data.id);
            //新增价格批次 线下
            BLStylePriceRefreshPublic stylePriceRefresh = new BLStylePriceRefreshPublic(self.Params);
            // The log type chosen by dtype tags the price batch written for this indent.
            stylePriceRefresh.RefreshPricePublic(db, data.id, bizLogType);
            //订货单生成时，添加审核表数据(check_sure)
            FormChksureEntity entity = new FormChksureEntity(self.GetDbObject)
            {
                userid = self.UserId,
                username = self.UserName,
                states = EnumFormSureType._CHECKSURE,
                id = data.id,
                comment = "线上订单生成线下自动审核",
                date = self.GetDate
            };
            // The same entity is used twice. Check-sure runs first with the audit comment; then,
            // after its state and comment change, sure posts the indent.
            BLFormChksureIndent indent = new BLFormChksureIndent(entity);
            indent.Chksure(db);
            entity.states = EnumFormSureType._SURE;
            entity.comment = "线上订单生成线下自动登帐";
            new BLFormChksureIndent(entity).Sure(db);    //货单登帐
            retailInfo.Success = true;
            retailInfo.Data = data.id;
            retailInfo.MessageInfo = data.code;
            return retailInfo;
        }
    }
}
