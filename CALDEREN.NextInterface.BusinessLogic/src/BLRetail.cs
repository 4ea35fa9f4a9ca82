/*
 * Turns requests from an outside order channel into store documents: shared-stock occupation and
 * deduction messages, wholesale orders, and confirmed sales documents, with transfers between
 * stores when the selling and shipping stores differ. Each endpoint reads its input from
 * self.GetDbObject and checks it against the database before writing. AddRetail builds and
 * confirms a u_order row and may call OrderToMove or OrderToMSell. It then copies the order into a
 * sales document through OrderToRetail and runs points handling through JFHandle.
 * DoChangeStockShare builds each stock message, and callers that hold a transaction queue the work
 * and run it only after Commit.
 */
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.formchksure;
using Cloud.DataService.BusinessLogic;
using Cloud.Public;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.RabbitMQ;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using CALDEREN.NextInterface.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Threading;

namespace CALDEREN.NextInterface.BusinessLogic
{
    /// <summary>
    /// Every request value, new id, current time, user name and connection in this class comes
    /// through the self member inherited from BaseBusiness. Each of the public methods carries an
    /// ApiAttr with a dotted method name and a description.
    /// </summary>
    [ApiAttr("NEXT生成线下销售单")]
    public class BLRetail : BaseBusiness
    {
        /// <summary>
        /// Records a routed out-of-stock notice: a header built from outstockorder_id, the resolved
        /// store id and next_sell_code, plus one line for each entry of subs. All three input
        /// checks run before BeginTransaction, so none of them has anything to undo.
        /// </summary>
        [ApiAttr("next.outstockorder.routed.do", "NEXT完成线下的缺货订单路由通知F100")]
        public CloudDataEntity Routed()
        {
            DARetail da = new DARetail();
            DADepot da_dept = new DADepot();
            // This connection carries the header and line inserts; the stock occupations in the
            // loop open connections of their own inside DoChangeStockShare.
            using (DbBase db = this.self.GetDbBase())
            {
                var order_id = base.self.GetDbObject.GetString("order_id");//NEXT订单ID
                var outstockorder_id = base.self.GetDbObject.GetString("outstockorder_id");
                var deptcode = base.self.GetDbObject.GetString("deptcode");
                var next_sell_code = base.self.GetDbObject.GetString("next_sell_code");//2004#2#377
                // The cast needs GetArray to return a List<DbObject>; any other type throws
                // InvalidCastException here, before the checks below run.
                var subs = (List<DbObject>)base.self.GetDbObject.GetArray("subs");//"styleid": "2107B046#S1915P7#055#160/88A",   "clothingid": "601093995-16081749-20210917180422"

                //目的地门店
                var dbObj = new DbObject();
                // getDepotInfo takes its key from a DbObject under the name depotid, here the
                // deptcode from the request. InsertOnline stores the id column of the returned
                // row, not deptcode itself.
                dbObj.Add("depotid", deptcode);
                var dept_dbObj = da_dept.getDepotInfo(db, dbObj);
                if (dept_dbObj.IsEmpty())
                {
                    base.self.ShowRaiseMessage("发货店铺不存在");
                }
                // The check uses IsNullOrWhiteSpace, so a code made only of spaces is reported the
                // same way as a missing one.
                if (string.IsNullOrWhiteSpace(next_sell_code))
                {
                    base.self.ShowRaiseMessage("NEXT发货单号不存在");
                }
                // An empty subs list is reported here; when lines are present, each one gets a
                // stock occupation in the loop below.
                if (subs.Count == 0)
                {
                    base.self.ShowRaiseMessage("明细不能为空");
                }

                // The header id is taken before the transaction so that each line can carry it as
                // pid.
                var id = base.self.NewId;
                // The transaction covers InsertOnline and every InsertOnlineSub on db. An
                // exception thrown in the loop, such as the duplicate-occupation exception from
                // DoChangeStockShare, leaves Commit unreached, and the queued occupations never
                // run.
                db.BeginTransaction();

                // Each line is stored and then occupies shared stock under next_sell_code. The
                // stock messages wait in occupations and go out after Commit, so a line that fails
                // rolls back the whole notice and sends none of them.
                var occupations = new List<Action>();
                da.InsertOnline(db, id, outstockorder_id, dept_dbObj.GetString("id"), next_sell_code, base.self.UserName);
                foreach (var item in subs)
                {
                    // GetClothingId turns the barcode string in clothingid into the internal
                    // clothing id, which is both stored on the line and passed on as the stock
                    // key. nums comes through GetInt32, and its sign picks the branch downstream:
                    // a line of 3 occupies, and a line of -3 tries a deduction.
                    var sub = new { id = base.self.NewId, pid = id, clothing_id = da.GetClothingId(db, item.GetString("clothingid")), nums = item.GetInt32("nums") };
                    da.InsertOnlineSub(db, sub);
                    //占用+核减
                    DoChangeStockShare(next_sell_code, sub.clothing_id, sub.nums, occupations);
                }
                db.Commit();
                // List.ForEach runs the queued sends in line order. If one send throws, the later
                // ones do not run, but the committed notice stays stored.
                occupations.ForEach(send => send());
            }
            // Success is reported after the commit and the hand-off of the messages; the result
            // carries none of the ids that were written.
            return new VelretecCloudDataEntity(true, "调用成功!", 1);
        }

        /// <summary>
        /// Occupies or deducts shared stock for a single barcode on a single bill, outside any
        /// transaction. orderid is the bill key, clothingid is mapped to the internal id, and the
        /// sign of nums picks the branch in DoChangeStockShare.
        /// </summary>
        [ApiAttr("next.order.stockshare.change", "NEXT占用/核减线下共享库存")]
        public CloudDataEntity StockShareChange()
        {
            DARetail da = new DARetail();
            // This connection is used only to map the barcode; DoChangeStockShare opens its own
            // while this one is still open.
            using (DbBase db = this.self.GetDbBase())
            {
                var bill_code = base.self.GetDbObject.GetString("orderid");
                var clothing_id = da.GetClothingId(db, base.self.GetDbObject.GetString("clothingid"));
                var nums = base.self.GetDbObject.GetInt32("nums");

                // No afterCommit list is passed, so a branch that produces a message sends it at
                // once. A repeated occupation of the same bill and barcode reaches the API caller
                // as an exception. Rejected deductions are only logged, so the endpoint still
                // returns success for them.
                DoChangeStockShare(bill_code, clothing_id, nums);
            }

            return new VelretecCloudDataEntity(true, "调用成功!", 1);
        }

        /// <summary>
        /// Books an occupation (positive nums) or a deduction (negative nums) of shared store stock
        /// for one barcode on one outside bill. It opens its own connection, so the record it
        /// writes is not part of the caller's transaction. A caller inside a transaction passes
        /// afterCommit: the stock message is added to it, to be sent once the caller commits.
        /// With nums of zero none of the branches match, and nothing is written or sent.
        /// </summary>
        private void DoChangeStockShare(string bill_code, string clothing_id, int nums, List<Action> afterCommit = null)
        {
            // self.Params is copied through a JSON round trip, so the Set calls below change only
            // the copy and leave the request parameters that other code reads as they were.
            var req_params = JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson(this.self.Params));
            // All five fields are set as strings, nums included, so a deduction of two goes out as
            // the text -2.
            req_params.Set("online_flag", "1", CloudDataType.String);
            // Only positive nums get the occupation label. Zero and negative values get the
            // deduction label, though zero never reaches a send.
            req_params.Set("itemname", nums > 0 ? "NEXT订单-占用" : "NEXT订单-核减", CloudDataType.String);
            req_params.Set("bill_code", bill_code, CloudDataType.String);
            req_params.Set("clothing_id", clothing_id, CloudDataType.String);
            req_params.Set("nums", nums.ToString(), CloudDataType.String);
            // The message is built lazily. The lambda serialises req_params again each time it
            // runs, so each send gets its own copy, and nothing goes out unless a branch below
            // calls or queues it.
            Action send = () => ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson(req_params)), EnumProducterType.StockOnlineShareF100, "");

            DARetail da = new DARetail();
            using (DbBase db = this.self.GetDbBase())
            {
                // This branch takes the first accepted deduction for a barcode: the bill must
                // already have some occupation, and this barcode must have no deduction yet. For
                // bill B with barcode C occupied, a nums of -2 passes here once; after
                // ExistsBillAndClothingIdHJ reports the pair, a repeat falls to the last branch.
                if (nums < 0 && da.ExistsZY(db, bill_code) && !da.ExistsBillAndClothingIdHJ(db, bill_code, clothing_id))
                {
                    // A failing history insert is swallowed, so the deduction message is still
                    // produced.
                    try
                    {
                        // nums is stored as received, so the history row holds the negative
                        // quantity, for example -2, together with typeid 1 and the deduction
                        // label.
                        var hj_history = new { id = base.self.NewId, typeid = 1, _type = "NEXT订单-核减", billcode = bill_code, clothingid = clothing_id, nums = nums, cr_date = base.self.GetDate };
                        db.Insert("c_next_stockshare_hjhistory", hj_history);
                    }
                    catch
                    {

                    }
                    // Inside a caller's transaction the send waits in afterCommit; otherwise it
                    // goes at once.
                    if (afterCommit != null) afterCommit.Add(send); else send();
                    // The return keeps the accepted deduction from being checked again by the
                    // branches below.
                    return;
                }

                // Only one occupation is allowed per bill and barcode; a second one for the same
                // pair throws below instead of sending.
                if (nums > 0)
                {
                    // (bill_code, clothing_id) 第1次占用 / 第2次核减
                    if (da.ExistsBillAndClothingIdZY(db, bill_code, clothing_id))
                    {
                        // The failure is written to log_api_invoke_system on a background thread
                        // through its own DbLog. Logging therefore does not hold up the exception
                        // that follows, and any logging error is dropped inside the thread.
                        Thread t = new Thread(() =>
                        {
                            try
                            {
                                using (DbLog log = new DbLog(new CloudParamEntity()))
                                {
                                    // start_date and end_date are both the current time, and the
                                    // remark names the bill and the barcode so the rejected pair
                                    // can be found in the log.
                                    var Log_obj = new { type = "NEXT订单-占用失败", start_date = base.self.GetDate, end_date = base.self.GetDate, global_id = 0, remark = "同一个订单同一个条码 不允许重复占用！ " + bill_code + " " + clothing_id };

                                    log.Insert("log_api_invoke_system", Log_obj);
                                }
                            }
                            catch (Exception ex)
                            {

                            }
                        });
                        t.Start();
                        // This is thrown once the log thread has started, whether or not the log
                        // row gets written. In Routed it abandons the whole notice before Commit.
                        throw new Exception("同一个订单同一个条码 不允许重复占用！");
                    }
                    else
                    {
                        // A first occupation only produces the message; nothing is inserted here.
                        if (afterCommit != null) afterCommit.Add(send); else send();
                    }
                }else if(nums<0 && !da.ExistsZY(db, bill_code))
                {
                    // A deduction for a bill with no occupation at all is only logged. Nothing is
                    // sent, no exception is raised, and the caller carries on as if the call
                    // succeeded.
                    Thread t = new Thread(() =>
                    {
                        try
                        {
                            using (DbLog log = new DbLog(new CloudParamEntity()))
                            {
                                var Log_obj = new { type = "NEXT订单-核减失败", start_date = base.self.GetDate, end_date = base.self.GetDate, global_id = 0, remark = "没有占用不允许核减 " + bill_code + " " + clothing_id };

                                log.Insert("log_api_invoke_system", Log_obj);
                            }
                        }
                        catch (Exception ex)
                        {

                        }
                    });
                    t.Start();
                }
                else if (nums<0 && da.ExistsBillAndClothingIdHJ(db, bill_code, clothing_id))
                {
                    // This branch is reached only by a deduction whose bill is occupied and whose
                    // barcode already has a deduction, because the first branch took every other
                    // occupied case. The repeat is logged and dropped without an exception.
                    Thread t = new Thread(() =>
                    {
                        try
                        {
                            using (DbLog log = new DbLog(new CloudParamEntity()))
                            {
                                var Log_obj = new { type = "NEXT订单-核减失败", start_date = base.self.GetDate, end_date = base.self.GetDate, global_id = 0, remark = "不允许重复核减 " + bill_code + " " + clothing_id };

                                log.Insert("log_api_invoke_system", Log_obj);
                            }
                        }
                        catch (Exception ex)
                        {

                        }
                    });
                    t.Start();
                }
            }
        }

        /// <summary>
        /// Creates an unchecked wholesale order for a member's wholesale customer. Input faults
        /// come back as a failed result with a message rather than as an exception. If the member
        /// has no customer yet, one is created and linked to the default brands before the order is
        /// written.
        /// </summary>
        [ApiAttr("next.order.customer.add","NEXT批发订单")]
        public CloudDataEntity AddCustomerOrder() {
            VelretecCloudDataEntity r = new VelretecCloudDataEntity(false, "调用失败!", 0);
            DARetail da = new DARetail();
            // employeid, mobtel and subs must be present as keys; their values are checked further
            // below.
            DAHelp.CheckDbObjectContainsKey(this.self.GetDbObject, "employeid", "mobtel", "subs");
            string employeid = self.GetDbObject.GetString("employeid");//营业员code
            string mobtel = self.GetDbObject.GetString("mobtel");//批发商手机号
            // When set_date is missing or empty, the current time is used in the yyyy-MM-dd
            // HH:mm:ss pattern. This one value is used for set_date, deliver_date and cr_date on
            // the order.
            string set_date = string.IsNullOrEmpty(self.GetDbObject.GetString("set_date")) ? self.GetDate.ToString("yyyy-MM-dd HH:mm:ss") : self.GetDbObject.GetString("set_date");//日期
            var paramsRows = self.GetDbObject.GetArray("subs");//明细
            string bill = self.GetDbObject.GetString("bill");//NEXT单号
            string comment = self.GetDbObject.GetString("comment");//备注
            if (string.IsNullOrEmpty(bill)) {
                r.MessageInfo = "NEXT单号不允许为空!";
                return r;
            }
            // subs goes through JSON into a DataTable, whose columns become the columns of the
            // temp table it is bulk copied into.
            DataTable sub= JsonHelper.JsonToModel<DataTable>(JsonHelper.ModelToJson(paramsRows));//一次性新增转临时表需要
            // An empty line list returns before any temp table or database work.
            if (sub.Rows.Count == 0) {
                r.MessageInfo="批发订单明细不允许为空!";
                return r;
            }
            var sub_tmp_table = "";
            // The temp table is built on a separate temp-database connection before the employee
            // and member checks, so it exists even when those checks return early. Only its name
            // is carried forward.
            using (DbFactory db_temp=self.GetDbTemp()) {
                sub_tmp_table = GetTMPtable(db_temp, sub);
            }
            using (DbBase db = this.self.GetDbBase())
            {
                // GetEmp looks the salesperson up by the code sent as employeid. Its id becomes
                // emp_id, and its depot_id becomes the order's store.
                var emp_dbObject=da.GetEmp(db, employeid);
                if (emp_dbObject.IsEmpty()) {
                    r.MessageInfo = employeid + ":此营业员不存在!";
                    return r;
                }
                var vip_dbObject = da.GetVipuser(db, mobtel);
                if (vip_dbObject.IsEmpty()) {
                    r.MessageInfo = mobtel + ":此会员手机号不存在!";
                    // Tag -1 marks an unknown member mobile; every other failure in this method
                    // leaves Tag at 0.
                    r.Tag = -1;
                    return r;
                }
                var empid = emp_dbObject.GetString("id");
                var depotid = emp_dbObject.GetString("depot_id");
                var vipuser_id=vip_dbObject.GetString("id");
                // The member must map to exactly one wholesale customer. None triggers the
                // automatic creation below, more than one is refused, and a single row is used as
                // is.
                var customer_dbArray = da.GetCustomer(db, vipuser_id);
                if (customer_dbArray.Count == 0)
                {//批发客户自动化
                    //新增的批发客户，先从h_customer中检查手机号是否正常。手机号唯一性。
                    var customer_checkMobtel = db.QueryItem("select top 1 mobtel from h_customer where mobtel=@mobtel and states=1",new
                    {
                        mobtel=mobtel
                    });
                    // Reaching here means no customer is linked to this member, so an active
                    // customer that already holds the mobile belongs to someone else. The order is
                    // refused instead of creating a second customer with the same number.
                    if (!customer_checkMobtel.IsEmpty()) {
                        r.MessageInfo = string.Format("批发客户手机号{0}绑定的会员id{1}不正确，请检查！", mobtel, vipuser_id);
                        return r;
                    }
                    // Both id and code are new ids. The name adds _auto and the current time, down
                    // to the second, to the member name, so creations in different seconds get
                    // different names.
                    var cusomer_obj = new
                    {
                        id = base.self.NewId,
                        states = 1,
                        code = base.self.NewId,
                        name= vip_dbObject.GetString("name")+"_auto"+DateTime.Now.ToString("yyyyMMddHHmmss"),//批发客户是不能重复的，会报错
                        mobtel = mobtel,
                        fulladdress = "批发客户",
                        depotid = depotid,
                        emp_id = empid,
                        vipuser_id = vipuser_id,
                        cr_date = base.self.GetDate
                    };
                    // This insert and the brand merge run before BeginTransaction, so the new
                    // customer stays even if the order writes fail later.
                    db.Insert("h_customer", cusomer_obj);
                    //客户赋默认品牌
                    db.Execute(@"
MERGE INTO h_customer_brand AS aa
using(
	select a.id as customer_id,b.id as brand_id,case b.id when 6523215999708476972 then 0 else 1 end as selection
	from h_customer a left join b_looksub b on(b.code=1000)
	where a.id=@id and b.code=1000
)as bb on(aa.customer_id=bb.customer_id and aa.brand_id=bb.brand_id)
when not matched then insert(customer_id,brand_id,selection)
values(bb.customer_id,bb.brand_id,bb.selection);
", new
                    {
                        id = cusomer_obj.id
                    });
                    // The customers are read again so that customer_dbArray[0] is the stored row,
                    // including the discount and mobtel read below.
                    customer_dbArray = da.GetCustomer(db, vipuser_id);
                }
                else if (customer_dbArray.Count > 1) {
                    r.MessageInfo = "批发客户资料存在多份，请检查!";
                    return r;
                }
                var customer_dbObject = customer_dbArray[0];
                // The customer's stored mobile must equal the request's exactly; a customer linked
                // to the member under a different number stops the order.
                if (!customer_dbObject.GetString("mobtel").Equals(mobtel)) {
                    r.MessageInfo = string.Format("批发客户资料手机号{0}与会员手机号{1}不一致，请检查!", customer_dbObject.GetString("mobtel"), mobtel);
                    return r;
                }
                //默认发货仓
                var dpt_to_id = SystemParamsHelper.GetParams().GetString("P1001045");
                if (string.IsNullOrEmpty(dpt_to_id)) {
                    dpt_to_id = "1001";
                }
                if (string.IsNullOrEmpty(dpt_to_id)) {
                    r.MessageInfo = "F100参数P1001045未设置默认补货仓，请检查!";
                    return r;
                }
                // The warehouse id, whether configured or the fallback, must match an existing
                // depot, or the order is refused.
                var dpt_to_dbObject = da.GetDepot(db, dpt_to_id);
                if (dpt_to_dbObject.IsEmpty()) {
                    r.MessageInfo = "F100参数P1001045设置的默认补货仓不存在，请检查!";
                    return r;
                }
                BLRefreshSummary blRefresh = new BLRefreshSummary();

                var order_id = base.self.NewId;
                // The order starts as NotCheckOrder with d_type 16, and boxid comes from
                // GetMaxBoxidOrder for that same d_type. code is a fresh id, while bill keeps the
                // request's order number.
                dynamic xObject = new
                {
                    id = order_id,
                    states = (int)OrderState.NotCheckOrder,
                    code = base.self.NewId,//用ID兼容
                    bill = bill,//订单code,之前用guid方式自动生成的code被另外一个程序生成的code覆盖，会重复
                    selltype = "商城订单",
                    d_type = 16,
                    depot_id = depotid,
                    vipuser_id = vipuser_id,
                    viptype_id = vip_dbObject.GetString("viptype_id"),
                    set_date = set_date,
                    customer_id = customer_dbObject.GetString("id"),
                    boxid= da.GetMaxBoxidOrder(db, 16).GetValue("boxid"),
                    emp_id = empid,
                    deliver_date = set_date,
                    comment = comment,
                    reserve = 0,
                    print_times = 0,
                    cr_date = set_date,
                    cr_name = base.self.UserId,
                    cr_merchant = base.self.UserName
                };
                // Header, lines, employee and footer are written in one transaction.
                // RefreshOrderFooter runs after the lines and the employee so that its totals
                // include them.
                db.BeginTransaction();
                da.AddOrder(db, xObject);
                // The lines are read from the temp table and given the customer's discount.
                da.AddOrderSub(db, order_id, sub_tmp_table, empid, customer_dbObject.GetDecimal("discount"));
                da.AddOrderEmp(db, order_id, empid);
                blRefresh.RefreshOrderFooter(db, order_id);
                db.Commit();
            }
            r = new VelretecCloudDataEntity(true, "调用成功!", 1);
            return r;
        }

        /// <summary>
        /// Turns an outside sale into an order and a confirmed sales document in one transaction.
        /// The order is written to u_order, checked and confirmed, and backed by a transfer between
        /// stores when needed. It is then copied into the sales document, and stock deductions for
        /// its lines run only after Commit. Validation failures return a failed result, with Tag -1
        /// for an unknown member; two missing-parameter faults and a failed conversion throw
        /// instead.
        /// </summary>
        [ApiAttr("next.retail.add.retail", "销售单生成")]
        public CloudDataEntity AddRetail()
        {
            VelretecCloudDataEntity r = new VelretecCloudDataEntity(false, "调用失败!", 0);

            // Only the presence of the keys is checked here; the JSON content of the model fields
            // is parsed and checked further down.
            DAHelp.CheckDbObjectContainsKey(this.self.GetDbObject, "retail", "setdepotid", "setdate", "s_sums", "fcalcsums", "retailSubModel", "retailSkfsModel");
            using (DbBase db = this.self.GetDbBase())
            {
                DARetail da = new DARetail();
                DADepot da_dept = new DADepot();
                DAVip da_vip = new DAVip();

                BLRefreshSummary blRefresh = new BLRefreshSummary();
                //如果前端为多个并发触发，则会造成重复生成销售单的问题，需进行许可并发限制
                var rekey = this.self.GetDbObject.GetString("retail");
                // The retail value serves as a lock key in RdsCheckHelper before any database
                // check, so a second call for the same retail that arrives while the key is set is
                // reported. This method never removes the key, so it also stays set when the call
                // fails later.
                if (RdsCheckHelper.ExistsLockValue("next_to_f100_retail" + rekey))
                {
                    base.self.ShowRaiseMessage("RE单已经在处理，请10秒后重试！");
                }
                RdsCheckHelper.LockValue("next_to_f100_retail" + rekey, JsonHelper.AsJson(base.self.UserParams));

                // If an order or sales document already carries this bill, the call returns
                // Success true without writing, so a resend of a finished sale is reported as
                // done.
                if (da.ExistsOrder(db, new { bill = rekey }))
                {
                    r.MessageInfo = rekey + "此单已生成订单!";
                    r.Success = true;
                    return r;
                }

                if (da.ExistsRetail(db, new { bill = rekey }))
                {
                    r.MessageInfo = rekey + "此单已生成销售单!";
                    r.Success = true;
                    return r;
                }

                string in_vipuser_id = string.Empty;//会员ID
                DbObject vip_dbObj = null;
                // Member data is fetched only when vip_sign is non-empty. Without it,
                // in_vipuser_id stays empty and vip_dbObj stays null. That rules out stored-value
                // payments and leaves the two member-store options without a store.
                if (!string.IsNullOrEmpty(base.self.GetDbObject.GetString("vip_sign")))
                {//校验是否传VIP参数，系统则不获取VIP信息
                    if (string.IsNullOrEmpty(base.self.GetDbObject.GetString("vipcode")))
                    {
                        r.MessageInfo = "vip_sign不为空,需要传vipcode,但vipcode为空,请核查!";
                        return r;
                    }
                    var _paramObj = new { vipcode = base.self.GetDbObject.GetString("vipcode"), mobtel = base.self.GetDbObject.GetString("mobtel") };
                    // The member is looked up by vipcode together with mobtel. Three separate
                    // checks follow, for no row, an empty id and a blank id, and each one returns
                    // the same message with Tag -1.
                    vip_dbObj = da_vip.GetExpVipUser(db, _paramObj);//根据手机号校验vip是否存在
                    if (vip_dbObj == null || vip_dbObj.Count == 0)
                    {
                        r.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                        r.Tag = -1;
                        return r;
                    }

                    if (string.IsNullOrEmpty(vip_dbObj.GetString("id")))//若vipcode为空时，需要用手机号再查询=（会员等级如果不匹配，vip_dbObj中的id则为空）会出级别储值时异常
                    {
                        r.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                        r.Tag = -1;
                        return r;
                    }

                    in_vipuser_id = vip_dbObj.GetString("id");

                    if (string.IsNullOrWhiteSpace(in_vipuser_id))
                    {
                        r.Tag = -1;
                        r.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                        return r;
                    }
                }

                // ec_order_code is the outside order number. It becomes the key for the balance
                // reversal and for the stock deductions after Commit.
                var orderCode = self.GetDbObject.GetString("ec_order_code");
                var depotid_old = self.GetDbObject.GetString("order_depotid");//原订单的店铺Id
                var sell_code = self.GetDbObject.GetString("ec_sell_code");
                var create_time = self.GetDbObject.GetString("re_createtime");
                // sure_date falls back to the current time when absent. It becomes the check and
                // confirm date of the order and, through the order, of the sales document.
                var sure_date = self.GetDbObject.ContainsKey("sure_date") ? self.GetDbObject.GetDateTime("sure_date") : self.GetDate;
                var setDepotid = self.GetDbObject.GetString("setdepotid");
                //从f100的参数中取配置:
                var salesdpt = base.self.SystemParams.GetString("P1001038") == null ? "" : base.self.SystemParams.GetString("P1001038");
                var depot_id1001039 = base.self.SystemParams.GetString("P1001039") == null ? "" : base.self.SystemParams.GetString("P1001039");
                var depot_id1001040 = base.self.SystemParams.GetString("P1001040") == null ? "" : base.self.SystemParams.GetString("P1001040");
                //发货：从开关进行判断
                var choice_onlineRetailSalesPlace = salesdpt;
                var _sendDepotId = "";
                bool isApplyChoice = false;//为true则进行调拨
                // The chosen option picks the selling store, and isApplyChoice is set when that
                // store differs from setdepotid, the shipping store. For example, setdepotid A
                // with the order-store option and order_depotid B gives selling store B and a
                // transfer; with order_depotid A no transfer is made. The ship-store option never
                // sets isApplyChoice.
                if (choice_onlineRetailSalesPlace.Equals("发货店铺"))
                {
                    _sendDepotId = setDepotid;
                }
                else if (choice_onlineRetailSalesPlace.Equals("订单店铺"))
                {
                    _sendDepotId = depotid_old;
                    if (setDepotid != _sendDepotId)
                    {
                        isApplyChoice = true;
                    }
                }
                else if (choice_onlineRetailSalesPlace.Equals("指定仓店"))
                {
                    _sendDepotId = depot_id1001039;
                    if (setDepotid != _sendDepotId)
                    {
                        isApplyChoice = true;
                    }
                }
                else if (choice_onlineRetailSalesPlace.Equals("会员所属门店"))
                {
                    // Reads the member's own store from vip_dbObj, so this option depends on
                    // vip_sign having been supplied; without it no sale store is found.
                    _sendDepotId = vip_dbObj?.GetString("depotid");
                    if (setDepotid != _sendDepotId)
                    {
                        isApplyChoice = true;
                    }
                }
                else if (choice_onlineRetailSalesPlace.Equals("会员专属导购门店"))
                {
                    _sendDepotId = vip_dbObj?.GetString("emp_depotid");
                    if (setDepotid != _sendDepotId)
                    {
                        isApplyChoice = true;
                    }
                }
                // An unset option falls back to the shipping store. A set option that matches none
                // of the five labels leaves the selling store as an empty id for the lookup below.
                if (string.IsNullOrEmpty(choice_onlineRetailSalesPlace))
                    _sendDepotId = setDepotid;//未配置，默认为发货店铺
                // One DbObject serves both lookups, and Set replaces depotid between them. The
                // first result is the selling store and the second the shipping store.
                DbObject dept_dbObject = new DbObject();
                dept_dbObject.Add("depotid", _sendDepotId);
                var sendDeptDbObject = da_dept.getDepotInfo(db, dept_dbObject);//销售店铺信息
                dept_dbObject.Set("depotid", setDepotid);
                var setDeptDbObject = da_dept.getDepotInfo(db, dept_dbObject);//发货店铺信息
                // The shipping store has to exist only when a transfer will be made for a
                // non-return sale; otherwise it is not checked.
                if (isApplyChoice && !(self.GetDbObject.GetString("salestype") ?? "").Contains("退货"))
                {
                    if (setDeptDbObject == null || setDeptDbObject.Count == 0)
                    {
                        r.MessageInfo = "发货店铺不存在,请核查!";
                        return r;
                    }
                }
                // The selling store is checked both for a missing row and for an empty id, because
                // its id becomes depot_id on the order.
                if (sendDeptDbObject == null || sendDeptDbObject.Count == 0)
                {
                    r.MessageInfo = "销售店铺不存在,请核查!" + _sendDepotId;
                    return r;
                }

                if (string.IsNullOrEmpty(sendDeptDbObject.GetString("id")))
                {
                    r.MessageInfo = "销售店铺不存在,请核查!" + _sendDepotId;
                    return r;
                }
                var depot_id = sendDeptDbObject.GetString("id");

                // Lines and payments arrive as JSON text inside the request and are parsed into
                // DbArray. The employee model is optional and is ignored when blank.
                DbArray retail_dbArray = JsonHelper.JsonToDbArray(self.GetDbObject.GetValue("retailSubModel").ToString());//销售明细
                DbArray retailskfs_dbArray = JsonHelper.JsonToDbArray(self.GetDbObject.GetValue("retailSkfsModel").ToString());//收款方式明细
                DbArray retailemp_dbArray = null;
                if (self.GetDbObject.ContainsKey("retailEmployeeModel") && !string.IsNullOrWhiteSpace(self.GetDbObject.GetValue("retailEmployeeModel").ToString()))
                {
                    retailemp_dbArray = JsonHelper.JsonToDbArray(self.GetDbObject.GetValue("retailEmployeeModel").ToString());//营业员业绩明细
                    if (retailemp_dbArray.Count > 0)
                    {
                        // Keys are checked only when the employee list has rows; an empty list
                        // skips the commission rows entirely.
                        DAHelp.CheckContainsPram(retailemp_dbArray, "employeeid", "amount");
                    }
                }

                // Every line needs the barcode, the quantity, the three prices and the discount;
                // every payment needs a method name and an amount.
                DAHelp.CheckContainsPram(retail_dbArray, "clothingid", "nums", "xprice", "sprice", "fcalcprice", "discount");
                DAHelp.CheckContainsPram(retailskfs_dbArray, "skfs", "sums");

                // Each reference is checked before BeginTransaction. The first unknown barcode,
                // payment method or employee code returns a failure that names it, before anything
                // has been written to db.
                foreach (DbObject sub in retail_dbArray)
                {
                    if (!da.ExistsSku(db, new { clothingid = sub.GetValue("clothingid") }))
                    {
                        r.MessageInfo = sub.GetValue("clothingid") + ":此商品不存在!";
                        return r;
                    }
                }

                foreach (DbObject sub in retailskfs_dbArray)
                {
                    if (!da.ExistsSkfs(db, new { name = sub.GetValue("skfs") }))
                    {
                        r.MessageInfo = sub.GetValue("skfs") + ":此收款方式不存在!";
                        return r;
                    }
                }

                if (retailemp_dbArray != null && retailemp_dbArray.Count > 0)
                {
                    foreach (DbObject sub in retailemp_dbArray)
                    {
                        if (!da.ExistsEmploye(db, new { code = sub.GetValue("employeeid") }))
                        {
                            r.MessageInfo = sub.GetValue("employeeid") + ":此营业员不存在!";
                            return r;
                        }
                    }
                }

                // setdate may equal the current time but not pass it; a value one minute ahead of
                // GetDate is refused.
                DateTime in_setdate = self.GetDbObject.GetDateTime("setdate");

                if (DateTime.Compare(in_setdate, self.GetDate) > 0)
                {
                    r.MessageInfo = "setdate单据日期不能大于当前时间!";
                    return r;
                }
                // From here on, each early return calls Rollback before it leaves.
                db.BeginTransaction();
                DASystemFormBill da_fromBill = new DASystemFormBill();

                // order_id and order_code are two separate new ids; the outside number goes into
                // bill.
                var order_id = base.self.NewId;
                var order_code = base.self.NewId;

                // The order is declared dynamic so that later code can read xOrder.salestype and
                // xOrder.ec_order_code by name. Both depot_id and setdepot_id are the selling
                // store.
                dynamic xOrder = new
                {
                    id = order_id,
                    states = (int)OrderState.NotCheckOrder,//待审核订单
                    code = order_code,
                    bill = rekey,//订单code,之前用guid方式自动生成的code被另外一个程序生成的code覆盖，会重复
                    selltype = self.GetDbObject.GetString("selltype"),
                    salestype = self.GetDbObject.GetString("salestype"),
                    d_type = enum_u_retail_d_type.Customer,
                    depot_id = depot_id,
                    setdepot_id = depot_id,
                    vipuser_id = in_vipuser_id,
                    set_date = in_setdate,
                    deliver_date = self.GetDate,
                    comment = self.GetDbObject.GetString("comment"),
                    reserve = 0,
                    print_times = 0,
                    cr_date = self.GetDate,
                    cr_name = base.self.UserName,
                    cr_merchant = base.self.UserId,
                    ec_order_code = orderCode,
                    ec_sell_code = sell_code,
                    ec_order_crdate = create_time
                };

                da.addOrder(db, xOrder);//新增订单
                da.delOrderSub(db, order_id);//先删除明细，防止主键冲突
                foreach (DbObject sub in retail_dbArray)
                {
                    // A negative quantity marks the line with states -3. fcalcsums is the
                    // calculated price times the quantity: 2 at 59.50 gives 119.00, and -1 at
                    // 59.50 gives -59.50.
                    dynamic o = new
                    {
                        id = base.self.NewId,
                        states = Convert.ToInt32(sub.GetValue("nums")) < 0 ? -3 : 0,
                        code = order_id,
                        clothingid = sub.GetValue("clothingid"),
                        nums = sub.GetValue("nums"),
                        x_price = sub.GetValue("xprice"),
                        discount = sub.GetValue("discount"),
                        s_price = sub.GetValue("sprice"),
                        fcalcprice = sub.GetValue("fcalcprice"),
                        fcalcsums = Convert.ToDecimal(sub.GetValue("fcalcprice")) * Convert.ToInt32(sub.GetValue("nums")),
                        back = 0,
                        comment = sub.GetValue("comment"),
                        cr_name = base.self.UserName,
                        cr_date = base.self.GetDate
                    };

                    // insertOrderSub reports how many rows it wrote. Zero or less rolls back the
                    // whole order and returns a message naming the barcode.
                    if (da.insertOrderSub(db, o) <= 0)
                    {
                        db.Rollback();
                        r.MessageInfo = "订单明细SKU：" + sub.GetValue("clothingid") + "记录失败!";
                        return r;
                    }
                }
                // The footer is refreshed before any commission or payment rows exist;
                // RefOrderCalcSums runs again after the payments.
                blRefresh.RefreshOrderFooter(db, order_id);
                // Non-return orders deduct the shared stock that the online channel had occupied.
                // The quantity is negated, so 2 sold becomes -2, and ec_order_code is used as the
                // bill key that the occupation was recorded under. The deductions are made once the
                // sale has committed, so a sale that rolls back deducts nothing.
                var deductions = new List<Action>();
                // A null salestype takes no deductions, the same as a return. Otherwise each
                // stored line of the order gives one queued deduction.
                if (xOrder.salestype != null && !xOrder.salestype.Contains("退货"))
                {
                    foreach (DbObject _dbobj in da.GetOrderSubs(db, order_id))
                    {
                        // Each iteration's _dbobj is captured by its own lambda, so every
                        // deduction keeps its own line. A line stored with -2 becomes +2 here and
                        // goes down the occupation path instead.
                        deductions.Add(() => DoChangeStockShare(orderCode, _dbobj.GetString("clothing_id"), -1 * _dbobj.GetInt32("nums")));
                    }
                }

                if (retailemp_dbArray != null && retailemp_dbArray.Count > 0)
                {
                    da.delOrderEmp(db, new { code = order_id });//营业员业绩明细先删除，防止主键冲突
                    foreach (DbObject sub in retailemp_dbArray)
                    {
                        dynamic o = new
                        {
                            id = base.self.NewId,
                            code = order_id,
                            employee_code = sub.GetValue("employeeid"),
                            sums = sub.GetValue("amount"),
                            comment = sub.GetValue("comment"),
                            cr_name = base.self.UserName,
                            cr_date = base.self.GetDate
                        };
                        // A failed commission row rolls back everything written so far, including
                        // the order and its lines.
                        if (da.insertOrderEmp(db, o) <= 0)
                        {
                            db.Rollback();
                            r.MessageInfo = "收款明细营业员：" + sub.GetValue("employeeid") + "记录失败!";
                            return r;
                        }
                    }
                }

                da.getSubSummany(db, order_id);
                //判断是否有储值充值的记录
                if (da.ExistsVipBalancer(db, -1, new { set_text = xOrder.ec_order_code }) &&
                       !da.ExistsVipBalancer(db, 1, new { set_text = xOrder.ec_order_code }) && !(xOrder.salestype ?? "").Contains("退货"))
                {
                    //线上下单时需要自动冲销储值充值的记录
                    var vc = da.VipBalancer(db, new { set_text = xOrder.ec_order_code });
                    // The reversal runs when ExistsVipBalancer finds a match for -1 and none for 1
                    // on the outside order number, and the sale is not a return. Its amounts are
                    // the negated zsums and wsums, so a top-up of 100 with 20 gift value is
                    // reversed by a record of -100 and -20.
                    if (!vc.IsEmpty())
                    {
                        var balanceRecordId = base.self.NewId;
                        // The record is created unchecked with typeid 1 and is tied to the outside
                        // order number through bill_code. Its code comes from GetID for the
                        // balance form type, like the codes of the other documents.
                        var balanceRecordObj = new
                        {
                            id = balanceRecordId,
                            states = (int)OrderState.NotCheckOrder,//待审核
                            depot_id = xOrder.depot_id,//充值时的店铺
                            code = da_fromBill.GetID(db, EnumFormType.VipBalanceType, base.self.UserId, balanceRecordId),
                            typeid = 1,
                            bill_code = xOrder.ec_order_code,//关联充值单
                            cr_date = self.GetDate,
                            comment = "线上充值",
                            remark = "线上下单生成充值扣减记录后自动冲销",//判断是否线上生成的充值记录
                            set_date = self.GetDate,
                            cr_name = base.self.UserName,
                            viptype = 0,
                            reserve = 0
                        };
                        da_vip.VipBalanceAdd(db, balanceRecordObj);//充值主记录
                        var balanceRecordsubObj = new
                        {
                            id = base.self.NewId,
                            code = balanceRecordObj.id,
                            vipuser_id = xOrder.vipuser_id,
                            balance = -1 * vc.GetDecimal("zsums"),
                            waysums = -1 * vc.GetDecimal("wsums"),
                            comment = "线上下单生成充值记录后自动冲销",
                            cr_date = self.GetDate,
                            cr_name = base.self.UserName
                        };
                        da_vip.VipBalanceAddSub(db, balanceRecordsubObj);//充值明细

                        // Totals are refreshed before the check. Chksure and Sure run in that
                        // order, followed by VipBalanceRecordSure for the account handling of the
                        // record. All of this runs on db inside the sale's transaction.
                        blRefresh.RefreshVipBalanceRecord(db, balanceRecordObj.id);//刷新充值单合计
                                                                                   //充值自动审核
                        DbObject _para = new DbObject();
                        _para.Add("id", balanceRecordObj.id);
                        _para.Add("date", base.self.GetDate);
                        _para.Add("comment", "线上下单生成充值记录后自动冲销");
                        var formChksure = new BLFormChksureVipBalanceRecord(new FormChksureEntity(_para) { userid = base.self.UserId, username = base.self.UserName });
                        formChksure.Chksure(db);
                        formChksure.Sure(db);

                        new BLVipAccountDomain(self.Params).VipBalanceRecordSure(db, balanceRecordObj.id);//充值单进行账户处理
                    }
                }

                // Payment rows with a zero amount are skipped completely. The stored-value payment
                // and the stored-value deduction each need a member and enough balance, checked
                // against this order by check_balance and check_waysums, and a shortfall rolls
                // back the sale.
                foreach (DbObject sub in retailskfs_dbArray)
                {
                    if (sub.GetString("skfs") == "储值支付" && sub.GetDecimal("sums") != 0)
                    {
                        if (string.IsNullOrEmpty(in_vipuser_id))
                        {
                            db.Rollback();
                            r.MessageInfo = "[vip_sign]校验是否传VIP参数未传，系统不获取VIP信息，但订单收款方式[储值支付]需要校验VIP的对应储值余额,请检查参数有效性!";
                            return r;
                        }
                        if (!da.check_balance(db, order_id, in_vipuser_id, sub.GetDecimal("sums")))
                        {
                            db.Rollback();
                            r.MessageInfo = "使用储值不能大于储值余额";
                            return r;
                        }
                    }
                    if (sub.GetString("skfs") == "储值抵扣" && sub.GetDecimal("sums") != 0)
                    {
                        if (string.IsNullOrEmpty(in_vipuser_id))
                        {
                            db.Rollback();
                            r.MessageInfo = "[vip_sign]校验是否传VIP参数未传，系统不获取VIP信息，但订单收款方式[储值抵扣]需要校验VIP的对应储值余额,请检查参数有效性!";
                            return r;
                        }
                        if (!da.check_waysums(db, order_id, in_vipuser_id, sub.GetDecimal("sums")))
                        {
                            db.Rollback();
                            r.MessageInfo = "使用赠送不能大于赠送余额";
                            return r;
                        }
                    }
                    if (sub.GetDecimal("sums") != 0)
                    {
                        dynamic o = new
                        {
                            id = base.self.NewId,
                            code = order_id,
                            skfs_name = sub.GetString("skfs"),
                            sums = sub.GetValue("sums"),
                            comment = sub.GetValue("comment"),
                            byfcalc = sub.GetValue("byfcalc"),
                            byfacc = sub.GetValue("byfacc"),
                            cr_name = base.self.UserName,
                            cr_date = base.self.GetDate
                        };
                        // If insertSkfs reports zero rows or fewer, the sale is rolled back and
                        // the message names the payment method.
                        if (da.insertSkfs(db, o) <= 0)
                        {
                            db.Rollback();
                            r.MessageInfo = "收款方式：" + sub.GetValue("skfs") + "金额明细记录失败!";
                            return r;
                        }
                        if (sub.GetString("skfs") == "储值支付") { da.editSums(db, new { sums = sub.GetValue("sums") }, order_id); } //新增已使用储值金额
                        if (sub.GetString("skfs") == "储值抵扣") { da.editSums(db, new { waysums = sub.GetValue("sums") }, order_id); } //新增已使用赠送储值金额
                    }
                }
                // Totals are recomputed once all payments are in. The order is then marked checked
                // and confirmed at sure_date before any transfer or conversion reads it.
                da.RefOrderCalcSums(db, new { id = order_id });
                base.self.TableUpdate(db, "u_order", new { check_states = (int)OrderState.OrderCheck, chk_date = sure_date, chk_name = base.self.UserId, chk_merchant = base.self.UserName, states = (int)OrderState.OrderCheck, sure_date = sure_date, sure_name = base.self.UserId, sure_merchant = base.self.UserName }
                    , new { id = order_id });
                var msgid = 0;
                var msg = "";
                CloudDataEntity retail_cloudData = new CloudDataEntity();
                // Transfers are made only for non-return sales whose selling store differs from
                // the shipping store. Equal merchant_id values give a same-merchant transfer
                // (msgid 1), and different ones a cross-merchant transfer (msgid 2). The selling
                // store is passed as en_dpt and the shipping store as en_setdpt.
                if (isApplyChoice && !(xOrder.salestype ?? "").Contains("退货"))
                {
                    int isSetMsell = 0;
                    //跨店同商号：自动生成调拨单；调出门店为在线零售对应的门店，调入门店为订单门店
                    if (!setDeptDbObject.GetString("merchant_id").Equals(sendDeptDbObject.GetString("merchant_id")))
                    {//调出门店与调入门店商号不一致，则需要生成通知单、跨区调拨单
                        msgid = 2;
                        retail_cloudData = OrderToMSell(db, order_id, sendDeptDbObject, setDeptDbObject);
                    }
                    else
                    {//同商号，生成调拨单
                        msgid = 1;
                        retail_cloudData = OrderToMove(db, order_id, sendDeptDbObject, setDeptDbObject);
                    }
                    msg = retail_cloudData.MessageInfo;
                    // Both transfer builders catch their own exceptions and report them as Success
                    // false. A failure therefore arrives here, is rolled back, and is returned
                    // with the builder's message after a prefix naming the transfer kind.
                    if (!retail_cloudData.Success)
                    {
                        db.Rollback();
                        if (isSetMsell == 1)
                        {
                            r = new VelretecCloudDataEntity(false, (msgid == 1 ? "调拨" : "跨区调拨") + "通知单和调拨单生成失败," + msg);
                        }
                        else
                        {
                            r = new VelretecCloudDataEntity(false, (msgid == 1 ? "调拨" : "跨区调拨") + "单生成失败," + msg);
                        }
                        return r;
                    }
                }

                //针对退货场景
                msgid = 0;
                msg = "";
                CloudDataEntity retail_cloudData1 = new CloudDataEntity();
                // This is the return path for the designated-store option when the parameters
                // P1001039 and P1001040 differ. The comparison comes before the empty checks: with
                // 1039 empty and 1040 set, the first check throws, while two empty values are
                // equal and skip this block.
                if (choice_onlineRetailSalesPlace.Equals("指定仓店") && !depot_id1001039.Equals(depot_id1001040) && (xOrder.salestype ?? "").Contains("退货"))
                {//指定店仓并未设置同门店调拨代表不退货
                    if (string.IsNullOrEmpty(depot_id1001039))
                    {
                        throw new Exception("已设置指定店仓退货销售，未设置退货调拨发仓库。参数P1001039");
                    }
                    if (string.IsNullOrEmpty(depot_id1001040)) {
                        throw new Exception("已设置指定店仓退货销售，未设置退货调拨入仓库。参数P1001040");
                    }
                    DbObject dept_dbObject1 = new DbObject();
                    dept_dbObject1.Add("depotid", depot_id1001039);
                    // For returns, the stores come from the two parameters and are passed
                    // reversed: the P1001040 store goes in as en_dpt and the P1001039 store as
                    // en_setdpt.
                    sendDeptDbObject = da_dept.getDepotInfo(db, dept_dbObject1);//发货店铺信息
                    DbObject dept_dbObject2 = new DbObject();
                    dept_dbObject2.Add("depotid", depot_id1001040);
                    setDeptDbObject = da_dept.getDepotInfo(db, dept_dbObject2);//接收店铺信息
                    int isSetMsell = 0;
                    //跨店同商号：自动生成调拨单；调出门店为在线零售对应的门店，调入门店为订单门店
                    if (!setDeptDbObject.GetString("merchant_id").Equals(sendDeptDbObject.GetString("merchant_id")))
                    {//调出门店与调入门店商号不一致，则需要生成通知单、跨区调拨单
                        msgid = 2;
                        retail_cloudData1 = OrderToMSell(db, order_id, setDeptDbObject, sendDeptDbObject);
                    }
                    else
                    {//同商号，生成调拨单
                        msgid = 1;
                        retail_cloudData1 = OrderToMove(db, order_id, setDeptDbObject, sendDeptDbObject);
                    }
                    msg = retail_cloudData1.MessageInfo;
                    // A failure is handled as on the sales path above, with a rollback and a
                    // message naming the transfer kind.
                    if (!retail_cloudData1.Success)
                    {
                        db.Rollback();
                        if (isSetMsell == 1)
                        {
                            r = new VelretecCloudDataEntity(false, (msgid == 1 ? "调拨" : "跨区调拨") + "通知单和调拨单生成失败," + msg);
                        }
                        else
                        {
                            r = new VelretecCloudDataEntity(false, (msgid == 1 ? "调拨" : "跨区调拨") + "单生成失败," + msg);
                        }
                        return r;
                    }
                }

                // The sales document is built from the stored order; its id comes back in Data and
                // its code in MessageInfo. Points are processed on that id before the success
                // check.
                var retailcloudData = OrderToRetail(db, order_id);
                JFHandle(db, retailcloudData.Data);//积分处理

                if (retailcloudData.Success)
                {
                    r = new VelretecCloudDataEntity(true, "销售单生成成功!", 1);
                    // The response Data holds the sales document code from MessageInfo after
                    // JsonHelper.ModelToJson, not the document id that Data held in
                    // OrderToRetail's result.
                    r.Data = JsonHelper.ModelToJson(retailcloudData.MessageInfo);
                    //库存码减
                    try
                    {
                        // Unique-code usage is recorded on a separate label connection once the
                        // sales document exists. Any error here is swallowed, so the sale still
                        // commits.
                        if (self.GetDbObject.ContainsKey("ucodelist") && !string.IsNullOrWhiteSpace(self.GetDbObject.GetValue("ucodelist").ToString()))
                        {
                            DbArray ucodeList_dbArray = JsonHelper.JsonToDbArray(self.GetDbObject.GetValue("ucodelist").ToString());
                            if (ucodeList_dbArray != null && ucodeList_dbArray.Count > 0)
                            {
                                using (DbLabel label = self.GetDbLabel())
                                {
                                    StringBuilder a_sql = new StringBuilder();
                                    foreach (DbObject ucode in ucodeList_dbArray)
                                    {
                                        // The barcode is resolved on db inside the open
                                        // transaction. Each row stores the sales document id as
                                        // code, with a quantity of 1.
                                        DbObject clothingObj = db.QueryItem("select id as clothing_id from b_clothing where clothingid=@clothingid", new { clothingid = ucode.GetString("clothingid") });
                                        a_sql.Append(
                                            string.Format("insert into tm_formlist(id,menuid,code,tmid,clothingid,clothing_id,nums,cr_date,cr_name)\r\n                                             values({0},{1},'{2}','{3}','{4}','{5}',{6},'{7}','{8}');",
                                                             self.NewId, 2001001, SqlText(retailcloudData.Data), SqlText(ucode.GetString("tmid")), SqlText(ucode.GetString("clothingid")), SqlText(clothingObj.GetString("clothing_id")), 1, self.GetDate, SqlText(self.UserName))
                                            );
                                    }
                                    // All rows go in as one batch of statements. SqlText doubles
                                    // the single quotes in each text value before it is placed
                                    // between quotes.
                                    da.adducodeuse(label, a_sql.ToString());
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
                else
                {
                    throw new Exception("订单转销售单失败！");
                }
                // Deductions run after Commit, and each one opens its own connection. If one
                // throws, the sale stays committed and the later deductions do not run.
                db.Commit();
                deductions.ForEach(deduct => deduct());
            }
            return r;
        }

        /// <summary>
        /// Copies a confirmed order into a sales document. Header fields come from GetOrder, with
        /// one style row per order line and item rows linked to the style rows. Payments and
        /// commissions follow, then totals, status and final confirmation. No exception is caught,
        /// so the method either returns Success true, with the document id in Data and its code in
        /// MessageInfo, or throws to the caller.
        /// </summary>
        private CloudDataEntity OrderToRetail(DbBase db, string id)
        {
            CloudDataEntity r = new CloudDataEntity();
            DARetail da = new DARetail();
            DASystemFormBill da_fromBill = new DASystemFormBill();

            var _retailid = base.self.NewId;
            var dboredrObj = da.GetOrder(db, id);
            // The code is issued by GetID for the commercial form type and tied to the new id. The
            // totals copied from the order here are overwritten later from GetRetailSummany, once
            // the lines are written.
            var data = new
            {
                id = _retailid,
                states = 0,
                pid = id,
                code = da_fromBill.GetID(db, EnumFormType.CommercialType, base.self.UserId, _retailid),
                bill = dboredrObj.GetValue("bill"),
                selltype = dboredrObj.GetValue("selltype"),
                salestype = dboredrObj.GetValue("salestype"),
                d_type = dboredrObj.GetValue("d_type"),
                depot_id = dboredrObj.GetString("depot_id"),
                vipuser_id = dboredrObj.GetString("vipuser_id"),
                viptype_id = dboredrObj.GetValue("viptype_id"),
                set_date = dboredrObj.GetDateTime("set_date"),
                znums = dboredrObj.GetValue("znums"),
                spsums = dboredrObj.GetValue("spsums"),
                xpsums = dboredrObj.GetValue("xpsums"),
                jcsums = dboredrObj.GetValue("jcsums"),
                jpsums = dboredrObj.GetValue("jpsums"),
                ssums = dboredrObj.GetValue("ssums"),
                cxsums = dboredrObj.GetValue("cxsums"),
                xjprice = dboredrObj.GetValue("xjprice"),
                zlsums = dboredrObj.GetValue("zlsums"),
                xssums = dboredrObj.GetValue("xssums"),
                zt_sums = dboredrObj.GetDecimal("zt_sums"),
                fcalcsums = dboredrObj.GetValue("fcalcsums"),
                yhsums = dboredrObj.GetValue("yhsums"),
                vip_balance = dboredrObj.GetValue("vip_balance"),
                vip_waysums = dboredrObj.GetValue("vip_waysums"),
                act_date = base.self.GetDate,
                retail_class = dboredrObj.GetValue("retail_class"),
                retail_weather = dboredrObj.GetValue("retail_weather"),
                retail_temperature = dboredrObj.GetValue("retail_temperature"),
                retail_receipt = dboredrObj.GetValue("retail_receipt"),
                retail_card = dboredrObj.GetValue("retail_card"),
                comment = dboredrObj.GetValue("comment"),
                reserve = 0,
                print_times = 0,
                cr_date = base.self.GetDate,
                cr_name = base.self.UserName,
                cr_merchant = base.self.UserId,
                use_balance = dboredrObj.GetValue("use_balance"),
                use_waysums = dboredrObj.GetValue("use_waysums"),
                use_centum = dboredrObj.GetValue("use_centum"),
                ec_order_code = dboredrObj.GetValue("ec_order_code"),
                ec_sell_code = dboredrObj.GetValue("ec_sell_code"),
                ec_order_crdate = dboredrObj.GetValue("ec_order_crdate"),
                f_after = 1
            };

            da.AddRetail(db, data);

            // GetOrderSub returns the stored order lines. The query below makes one style row per
            // line, sorted by styleid, and ToList fixes their ids.
            DbArray subs = da.GetOrderSub(db, id);
            //销售明细生成时加样机的处理  合并相同样机的数据
            var subsAll = subs.OrderBy(t1 => t1.GetString("styleid")).Select(t1 => new
            {//非启用状态不参与阶梯计算
                id = base.self.NewId,
                states = t1.GetInt32("states"),
                boxid = t1.GetValue("boxid"),
                style_id = t1.GetString("style_id"),
                retail_id = data.id,
                nums = t1.GetInt32("nums"),
                j_cost = t1.GetValue("j_cost"),
                j_price = t1.GetValue("j_price"),
                x_price = t1.GetValue("x_price"),
                s_price = t1.GetValue("s_price"),
                discount = t1.GetValue("discount"),
                comment = t1.GetValue("comment")
            }).ToList();
            // Because ToList fixed each style row's new id, retailsub_id here equals the id later
            // inserted for the style row; without it, each enumeration would draw new ids. Each
            // item pairs with every style row that has an equal boxid, so distinct boxid values
            // give one item per style row.
            var subsm = from t1 in subsAll join t2 in subs on t1.boxid equals t2.GetValue("boxid")
                        select new
                        {
                            id = base.self.NewId,
                            states = t2.GetInt32("states"),
                            style_id = t1.style_id,
                            retail_id = data.id,
                            retailsub_id = t1.id,
                            clothing_id = t2.GetValue("clothing_id"),
                            nums = t2.GetInt32("nums"),
                            j_cost = t2.GetValue("j_cost"),
                            j_price = t2.GetValue("j_price"),
                            x_price = t2.GetValue("x_price"),
                            s_price = t2.GetValue("s_price"),
                            discount = t2.GetValue("discount"),
                            fcalcprice = t2.GetValue("fcalcprice"),
                            fssums = t2.GetValue("fssums"),
                            fcalcsums = t2.GetValue("fcalcsums"),
                            back = t2.GetValue("back"),
                            vipcentum = t2.GetValue("vipcentum"),
                            vipdiscount = t2.GetValue("vipdiscount"),
                            vips_price = t2.GetValue("vips_price"),
                            cr_name = t2.GetValue("cr_name"),
                            cr_date = t2.GetValue("cr_date"),
                            comment = t2.GetValue("comment"),
                            emp_id = t2.GetValue("emp_id"),
                            t_dis = t2.GetValue("t_dis"),
                            t_price = t2.GetValue("t_price"),
                            t_sums = t2.GetValue("t_sums")
                        };
            // subsm is lazy, so the join and its NewId calls run once, during this loop.
            foreach (var one1 in subsm)
            {
                da.AddRetailSub(db, new
                {
                    id = one1.id,
                    code = one1.retail_id,
                    retailstyle_id = one1.retailsub_id,
                    clothing_id = one1.clothing_id,
                    nums = one1.nums,
                    j_cost = one1.j_cost,
                    j_price = one1.j_price,
                    x_price = one1.x_price,
                    discount = one1.discount,
                    s_price = one1.s_price,
                    fcalcprice = one1.fcalcprice,
                    fssums = one1.fssums,
                    fcalcsums = one1.fcalcsums,
                    back = one1.back,
                    vipcentum = one1.vipcentum,
                    vips_price = one1.vips_price,
                    cr_date = one1.cr_date,
                    cr_name = one1.cr_name,
                    comment = one1.comment,
                    emp_id = one1.emp_id,
                    t_dis = one1.t_dis,
                    t_price = one1.t_price,
                    t_sums = one1.t_sums,
                    states = one1.states
                });
            }

            //销售汇总明细序号生成
            var y = 1;
            // Style rows are numbered in styleid order starting from L00001; PadLeft gives L00012
            // for the twelfth row.
            foreach (var item in subsAll)
            {
                var s = new { id = item.id, states = item.states, code = "L" + y.ToString().PadLeft(5, '0'), style_id = item.style_id, pid = item.retail_id, nums = item.nums, j_cost = item.j_cost, j_price = item.j_price, x_price = item.x_price, s_price = item.s_price, discount = item.discount, comment = item.comment };
                da.AddRetailStyle(db, s);
                y++;
            }

            //收款明细
            DbArray skfs = da.GetRetailSkfs(db, id);
            // Payments are read back from the order, so these rows match what AddRetail wrote,
            // with the zero amounts already left out.
            foreach (var sub in skfs)
            {
                var o = new
                {
                    id = base.self.NewId,
                    pid = data.id,
                    skfs_id = sub.GetValue("skfs_id"),
                    sums = sub.GetValue("sums"),
                    bycard = sub.GetValue("bycard"),
                    card_sums = sub.GetValue("card_sums"),
                    comment = sub.GetValue("comment"),
                    cr_name = base.self.UserName,
                    cr_date = base.self.GetDate,
                    byfcalc = sub.GetValue("byfcalc"),
                    byfacc = sub.GetValue("byfacc")
                };
                da.AddRetailSkfs(db, o);
            }

            //营业员业绩明细
            DbArray emps = da.GetRetailEmp(db, id);
            if (emps != null && emps.Count > 0)
            {
                foreach (var empsub in emps)
                {
                    var emp = new
                    {
                        id = base.self.NewId,
                        pid = data.id,
                        emp_id = empsub.GetValue("emp_id"),
                        sums = empsub.GetValue("sums"),
                        comment = empsub.GetValue("comment"),
                        cr_name = base.self.UserName,
                        cr_date = base.self.GetDate
                    };
                    da.AddRetailEmp(db, emp);
                }
            }
            // RefRetailCalcSums runs first. The quantity and price totals from GetRetailSummany
            // then overwrite those copied from the order.
            da.RefRetailCalcSums(db, new { id = data.id });//刷新
            var summaryObject = da.GetRetailSummany(db, data.id);
            var _temps = new
            {
                znums = summaryObject.GetValue("znums"),
                spsums = summaryObject.GetValue("spsums"),
                jcsums = summaryObject.GetValue("jcsums"),
                xpsums = summaryObject.GetValue("xpsums"),
                jpsums = summaryObject.GetValue("jpsums"),
                zt_sums = summaryObject.GetValue("zt_sums")
            };
            da.UpdateRetailSummany(db, _temps, data.id);
            
            var set_date = dboredrObj.GetDateTime("set_date");
            // states becomes 2 and the check and confirm flags are set. The check and confirm
            // dates are the ones stamped on the order at sure_date.
            da.edit_status(db, new
            {
                states = 2,
                check_states = 1,
                chk_name = base.self.UserId,
                chk_merchant = base.self.UserName,
                chk_date = dboredrObj.GetValue("chk_date"),
                sure_states = 1,
                sure_name = base.self.UserId,
                sure_merchant = base.self.UserName,
                sure_date = dboredrObj.GetValue("sure_date"),
                price_date = base.self.GetDate,
                share_bill = base.self.UserName
            }, new { id = data.id });

            // Final confirmation uses the F2_POS type and the order's sure_date, and it runs
            // inside the caller's transaction on db.
            new BLFormSureDomain(base.self.Params, db).ChkSureRetail(EnumFormSureType.F2_POS, data.id, dboredrObj.GetDateTime("sure_date"), "");

            r.Success = true;
            r.Data = data.id;
            r.MessageInfo = data.code;
            return r;
        }

        /// <summary>
        /// Runs the member account handling for a sales document id. AddRetail calls it with the id
        /// from OrderToRetail while the transaction is still open.
        /// </summary>
        private void JFHandle(DbBase db, string id)
        {
            //处理积分信息
            new BLVipAccountDomain(base.self.Params).RetailSure(db, id);
        }

        /// <summary>
        /// Builds a same-merchant transfer in u_move from a stored order and fully confirms it.
        /// en_dpt gives depot_id and merchant_id, and en_setdpt gives setdepot_id and
        /// setmerchant_id. Any exception is caught and reported as Success false with its message,
        /// and the rollback is left to the caller.
        /// </summary>
        private CloudDataEntity OrderToMove(DbBase db, string id, DbObject en_dpt, DbObject en_setdpt)
        {
            CloudDataEntity r = new CloudDataEntity();
            DARetail da = new DARetail();
            DASystemFormBill da_fromBill = new DASystemFormBill();
            try
            {
                var _moveid = base.self.NewId;
                var dboredrObj = da.GetOrder(db, id);
                var _codeid = da_fromBill.GetID(db, EnumFormType.MoveType, base.self.UserId, _moveid);
                var _descriptionForMove = string.Format("NEXT线上订单[{0}]自动生成调拨单", dboredrObj.GetValue("bill"));
                // Order totals are made positive with Math.Abs, so a return of -3 pieces moves 3;
                // a null total becomes 0.
                dynamic data = new
                {
                    id = _moveid,
                    states = 0,
                    pid = id,//u_order表的id
                    code = _codeid,
                    bill = dboredrObj.GetValue("bill"),
                    selltype = dboredrObj.GetValue("selltype"),
                    salestype = dboredrObj.GetValue("salestype"),
                    source = dboredrObj.GetValue("selltype"),
                    d_type = enum_u_move_d_type.OrtherMove,//其他调拨
                    setmerchant_id = en_setdpt.GetString("merchant_id"),
                    setdepot_id = en_setdpt.GetString("id"),
                    depot_id = en_dpt.GetString("id"),
                    merchant_id = en_dpt.GetString("merchant_id"),
                    set_date = dboredrObj.GetValue("set_date"),
                    act_date = dboredrObj.GetValue("set_date"),
                    znums = dboredrObj.GetValue("znums") == null ? 0 : Math.Abs(dboredrObj.GetInt32("znums")),
                    spsums = dboredrObj.GetValue("spsums") == null ? 0 : Math.Abs(dboredrObj.GetDecimal("spsums")),
                    xpsums = dboredrObj.GetValue("xpsums") == null ? 0 : Math.Abs(dboredrObj.GetDecimal("xpsums")),
                    jcsums = dboredrObj.GetValue("jcsums") == null ? 0 : Math.Abs(dboredrObj.GetDecimal("jcsums")),
                    jpsums = dboredrObj.GetValue("jpsums") == null ? 0 : Math.Abs(dboredrObj.GetDecimal("jpsums")),
                    cr_date = base.self.GetDate,
                    comment = dboredrObj.GetString("comment"),
                    zt_sums = 0,
                    reserve = 0,
                    print_times = 0,
                    sure_times = 0,
                    share_times = 0,
                    price_date = base.self.GetDate,
                    cr_name = base.self.UserId,
                    cr_merchant = base.self.UserName
                };
                this.self.TableInsert(db, "u_move", data);

                // GetOrderSubGroup supplies the lines grouped for the transfer, unlike the
                // GetOrderSub used for the sales document. Quantities are again taken as absolute
                // values.
                DbArray subs = da.GetOrderSubGroup(db, id);//调拨单明细多个样机汇总显示
                //支持业务模式时订单一条商品生成的mode=1模式
                var subsAll = subs.OrderBy(t1 => t1.GetString("styleid")).Select(t1 => new
                {//非启用状态不参与阶梯计算
                    id = base.self.NewId,
                    states = t1.GetInt32("states"),
                    boxid = t1.GetValue("boxid"),
                    style_id = t1.GetString("style_id"),
                    pid = data.id,
                    nums = Math.Abs(t1.GetInt32("nums")),
                    j_cost = t1.GetValue("j_cost"),
                    j_price = t1.GetValue("j_price"),
                    x_price = t1.GetValue("x_price"),
                    s_price = t1.GetValue("s_price"),
                    discount = t1.GetValue("discount"),
                    comment = t1.GetValue("comment")
                }).ToList();
                // As in OrderToRetail, ToList fixes the style ids, so movestyle_id on each item
                // points at an inserted style row.
                var subsm = from t1 in subsAll
                            join t2 in subs on t1.boxid equals t2.GetValue("boxid")
                            select new
                            {
                                id = base.self.NewId,
                                states = t2.GetInt32("states"),
                                style_id = t1.style_id,
                                pid = data.id,
                                movesub_id = t1.id,
                                clothing_id = t2.GetValue("clothing_id"),
                                nums = Math.Abs(t2.GetInt32("nums")),
                                j_cost = t2.GetValue("j_cost"),
                                j_price = t2.GetValue("j_price"),
                                x_price = t2.GetValue("x_price"),
                                s_price = t2.GetValue("s_price"),
                                discount = t2.GetValue("discount"),
                                fcalcprice = t2.GetValue("fcalcprice"),
                                fssums = t2.GetValue("fssums"),
                                fcalcsums = t2.GetValue("fcalcsums"),
                                back = t2.GetValue("back"),
                                vipcentum = t2.GetValue("vipcentum"),
                                vipdiscount = t2.GetValue("vipdiscount"),
                                vips_price = t2.GetValue("vips_price"),
                                cr_name = t2.GetValue("cr_name"),
                                cr_date = t2.GetValue("cr_date"),
                                comment = t2.GetValue("comment"),
                                emp_id = t2.GetValue("emp_id"),
                                t_dis = t2.GetValue("t_dis"),
                                t_price = t2.GetValue("t_price"),
                                t_sums = t2.GetValue("t_sums")
                            };
                foreach (var one1 in subsm)
                {
                    // Only the ids, barcode, quantity and prices go into u_movesub; the other
                    // projected fields are not stored.
                    this.self.TableInsert(db, "u_movesub", new { id = one1.id, code = one1.pid, movestyle_id = one1.movesub_id, clothing_id = one1.clothing_id, nums = one1.nums, j_cost = one1.j_cost, j_price = one1.j_price, x_price = one1.x_price, discount = one1.discount, s_price = one1.s_price });
                }

                //销售汇总明细序号生成
                var y = 1;
                foreach (var item in subsAll)
                {
                    var s = new { id = item.id, code = "L" + y.ToString().PadLeft(5, '0'), style_id = item.style_id, pid = item.pid, nums = item.nums, j_cost = item.j_cost, j_price = item.j_price, x_price = item.x_price, s_price = item.s_price, discount = item.discount, comment = item.comment };
                    this.self.TableInsert(db, "u_movestyle", s);
                    y++;
                }
                // Totals are recomputed from the inserted rows and written back. Prices are then
                // refreshed through RefreshPricePublic with a fixed numeric argument before
                // confirmation.
                var summaryObject = da.GetMoveSummany(db, data.id);
                var _temps = new
                {
                    znums = summaryObject.GetValue("znums"),
                    spsums = summaryObject.GetValue("spsums"),
                    jcsums = summaryObject.GetValue("jcsums"),
                    xpsums = summaryObject.GetValue("xpsums"),
                    jpsums = summaryObject.GetValue("jpsums")
                };
                da.UpdateMoveSummany(db, _temps, data.id);//数据汇总

                new BLStylePriceRefreshPublic(this.self.Params).RefreshPricePublic(db, data.id, 1022003);

                DSMove da_move = new DSMove(self.Params);

                // ChkSure, Sure and GetSure run in that order, with the current clock time and the
                // description as their note. A failure in any of them is caught below, and the
                // caller rolls back everything written.
                da_move.ChkSure(db, data.id, DateTime.Now, _descriptionForMove);
                da_move.Sure(db, data.id, DateTime.Now, _descriptionForMove);
                da_move.GetSure(db, data.id, DateTime.Now, _descriptionForMove);

                r.Success = true;
                r.Data = data.id;
                r.MessageInfo = data.code;
            }
            catch (Exception ex)
            {
                r.Success = false;
                r.MessageInfo = "调拨单生成失败:" + ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Creates a transfer notice in u_moveplan from the order, checks and confirms it, then
        /// derives a u_move transfer from the stored notice. The notice takes its stores from the
        /// order's depot_id and setdepot_id; the passed objects supply only merchant ids.
        /// Quantities keep their sign here. The derived transfer is written and price-refreshed but
        /// not confirmed.
        /// </summary>
        private CloudDataEntity OrderToMovePlanAndMove(DbBase db, string id, DbObject en_dpt, DbObject en_setdpt)
        {
            CloudDataEntity r = new CloudDataEntity();
            DARetail da = new DARetail();
            DASystemFormBill da_fromBill = new DASystemFormBill();

            try
            {
                var _moveid = base.self.NewId;
                var dboredrObj = da.GetOrder(db, id);
                var _codeid = da_fromBill.GetID(db, EnumFormType.MovePlanType, base.self.UserId, _moveid);
                var _descriptionForMovePlan = string.Format("线上订单[{0}]自动生成调拨通知单和调拨单", dboredrObj.GetValue("bill"));
                dynamic moveplan_data = new
                {
                    id = _moveid,
                    states = 0,
                    pid = id,//u_order表的id
                    code = _codeid,
                    bill = dboredrObj.GetValue("bill"),
                    selltype = dboredrObj.GetValue("selltype"),
                    salestype = dboredrObj.GetValue("salestype"),
                    source = dboredrObj.GetValue("selltype"),
                    d_type = enum_u_moveplan_d_type.IndentMove,//订单生成
                    setmerchant_id = en_setdpt.GetString("merchant_id"),
                    setdepot_id = dboredrObj.GetString("setdepot_id"),
                    depot_id = dboredrObj.GetString("depot_id"),
                    merchant_id = en_dpt.GetString("merchant_id"),
                    set_date = dboredrObj.GetValue("set_date"),
                    act_date = dboredrObj.GetValue("set_date"),
                    znums = dboredrObj.GetValue("znums"),
                    spsums = dboredrObj.GetValue("spsums"),
                    xpsums = dboredrObj.GetValue("xpsums"),
                    jcsums = dboredrObj.GetValue("jcsums"),
                    jpsums = dboredrObj.GetValue("jpsums"),
                    cr_date = base.self.GetDate,
                    comment = dboredrObj.GetValue("comment"),
                    reserve = 0,
                    print_times = 0,
                    price_date = base.self.GetDate,
                    cr_name = base.self.UserId,
                    cr_merchant = base.self.UserName
                };
                this.self.TableInsert(db, "u_moveplan", moveplan_data);

                // Lines come from GetOrderSub, giving one style row per order line in styleid
                // order.
                DbArray subs = da.GetOrderSub(db, id);//调拨单明细多个样机汇总显示
                //支持业务模式时订单一条商品生成的mode=1模式
                var subsAll = subs.OrderBy(t1 => t1.GetString("styleid")).Select(t1 => new
                {//非启用状态不参与阶梯计算
                    id = base.self.NewId,
                    states = t1.GetInt32("states"),
                    boxid = t1.GetValue("boxid"),
                    style_id = t1.GetString("style_id"),
                    pid = moveplan_data.id,
                    nums = t1.GetInt32("nums"),
                    j_cost = t1.GetValue("j_cost"),
                    j_price = t1.GetValue("j_price"),
                    x_price = t1.GetValue("x_price"),
                    s_price = t1.GetValue("s_price"),
                    discount = t1.GetValue("discount"),
                    comment = t1.GetValue("comment")
                }).ToList();
                var subsm = from t1 in subsAll
                            join t2 in subs on t1.boxid equals t2.GetValue("boxid")
                            select new
                            {
                                id = base.self.NewId,
                                states = t2.GetInt32("states"),
                                style_id = t1.style_id,
                                pid = moveplan_data.id,
                                moveplansub_id = t1.id,
                                clothing_id = t2.GetValue("clothing_id"),
                                nums = t2.GetInt32("nums"),
                                j_cost = t2.GetValue("j_cost"),
                                j_price = t2.GetValue("j_price"),
                                x_price = t2.GetValue("x_price"),
                                s_price = t2.GetValue("s_price"),
                                discount = t2.GetValue("discount"),
                                fcalcprice = t2.GetValue("fcalcprice"),
                                fssums = t2.GetValue("fssums"),
                                fcalcsums = t2.GetValue("fcalcsums"),
                                back = t2.GetValue("back"),
                                vipcentum = t2.GetValue("vipcentum"),
                                vipdiscount = t2.GetValue("vipdiscount"),
                                vips_price = t2.GetValue("vips_price"),
                                cr_name = t2.GetValue("cr_name"),
                                cr_date = t2.GetValue("cr_date"),
                                comment = t2.GetValue("comment"),
                                emp_id = t2.GetValue("emp_id"),
                                t_dis = t2.GetValue("t_dis"),
                                t_price = t2.GetValue("t_price"),
                                t_sums = t2.GetValue("t_sums")
                            };
                foreach (var one1 in subsm)
                {
                    this.self.TableInsert(db, "u_moveplansub", new { id = one1.id, pid = one1.pid, moveplanstyle_id = one1.moveplansub_id, clothing_id = one1.clothing_id, nums = one1.nums, j_cost = one1.j_cost, j_price = one1.j_price, x_price = one1.x_price, discount = one1.discount, s_price = one1.s_price });
                }

                //销售汇总明细序号生成
                var y = 1;
                foreach (var item in subsAll)
                {
                    var s = new { id = item.id, code = "L" + y.ToString().PadLeft(5, '0'), style_id = item.style_id, pid = item.pid, nums = item.nums, j_cost = item.j_cost, j_price = item.j_price, x_price = item.x_price, s_price = item.s_price, discount = item.discount, comment = item.comment };
                    this.self.TableInsert(db, "u_moveplanstyle", s);
                    y++;
                }

                var summaryObject = da.GetMovePlanSummany(db, moveplan_data.id);
                var _temps = new
                {
                    znums = summaryObject.GetValue("znums"),
                    spsums = summaryObject.GetValue("spsums"),
                    jcsums = summaryObject.GetValue("jcsums"),
                    xpsums = summaryObject.GetValue("xpsums"),
                    jpsums = summaryObject.GetValue("jpsums")
                };
                da.UpdateMovePlanSummany(db, _temps, moveplan_data.id);//数据汇总

                new BLStylePriceRefreshPublic(this.self.Params).RefreshPricePublic(db, moveplan_data.id, 1022001);

                DSMovePlan da_moveplan = new DSMovePlan(self.Params);

                // The notice is checked and confirmed before the transfer is derived from its
                // stored rows.
                da_moveplan.ChkSure(db, moveplan_data.id, DateTime.Now, _descriptionForMovePlan);
                da_moveplan.Sure(db, moveplan_data.id, DateTime.Now, _descriptionForMovePlan);

                //创建 调拨单
                //通过调拨通知单生成调拨单
                var moveplanObj = da.GetMovePlan(db, _moveid);

                var _moveidForMove = base.self.NewId;
                var _codeidForMove = da_fromBill.GetID(db, EnumFormType.MoveType, base.self.UserId, _moveidForMove);
                // The transfer links back to the notice: bill holds the notice id, billcode its
                // code, and pid the notice's bill value. Stores, merchants and totals are copied
                // from the notice.
                var movestatesObj = new
                {
                    id = _moveidForMove,//调拨通知单Id
                    states = 0,
                    pid = moveplanObj.GetValue("bill"),//订单ID
                    code = _codeidForMove,//调拨单code
                    bill = moveplanObj.GetValue("id"),
                    billcode = moveplanObj.GetValue("code"),
                    selltype = moveplanObj.GetValue("selltype"),
                    salestype = moveplanObj.GetValue("salestype"),
                    source = moveplanObj.GetValue("selltype"),
                    d_type = enum_u_move_d_type.OrtherMove,//其他调拨
                    setmerchant_id = moveplanObj.GetString("setmerchant_id"),
                    setdepot_id = moveplanObj.GetString("setdepot_id"),
                    depot_id = moveplanObj.GetString("depot_id"),
                    merchant_id = moveplanObj.GetString("merchant_id"),
                    set_date = moveplanObj.GetValue("set_date"),
                    act_date = moveplanObj.GetValue("set_date"),
                    znums = moveplanObj.GetValue("znums"),
                    spsums = moveplanObj.GetValue("spsums"),
                    xpsums = moveplanObj.GetValue("xpsums"),
                    jcsums = moveplanObj.GetValue("jcsums"),
                    jpsums = moveplanObj.GetValue("jpsums"),
                    cr_date = base.self.GetDate,
                    comment = moveplanObj.GetString("comment"),
                    zt_sums = 0,
                    reserve = 0,
                    print_times = 0,
                    sure_times = 0,
                    share_times = 0,
                    price_date = base.self.GetDate,
                    cr_name = base.self.UserId,
                    cr_merchant = base.self.UserName
                };
                this.self.TableInsert(db, "u_move", movestatesObj);
                //通过调拨通知单明细生成调拨单明细
                DbArray subsMoveplan = da.GetMovePlanStyle(db, _moveid);

                // clothingObj serves as a map from style_id to the new style row id, and each
                // notice item later finds its movestyle_id through it. If two style rows share a
                // style_id, the later id wins, and the items of both point to it.
                var clothingObj = new DbObject();
                var y1 = 1;
                foreach (var item in subsMoveplan)
                {
                    var newItemid = base.self.NewId;
                    clothingObj.Set(item.GetString("style_id"), newItemid);

                    var style_movesub_id = new
                    {
                        id = newItemid,
                        pid = movestatesObj.id,
                        code = "L" + y1.ToString().PadLeft(5, '0'),
                        style_id = item.GetValue("style_id"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price")
                    };
                    da.AddMoveStyle(db, style_movesub_id);
                    y1++;
                }

                // Items are read from the notice's stored lines and typed with GetInt32 and
                // GetDecimal before AddMoveSub.
                foreach (var item in da.GetMovePlanSub(db, _moveid))
                {
                    var moveSubObj = new
                    {
                        id = base.self.NewId,
                        pid = movestatesObj.id,
                        movestyle_id = clothingObj.GetValue(item.GetString("style_id")),
                        clothing_id = item.GetValue("clothing_id"),
                        nums = item.GetInt32("nums"),
                        j_cost = item.GetDecimal("j_cost"),
                        j_price = item.GetDecimal("j_price"),
                        x_price = item.GetDecimal("x_price"),
                        discount = item.GetDecimal("discount"),
                        s_price = item.GetDecimal("s_price"),

                        comment = item.GetValue("comment")
                    };

                    da.AddMoveSub(db, moveSubObj);
                }
                // The transfer's totals are recomputed from its rows and its prices refreshed; no
                // check or confirm step follows for it.
                var summaryObj2 = da.GetMoveSummany(db, movestatesObj.id);
                var _temps2 = new
                {
                    znums = summaryObj2.GetValue("znums"),
                    spsums = summaryObj2.GetValue("spsums"),
                    jcsums = summaryObj2.GetValue("jcsums"),
                    xpsums = summaryObj2.GetValue("xpsums"),
                    jpsums = summaryObj2.GetValue("jpsums")
                };
                da.UpdateMoveSummany(db, _temps2, movestatesObj.id);//数据汇总

                new BLStylePriceRefreshPublic(this.self.Params).RefreshPricePublic(db, movestatesObj.id, 1022003);

                r.Success = true;
                r.Data = movestatesObj.id;
                r.MessageInfo = movestatesObj.code;
            }
            catch (Exception ex)
            {
                r.Success = false;
                r.MessageInfo = "调拨通知单和调拨单生成失败:" + ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Builds a cross-merchant transfer in u_msell from a stored order and fully confirms it.
        /// It has the same shape as OrderToMove but its own form type, price-refresh argument and
        /// confirm steps. The id and code are obtained before the try block, so a failure in GetID
        /// is thrown to the caller instead of coming back as Success false.
        /// </summary>
        private CloudDataEntity OrderToMSell(DbBase db, string id, DbObject en_dpt, DbObject en_setdpt)
        {
            CloudDataEntity r = new CloudDataEntity();
            DARetail da = new DARetail();
            DASystemFormBill da_fromBill = new DASystemFormBill();

            var _moveid = base.self.NewId;
            var _codeid = da_fromBill.GetID(db, EnumFormType.MSellType, base.self.UserId, _moveid);
            try
            {
                var dboredrObj = da.GetOrder(db, id);

                var _descriptionForMSell = string.Format("NEXT线上订单[{0}]自动生成跨区调拨单", dboredrObj.GetValue("bill"));
                // comment is the generated description rather than the order comment, and totals
                // are made positive with Math.Abs.
                dynamic data = new
                {
                    id = _moveid,
                    states = 0,
                    pid = id,
                    code = _codeid,
                    bill = dboredrObj.GetValue("bill"),
                    selltype = dboredrObj.GetValue("selltype"),
                    salestype = dboredrObj.GetValue("salestype"),
                    source = dboredrObj.GetValue("selltype"),
                    d_type = enum_u_msell_d_type.OrtherMsell,
                    setmerchant_id = en_setdpt.GetString("merchant_id"),
                    setdepot_id = en_setdpt.GetString("id"),
                    depot_id = en_dpt.GetString("id"),
                    merchant_id = en_dpt.GetString("merchant_id"),
                    set_date = dboredrObj.GetValue("set_date"),
                    act_date = dboredrObj.GetValue("set_date"),
                    znums = dboredrObj.GetValue("znums") == null ? 0 : Math.Abs(dboredrObj.GetInt32("znums")),
                    spsums = dboredrObj.GetValue("spsums") == null ? 0 : Math.Abs(dboredrObj.GetDecimal("spsums")),
                    xpsums = dboredrObj.GetValue("xpsums") == null ? 0 : Math.Abs(dboredrObj.GetDecimal("xpsums")),
                    jcsums = dboredrObj.GetValue("jcsums") == null ? 0 : Math.Abs(dboredrObj.GetDecimal("jcsums")),
                    jpsums = dboredrObj.GetValue("jpsums") == null ? 0 : Math.Abs(dboredrObj.GetDecimal("jpsums")),
                    cr_date = base.self.GetDate,
                    comment = _descriptionForMSell,
                    zt_sums = 0,
                    reserve = 0,
                    print_times = 0,
                    sure_times = 0,
                    share_times = 0,
                    price_date = base.self.GetDate,
                    cr_name = base.self.UserId,
                    cr_merchant = base.self.UserName
                };
                this.self.TableInsert(db, "u_msell", data);

                // Lines come from GetOrderSubGroup with absolute quantities, as in OrderToMove.
                DbArray subs = da.GetOrderSubGroup(db, id);//调拨单明细多个样机汇总显示
                                                           //支持业务模式时订单一条商品生成的mode=1模式
                var subsAll = subs.OrderBy(t1 => t1.GetString("styleid")).Select(t1 => new
                {//非启用状态不参与阶梯计算
                    id = base.self.NewId,
                    states = t1.GetInt32("states"),
                    boxid = t1.GetValue("boxid"),
                    style_id = t1.GetString("style_id"),
                    pid = data.id,
                    nums = Math.Abs(t1.GetInt32("nums")),
                    j_cost = t1.GetValue("j_cost"),
                    j_price = t1.GetValue("j_price"),
                    x_price = t1.GetValue("x_price"),
                    s_price = t1.GetValue("s_price"),
                    discount = t1.GetValue("discount"),
                    comment = t1.GetValue("comment")
                }).ToList();
                var subsm = from t1 in subsAll
                            join t2 in subs on t1.boxid equals t2.GetValue("boxid")
                            select new
                            {
                                id = base.self.NewId,
                                states = t2.GetInt32("states"),
                                style_id = t1.style_id,
                                pid = data.id,
                                msellsub_id = t1.id,
                                clothing_id = t2.GetValue("clothing_id"),
                                nums = Math.Abs(t2.GetInt32("nums")),
                                j_cost = t2.GetValue("j_cost"),
                                j_price = t2.GetValue("j_price"),
                                x_price = t2.GetValue("x_price"),
                                s_price = t2.GetValue("s_price"),
                                discount = t2.GetValue("discount"),
                                fcalcprice = t2.GetValue("fcalcprice"),
                                fssums = t2.GetValue("fssums"),
                                fcalcsums = t2.GetValue("fcalcsums"),
                                back = t2.GetValue("back"),
                                vipcentum = t2.GetValue("vipcentum"),
                                vipdiscount = t2.GetValue("vipdiscount"),
                                vips_price = t2.GetValue("vips_price"),
                                cr_name = t2.GetValue("cr_name"),
                                cr_date = t2.GetValue("cr_date"),
                                comment = t2.GetValue("comment"),
                                emp_id = t2.GetValue("emp_id"),
                                t_dis = t2.GetValue("t_dis"),
                                t_price = t2.GetValue("t_price"),
                                t_sums = t2.GetValue("t_sums")
                            };
                foreach (var one1 in subsm)
                {
                    // Only the ids, barcode, quantity and prices are stored for each item.
                    this.self.TableInsert(db, "u_msellsub", new { id = one1.id, code = one1.pid, msellstyle_id = one1.msellsub_id, clothing_id = one1.clothing_id, nums = one1.nums, j_cost = one1.j_cost, j_price = one1.j_price, x_price = one1.x_price, discount = one1.discount, s_price = one1.s_price });
                }

                //销售汇总明细序号生成
                var y = 1;
                foreach (var item in subsAll)
                {
                    var s = new { id = item.id, code = "L" + y.ToString().PadLeft(5, '0'), style_id = item.style_id, pid = item.pid, nums = item.nums, j_cost = item.j_cost, j_price = item.j_price, x_price = item.x_price, s_price = item.s_price, discount = item.discount, comment = item.comment };
                    this.self.TableInsert(db, "u_msellstyle", s);
                    y++;
                }

                var summaryObject = da.GetMSellSummany(db, data.id);
                var _temps = new
                {
                    znums = summaryObject.GetValue("znums"),
                    spsums = summaryObject.GetValue("spsums"),
                    jcsums = summaryObject.GetValue("jcsums"),
                    xpsums = summaryObject.GetValue("xpsums"),
                    jpsums = summaryObject.GetValue("jpsums")
                };
                da.UpdateMSellSummany(db, _temps, data.id);//数据汇总

                // After the totals are recomputed, prices are refreshed with their own fixed
                // argument. ChkSure, Sure and GetSure then run in order with the clock time.
                new BLStylePriceRefreshPublic(this.self.Params).RefreshPricePublic(db, data.id, 1022005);

                DSMsell da_msell = new DSMsell(self.Params);

                da_msell.ChkSure(db, data.id, DateTime.Now, _descriptionForMSell);
                da_msell.Sure(db, data.id, DateTime.Now, _descriptionForMSell);
                da_msell.GetSure(db, data.id, DateTime.Now, _descriptionForMSell);

                r.Success = true;
                r.Data = data.id;
                r.MessageInfo = data.code;
            }
            catch (Exception ex)
            {
                r.Success = false;
                r.MessageInfo = "跨区调拨单生成失败:" + ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Cross-merchant counterpart of OrderToMovePlanAndMove: a checked and confirmed notice of
        /// type OrtherMovePlan, then a u_msell document derived from it through AddMsellStyle and
        /// AddMsellSub. The derived document takes its totals from the notice, gets a price refresh
        /// and is left unconfirmed. Exceptions come back as Success false.
        /// </summary>
        private CloudDataEntity OrderToMovePlanAndMSell(DbBase db, string id, DbObject en_dpt, DbObject en_setdpt)
        {
            CloudDataEntity r = new CloudDataEntity();
            DARetail da = new DARetail();
            DASystemFormBill da_fromBill = new DASystemFormBill();

            try
            {
                var dboredrObj = da.GetOrder(db, id);

                var _moveid = base.self.NewId;
                var _codeid = da_fromBill.GetID(db, EnumFormType.MovePlanType, base.self.UserId, _moveid);
                var _description = string.Format("线上订单[{0}]自动生成跨区调拨通知单和跨区调拨单", dboredrObj.GetValue("bill"));
                dynamic moveplan_data = new
                {
                    id = _moveid,
                    states = 0,
                    pid = id,//u_order表的id
                    code = _codeid,
                    bill = dboredrObj.GetValue("bill"),
                    selltype = dboredrObj.GetValue("selltype"),
                    salestype = dboredrObj.GetValue("salestype"),
                    source = dboredrObj.GetValue("selltype"),
                    d_type = enum_u_moveplan_d_type.OrtherMovePlan,
                    setmerchant_id = en_setdpt.GetString("merchant_id"),
                    setdepot_id = dboredrObj.GetString("setdepot_id"),
                    depot_id = dboredrObj.GetString("depot_id"),
                    merchant_id = en_dpt.GetString("merchant_id"),
                    set_date = dboredrObj.GetValue("set_date"),
                    act_date = dboredrObj.GetValue("set_date"),
                    znums = dboredrObj.GetValue("znums"),
                    spsums = dboredrObj.GetValue("spsums"),
                    xpsums = dboredrObj.GetValue("xpsums"),
                    jcsums = dboredrObj.GetValue("jcsums"),
                    jpsums = dboredrObj.GetValue("jpsums"),
                    cr_date = base.self.GetDate,
                    comment = dboredrObj.GetValue("comment"),
                    reserve = 0,
                    print_times = 0,
                    price_date = base.self.GetDate,
                    cr_name = base.self.UserId,
                    cr_merchant = base.self.UserName
                };
                this.self.TableInsert(db, "u_moveplan", moveplan_data);

                DbArray subs = da.GetOrderSub(db, id);//调拨单明细多个样机汇总显示
                                                      //支持业务模式时订单一条商品生成的mode=1模式
                var subsAll = subs.OrderBy(t1 => t1.GetString("styleid")).Select(t1 => new
                {//非启用状态不参与阶梯计算
                    id = base.self.NewId,
                    states = t1.GetInt32("states"),
                    boxid = t1.GetValue("boxid"),
                    style_id = t1.GetString("style_id"),
                    pid = moveplan_data.id,
                    nums = t1.GetInt32("nums"),
                    j_cost = t1.GetValue("j_cost"),
                    j_price = t1.GetValue("j_price"),
                    x_price = t1.GetValue("x_price"),
                    s_price = t1.GetValue("s_price"),
                    discount = t1.GetValue("discount"),
                    comment = t1.GetValue("comment")
                }).ToList();
                var subsm = from t1 in subsAll
                            join t2 in subs on t1.boxid equals t2.GetValue("boxid")
                            select new
                            {
                                id = base.self.NewId,
                                states = t2.GetInt32("states"),
                                style_id = t1.style_id,
                                pid = moveplan_data.id,
                                moveplansub_id = t1.id,
                                clothing_id = t2.GetValue("clothing_id"),
                                nums = t2.GetInt32("nums"),
                                j_cost = t2.GetValue("j_cost"),
                                j_price = t2.GetValue("j_price"),
                                x_price = t2.GetValue("x_price"),
                                s_price = t2.GetValue("s_price"),
                                discount = t2.GetValue("discount"),
                                fcalcprice = t2.GetValue("fcalcprice"),
                                fssums = t2.GetValue("fssums"),
                                fcalcsums = t2.GetValue("fcalcsums"),
                                back = t2.GetValue("back"),
                                vipcentum = t2.GetValue("vipcentum"),
                                vipdiscount = t2.GetValue("vipdiscount"),
                                vips_price = t2.GetValue("vips_price"),
                                cr_name = t2.GetValue("cr_name"),
                                cr_date = t2.GetValue("cr_date"),
                                comment = t2.GetValue("comment"),
                                emp_id = t2.GetValue("emp_id"),
                                t_dis = t2.GetValue("t_dis"),
                                t_price = t2.GetValue("t_price"),
                                t_sums = t2.GetValue("t_sums")
                            };
                foreach (var one1 in subsm)
                {
                    this.self.TableInsert(db, "u_moveplansub", new { id = one1.id, pid = one1.pid, moveplanstyle_id = one1.moveplansub_id, clothing_id = one1.clothing_id, nums = one1.nums, j_cost = one1.j_cost, j_price = one1.j_price, x_price = one1.x_price, discount = one1.discount, s_price = one1.s_price });
                }

                //销售汇总明细序号生成
                var y = 1;
                foreach (var item in subsAll)
                {
                    var s = new { id = item.id, code = "L" + y.ToString().PadLeft(5, '0'), style_id = item.style_id, pid = item.pid, nums = item.nums, j_cost = item.j_cost, j_price = item.j_price, x_price = item.x_price, s_price = item.s_price, discount = item.discount, comment = item.comment };
                    this.self.TableInsert(db, "u_moveplanstyle", s);
                    y++;
                }

                var summaryObject = da.GetMovePlanSummany(db, moveplan_data.id);
                var _temps = new
                {
                    znums = summaryObject.GetValue("znums"),
                    spsums = summaryObject.GetValue("spsums"),
                    jcsums = summaryObject.GetValue("jcsums"),
                    xpsums = summaryObject.GetValue("xpsums"),
                    jpsums = summaryObject.GetValue("jpsums")
                };
                da.UpdateMovePlanSummany(db, _temps, moveplan_data.id);//数据汇总

                // The notice is refreshed with its own fixed argument, which differs from the one
                // used later for the derived document.
                new BLStylePriceRefreshPublic(this.self.Params).RefreshPricePublic(db, moveplan_data.id, 1022002);

                DSMovePlan da_moveplan = new DSMovePlan(self.Params);

                da_moveplan.ChkSure(db, moveplan_data.id, DateTime.Now, _description);
                da_moveplan.Sure(db, moveplan_data.id, DateTime.Now, _description);

                //创建跨区 调拨单
                //通过调拨通知单生成调拨单

                var moveplanObj = da.GetMovePlan(db, _moveid);

                var _moveidForMsell = base.self.NewId;
                var _codeidForMsell = da_fromBill.GetID(db, EnumFormType.MSellType, base.self.UserId, _moveidForMsell);
                var movestatesObj = new
                {
                    id = _moveidForMsell,//调拨通知单Id
                    states = 0,
                    pid = moveplanObj.GetValue("bill"),//订单ID
                    code = _codeidForMsell,
                    bill = moveplanObj.GetValue("id"),
                    billcode = moveplanObj.GetValue("code"),
                    selltype = moveplanObj.GetValue("selltype"),
                    salestype = moveplanObj.GetValue("salestype"),
                    source = moveplanObj.GetValue("selltype"),
                    d_type = enum_u_msell_d_type.OrtherMsell,//其他
                    setmerchant_id = moveplanObj.GetString("setmerchant_id"),
                    setdepot_id = moveplanObj.GetString("setdepot_id"),
                    depot_id = moveplanObj.GetString("depot_id"),
                    merchant_id = moveplanObj.GetString("merchant_id"),
                    set_date = moveplanObj.GetValue("set_date"),
                    act_date = moveplanObj.GetValue("set_date"),
                    znums = moveplanObj.GetValue("znums"),
                    spsums = moveplanObj.GetValue("spsums"),
                    xpsums = moveplanObj.GetValue("xpsums"),
                    jcsums = moveplanObj.GetValue("jcsums"),
                    jpsums = moveplanObj.GetValue("jpsums"),
                    cr_date = base.self.GetDate,
                    comment = _description,
                    zt_sums = 0,
                    reserve = 0,
                    print_times = 0,
                    sure_times = 0,
                    share_times = 0,
                    price_date = base.self.GetDate,
                    cr_name = base.self.UserId,
                    cr_merchant = base.self.UserName
                };
                this.self.TableInsert(db, "u_msell", movestatesObj);
                //通过调拨通知单明细生成调拨单明细
                DbArray subsMoveplan = da.GetMovePlanStyle(db, _moveid);

                // The same style_id map as in OrderToMovePlanAndMove: each notice item finds its
                // new style row through it.
                var clothingObj = new DbObject();
                var y1 = 1;
                foreach (var item in subsMoveplan)
                {
                    var newItemid = base.self.NewId;
                    clothingObj.Set(item.GetString("style_id"), newItemid);

                    var style_movesub_id = new
                    {
                        id = newItemid,
                        pid = movestatesObj.id,
                        code = "L" + y1.ToString().PadLeft(5, '0'),
                        style_id = item.GetValue("style_id"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price")
                    };
                    da.AddMsellStyle(db, style_movesub_id);
                    y1++;
                }


                foreach (var item in da.GetMovePlanSub(db, _moveid))
                {
                    var moveSubObj = new
                    {
                        id = base.self.NewId,
                        pid = movestatesObj.id,
                        movestyle_id = clothingObj.GetValue(item.GetString("style_id")),
                        clothing_id = item.GetValue("clothing_id"),
                        nums = item.GetInt32("nums"),
                        j_cost = item.GetDecimal("j_cost"),
                        j_price = item.GetDecimal("j_price"),
                        x_price = item.GetDecimal("x_price"),
                        discount = item.GetDecimal("discount"),
                        s_price = item.GetDecimal("s_price"),

                        comment = item.GetValue("comment")
                    };

                    da.AddMsellSub(db, moveSubObj);
                }
                new BLStylePriceRefreshPublic(this.self.Params).RefreshPricePublic(db, movestatesObj.id, 1022005);

                r.Success = true;
                r.Data = movestatesObj.id;
                r.MessageInfo = movestatesObj.code;
            }
            catch (Exception ex)
            {
                r.Success = false;
                r.MessageInfo = "跨区调拨通知单和跨区调拨单生成失败:" + ex.Message;
            }

            return r;
        }

        #region 功能函数

        /// <summary>
        /// 临时表，以供批发客户明细创建时使用
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        private string GetTMPtable(DbFactory db, DataTable dt)
        {
            DARetail da = new DARetail();
            var CreateSql = string.Empty;
            // Builds the column part of a CREATE TABLE, one VARCHAR(333) column per DataTable
            // column, with ] doubled inside each bracketed name. Columns clothingid and nums give
            // [clothingid] VARCHAR(333),[nums] VARCHAR(333), and the trailing comma is passed on
            // to CreateTMP as it is.
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                CreateSql = CreateSql + "[" + dt.Columns[i].ColumnName.Replace("]", "]]") + "]" + " VARCHAR(333),";
            }
            // CreateTMP creates the table on the temp connection and returns its name, which
            // becomes the bulk copy target and the method's result.
            var ToTmp = da.CreateTMP(db, CreateSql);
            //批量写入
            using (SqlBulkCopy sbc = new SqlBulkCopy(ConfigHelper.GetValue("DbTemp")))
            {
                // Rows go over in batches of 100, so 250 rows take three batches. With no
                // ColumnMappings set, columns map by position, which lines up because the table
                // was created from dt's columns in the same order. The copy opens its own
                // connection from the DbTemp setting, so the table must be visible outside db.
                sbc.BatchSize = 100;
                sbc.DestinationTableName = ToTmp;
                sbc.WriteToServer(dt);
            }
            return ToTmp;
        }

        /// <summary>
        /// SQL 字符串常量转义
        /// </summary>
        private static string SqlText(string value)
        {
            // Doubles each single quote so a value can sit between quotes in SQL text, turning
            // it's into it''s. A null value stays null, which string.Format then writes as an
            // empty string.
            return value == null ? null : value.Replace("'", "''");
        }
        #endregion
    }
}
