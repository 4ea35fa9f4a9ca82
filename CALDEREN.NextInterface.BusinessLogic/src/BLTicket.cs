/*
 * Exposes coupon operations as API calls: it defines or updates a coupon master together with its
 * store and style scopes, issues a coupon instance to a member under a parent master, reports a
 * coupon's status, marks it used, pages a member's discount coupons and transfers a coupon to
 * another member. Each public method reads its fields from self.GetDbObject, opens a DbBase in a
 * using block and passes the SQL work to DATicket, DAVip or DADepot. Each one returns a
 * VelretecCloudDataEntity that starts as a failure and is replaced only on success. Writes go
 * between BeginTransaction and Commit, but lookups and some inserts (coupon type rows and
 * auto-created parent tickets) run before the transaction opens. Validation failures return early
 * with a message, and no exception is caught in this class.
 */
using System;
using System.Text;
using System.Data;

using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.system;
using Cloud.Public.BusinessLogic.enums;

namespace CALDEREN.NextInterface.BusinessLogic
{
    /// <summary>
    /// NextInterface-现金券相关资料
    /// </summary>
    [ApiAttr("NEXT处理线下券资料")]
    public class BLTicket : BaseBusiness
    {
        /// <summary>
        /// NextInterface-新增/编辑券档案
        /// </summary>
        [ApiAttr("next.ticket.archives.vipticket", "新增/编辑券档案接口")]
        public CloudDataEntity ArchivesVipTicket()
        {
            // The result starts as a failure with a count of 0 and is only replaced after Commit,
            // so any early exit or thrown exception leaves the caller with the failure message.
            CALDEREN.NextInterface.DataAccess.VelretecCloudDataEntity result = new CALDEREN.NextInterface.DataAccess.VelretecCloudDataEntity(false, "调用失败!", 0);
            // The memo field is read later without a ContainsKey guard and is not in this list.
            // The optional keys states, depots and styles are guarded where they are read.
            DataAccess.DAHelp.CheckDbObjectContainsKey(self.GetDbObject, "code", "name", "begdate", "enddate", "ticket_value", "max_nums", "by_depot", "by_style", "min_spsums", "get_nums", "dtype", "tick_shut", "bycentun", "byxprice");
            // When the request omits states, both the coupon type row and the coupon master get
            // EnumHyStates.YX.
            int states = self.GetDbObject.ContainsKey("states") ? self.GetDbObject.GetInt32("states") : (int)EnumHyStates.YX;

            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DATicket da = new DataAccess.DATicket();
                DbObject tickettype = new DbObject();

                // dtype chooses the shared coupon type: 1 is the cash type named 'NEXT-现金券' with
                // fxuetick 0, and 2 is the discount type 'NEXT-折扣券' with fxuetick 1. For any other
                // dtype no type row is looked up or created, and ticktype_id is later read from
                // the still-empty tickettype object.
                if (self.GetDbObject.GetInt32("dtype") == 1)
                {
                    // Matching on the fixed name and dtype lets every call reuse one type row
                    // instead of adding a new row each time. If several rows match, the newest by
                    // CR_DATE wins.
                    DbObject st = db.QueryItem("SELECT TOP 1 A.id FROM vip_ticktype A WHERE A.NAME='NEXT-现金券' AND A.DTYPE=1 ORDER BY A.CR_DATE DESC;");
                    if (st.IsEmpty())
                    {
                        tickettype.Set("id", this.self.NewId);
                        // The new type row takes its code, tick_shut, bycentun and byxprice from
                        // the request that first creates it. This insert runs before
                        // BeginTransaction, so it is not part of the transaction that is committed
                        // at the end.
                        db.Insert("vip_ticktype", new
                        {
                            id = tickettype.GetString("id"),
                            states = states,
                            code = self.GetDbObject.GetString("code"),
                            name = "NEXT-现金券",
                            dtype = 1,
                            tick_shut = self.GetDbObject.GetString("tick_shut"),
                            bycentun = self.GetDbObject.GetInt32("bycentun"),
                            fxuetick = 0,
                            byxprice = self.GetDbObject.GetInt32("byxprice"),
                        });
                    }
                    else
                    {
                        tickettype.Set("id", st.GetString("id"));
                    }
                }
                else if (self.GetDbObject.GetInt32("dtype") == 2)
                {
                    // The discount branch follows the same reuse-or-create steps as the cash
                    // branch, keyed on the discount name and DTYPE=2.
                    DbObject st = db.QueryItem("SELECT TOP 1 A.id FROM vip_ticktype A WHERE A.NAME='NEXT-折扣券' AND A.DTYPE=2 ORDER BY A.CR_DATE DESC;");
                    if (st.IsEmpty())
                    {
                        tickettype.Set("id", this.self.NewId);
                        db.Insert("vip_ticktype", new
                        {
                            id = tickettype.GetString("id"),
                            states = states,
                            code = self.GetDbObject.GetString("code"),
                            name = "NEXT-折扣券",
                            dtype = 2,
                            tick_shut = self.GetDbObject.GetString("tick_shut"),
                            bycentun = self.GetDbObject.GetInt32("bycentun"),
                            fxuetick = 1,
                            byxprice = self.GetDbObject.GetInt32("byxprice"),
                        });
                    }
                    else
                    {
                        tickettype.Set("id", st.GetString("id"));
                    }
                }

                int by_depot = self.GetDbObject.GetInt32("by_depot");
                // depots arrives as a JSON string and is parsed into a DbArray. When the key is
                // absent the array is empty, so by_depot=1 then produces a script that only
                // creates an empty #temp1.
                DbArray depots = !self.GetDbObject.ContainsKey("depots") ? new DbArray() : JsonHelper.JsonToDbArray(self.GetDbObject.GetString("depots"));
                int by_style = self.GetDbObject.GetInt32("by_style");
                DbArray styles =!self.GetDbObject.ContainsKey("styles")? new DbArray():JsonHelper.JsonToDbArray(self.GetDbObject.GetString("styles"));

                decimal min_spsums = self.GetDbObject.GetDecimal("min_spsums");
                int max_nums = self.GetDbObject.GetInt32("max_nums");

                // This fresh id is used only when the code is new. The update branch replaces it
                // with the existing ticket's id, so the depot and style rows below always attach
                // to the ticket that owns this code.
                string ticket_id = self.NewId;

                db.BeginTransaction();
                // The existence check on code makes the call an upsert. Sending the same code
                // twice updates the first ticket instead of inserting a duplicate.
                if (db.ExistsSql("select top 1 1 from vip_ticket where code=@code", new { code = self.GetDbObject.GetString("code") }))
                {
                    ticket_id = da.GetTicketParentInfo(db, self.GetDbObject.GetString("code")).GetString("id");
                    // An update resets ticket_nums to 1 and ticket_used and ticket_surplus to 0,
                    // exactly as an insert would, and matches its target row by code rather than
                    // by id.
                    da.UpdateVipTicket(db, new
                    {
                        states = states,
                        name = self.GetDbObject.GetString("name"),
                        byprg = 1,
                        ticktype_id = tickettype.GetString("id"),
                        max_nums = self.GetDbObject.GetInt32("max_nums"),
                        ticket_value = self.GetDbObject.GetDecimal("ticket_value"),
                        ticket_nums = 1,
                        ticket_used = 0,
                        ticket_surplus = 0,
                        begdate = self.GetDbObject.GetString("begdate"),
                        enddate = self.GetDbObject.GetString("enddate"),
                        comment = self.GetDbObject.GetString("memo"),
                        upd_date = self.GetDate,
                        upd_user = self.UserName,
                        by_depot = by_depot,
                        by_style = by_style,
                        min_spsums = min_spsums,
                        get_nums=self.GetDbObject.GetInt32("get_nums"),

                    }, new { code = self.GetDbObject.GetString("code") });
                }
                else
                {
                    da.add_vip_ticket(db, new
                    {
                        id = ticket_id,
                        states = states,
                        code = self.GetDbObject.GetString("code"),
                        name = self.GetDbObject.GetString("name"),
                        byprg = 1,
                        ticktype_id = tickettype.GetString("id"),
                        max_nums = self.GetDbObject.GetInt32("max_nums"),
                        ticket_value = self.GetDbObject.GetDecimal("ticket_value"),
                        ticket_nums = 1,
                        ticket_used = 0,
                        ticket_surplus = 0,
                        begdate = self.GetDbObject.GetString("begdate"),
                        enddate = self.GetDbObject.GetString("enddate"),
                        comment = self.GetDbObject.GetString("memo"),
                        upd_date = self.GetDate,
                        upd_user = self.UserName,
                        by_depot = by_depot,
                        by_style = by_style,
                        min_spsums = min_spsums,
                        get_nums = self.GetDbObject.GetInt32("get_nums"),
                    });
                }

                // by_depot=1 rebuilds the store scope from the request. Any other value deletes
                // every store row for this ticket, so switching a ticket from store-limited to
                // unlimited clears its old list.
                if (by_depot == 1)
                {

                    StringBuilder sbsql = new StringBuilder();
                    // The temp table is dropped first so a #temp1 left on this connection by an
                    // earlier step cannot make CREATE TABLE fail; each store row is appended
                    // as an INSERT of its own.
                    sbsql.Append(@"
IF OBJECT_ID(N'tempdb.dbo.#temp1') IS NOT NULL DROP TABLE #temp1;
CREATE TABLE #temp1(depotid VARCHAR(1000));
");

                    foreach (DbObject item in depots)
                    {
                        // Single quotes are doubled so each value stays one SQL string literal,
                        // for example a'b becomes 'a''b'. A null depotid is written as an empty
                        // string.
                        sbsql.AppendLine(string.Format("INSERT INTO #temp1(depotid) values('{0}')", (item.GetString("depotid") ?? "").Replace("'", "''")));
                    }

                    // The script built so far only fills #temp1. It is handed, with the ticket id,
                    // to AddTicketDepot inside the open transaction.
                    da.AddTicketDepot(db, sbsql, ticket_id);
                }
                else
                {
                    // The depot rows are matched by ticket_id, which is the id assigned or found
                    // above, not the request's code.
                    db.Execute("DELETE FROM VIP_TICKET_DEPOT WHERE CODE=@code;", new { code = ticket_id });
                }

                // The style scope follows the same rule as the store scope: 1 rebuilds it from
                // styles, and any other value deletes the existing style rows.
                if (by_style == 1)
                {
                    StringBuilder sbsql = new StringBuilder();
                    // This script reuses the name #temp1 on the same connection. The leading drop
                    // is what lets the depot step's table, which has a depotid column, be replaced
                    // by one with a styleid column.
                    sbsql.Append(@"
IF OBJECT_ID(N'tempdb.dbo.#temp1') IS NOT NULL DROP TABLE #temp1;
CREATE TABLE #temp1(styleid VARCHAR(1000));
");

                    foreach (DbObject item in styles)
                    {
                        sbsql.AppendLine(string.Format("INSERT INTO #temp1(styleid) values('{0}')", (item.GetString("styleid") ?? "").Replace("'", "''")));
                    }

                    da.AddTicketStyle(db, sbsql, ticket_id);
                }
                else
                {
                    db.Execute("DELETE FROM VIP_TICKET_STYLE WHERE CODE=@code;", new { code = ticket_id });
                }

                // Commit is reached only when the upsert and both scope steps completed without
                // throwing.
                db.Commit();
                result = new DataAccess.VelretecCloudDataEntity(true, "调用成功!");
            }
            return result;
        }

        /// <summary>
        /// (Next-api)给会员添加现金券或折扣券
        /// </summary>
        /// <returns></returns>
        [ApiAttr("next.ticket.add.vipticket", "给会员发放券")]
        public CloudDataEntity AddVipTicket()
        {
            CALDEREN.NextInterface.DataAccess.VelretecCloudDataEntity result = new CALDEREN.NextInterface.DataAccess.VelretecCloudDataEntity(false, "调用失败!", 0);
            // parentcode and mobtel are optional and are checked with ContainsKey where they are
            // used.
            DataAccess.DAHelp.CheckDbObjectContainsKey(self.GetDbObject, "vipcode", "ticket_code", "begdate", "enddate", "ticket_value");

            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DATicket da = new DataAccess.DATicket();
                DataAccess.DAVip davip = new DataAccess.DAVip();

                // The same request value fills both ticket_code and ticket_box, so the lookup is
                // given the code under each name.
                var getinfo = new
                {
                    ticket_code = self.GetDbObject.GetValue("ticket_code"),
                    ticket_box = self.GetDbObject.GetValue("ticket_code")
                };
                // With mode 0, a true result means the coupon code is already issued. The call
                // then reports success with the message 'already exists' and writes nothing, so
                // repeating a request does not create a second row.
                if (da.ChkVipTicketSub(db, getinfo, 0))
                {
                    result.MessageInfo = "此券已存在,请核查!";
                    result.Success = true;
                    return result;
                }

                string vip_id = "";
                // When mobtel is absent, vipcode is used for both fields, so one value can match
                // either a card number or a phone number.
                var vipInfo = new
                {
                    vipCode = self.GetDbObject.GetValue("vipcode"),
                    mobTel = this.self.GetDbObject.ContainsKey("mobtel") ? this.self.GetDbObject.GetValue("mobtel") : this.self.GetDbObject.GetValue("vipcode")
                };
                DbObject vipInfoResult = davip.GetExpVipUser(db, vipInfo);
                // Tag is set to -1 on every member-not-found exit in this method, letting callers
                // tell an unknown member apart from other failures, which keep Tag at 0.
                if (vipInfoResult == null || vipInfoResult.Count == 0)
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    result.Tag = -1;
                    return result;
                }
                else
                {
                    if (string.IsNullOrEmpty(vipInfoResult.GetString("id")))
                    {
                        result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                        result.Tag = -1;
                        return result;
                    }
                    vip_id = vipInfoResult.GetString("id");
                }
                // This catches an id made only of whitespace, such as "  ", which passes the
                // IsNullOrEmpty check above.
                if (string.IsNullOrWhiteSpace(vip_id))
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    result.Tag = -1;
                    return result;
                }

                // This initial id is overwritten on every path that reaches the insert, because
                // each branch below either assigns the parent ticket's id or returns.
                string vipticket_id = this.self.NewId;
                string vip_ticktype_id = "";
                string parentcode = "parentcode";
                // Without parentcode, the coupon is filed under the default coupon type's parent
                // ticket. The type lookup is called with a null filter, and the call fails if no
                // type is found.
                if (!this.self.GetDbObject.ContainsKey(parentcode))
                {
                    DbObject tickettype = da.Get_vip_ticktype(db, null);
                    if (tickettype == null || tickettype.Count == 0)
                    {
                        result.MessageInfo = "现金券类型档案不存在,请核查!";
                        return result;
                    }

                    // The parent ticket is queried with the type's id. If none is found,
                    // CreateTicketParent makes one, so the first issue for a type also creates its
                    // parent.
                    DbObject parentinfo = da.Get_vip_ticket(db, new { id = tickettype.GetString("id") });
                    if (parentinfo.IsEmpty())
                    {
                        vipticket_id = CreateTicketParent(db, tickettype.GetString("id"));
                    }
                    else
                    {
                        vipticket_id = parentinfo.GetString("id");
                    }
                    vip_ticktype_id = tickettype.GetString("id");
                }
                else if (this.self.GetDbObject.ContainsKey(parentcode))
                {
                    // With parentcode, the parent ticket is looked up by that code. If it exists,
                    // both its id and its ticktype_id are used. An unknown code falls back to the
                    // same default-type path as when parentcode is absent.
                    DbObject ticketinfo=da.GetTicketParentInfo(db, this.self.GetDbObject.GetString(parentcode));
                    if (ticketinfo.IsEmpty())
                    {
                        DbObject tickettype = da.Get_vip_ticktype(db, null);
                        if (tickettype == null || tickettype.Count == 0)
                        {
                            result.MessageInfo = "现金券类型档案不存在,请核查!";
                            return result;
                        }

                        DbObject parentinfo = da.Get_vip_ticket(db, new { id = tickettype.GetString("id") });
                        if (parentinfo.IsEmpty())
                        {
                            vipticket_id = CreateTicketParent(db, tickettype.GetString("id"));
                        }
                        else
                        {
                            vipticket_id = parentinfo.GetString("id");
                        }
                        vip_ticktype_id = tickettype.GetString("id");
                    }
                    else
                    {
                        vipticket_id = ticketinfo.GetString("id");
                        vip_ticktype_id = ticketinfo.GetString("ticktype_id");
                    }
                }
              
                // The transaction opens only after all lookups and any CreateTicketParent insert,
                // so it covers just the coupon-instance insert.
                db.BeginTransaction();
                string id = this.self.NewId;

                decimal ticket_value = this.self.GetDbObject.GetDecimal("ticket_value");

                // The instance links to its parent through code = vipticket_id and is stored with
                // state YF, byprg 0, valid 1 and no usage. Unlike ArchivesVipTicket, begdate and
                // enddate are parsed as DateTime here.
                var viptickinfo = new
                {
                    id = id,
                    states = EnumTicketStates.YF,
                    code = vipticket_id,
                    ticket_code = this.self.GetDbObject.GetValue("ticket_code"),
                    ticket_box = this.self.GetDbObject.GetValue("ticket_code"),
                    ticktype_id = vip_ticktype_id,
                    byprg = 0,
                    value = ticket_value,
                    begdate = this.self.GetDbObject.GetDateTime("begdate"),
                    enddate = this.self.GetDbObject.GetDateTime("enddate"),
                    ticket_used = 0,
                    vipuser_id = vip_id,
                    cr_date = this.self.GetDate,
                    cr_name = this.self.UserName,
                    valid = 1,
                };

                da.add_vip_ticket_sub(db, viptickinfo);
                db.Commit();

                // After the commit, the stored row is read back by its new id with query mode 1
                // and returned as the response data.
                DbObject viptickinfoResult = da.Get_vip_ticket_sub(db, new { id = id }, 1);
                result = new DataAccess.VelretecCloudDataEntity(true, "调用成功!");
                result.Data = JsonHelper.ModelToJson(viptickinfoResult);
                result.RecordCount = viptickinfoResult.Count;
            }

            return result;
        }

        /// <summary>
        /// Creates a parent coupon master under the given type and returns its new id. The code
        /// comes from DASystemFormBill.GetID with form type XJQSY, the current user id and the new
        /// ticket id. The master has state CG, value 1 and max_nums 0, and it runs on whatever
        /// connection the caller passes, with no transaction of its own.
        /// </summary>
        private string CreateTicketParent(DbFactory db, string vip_ticktype_id)
        {
            DataAccess.DATicket da = new DataAccess.DATicket();
            DASystemFormBill da2 = new DASystemFormBill();

            string ticket_id = this.self.NewId;
            var TicketMst = new
            {
                id = ticket_id,
                states = (int)EnumTicketStates.CG,
                code = da2.GetID(db, EnumFormType.XJQSY, this.self.UserId, ticket_id),
                name = "线上接口专用券",
                byprg = 1,
                ticktype_id = vip_ticktype_id,
                max_nums = 0,
                ticket_value = 1,
                ticket_nums = 1,
                ticket_used = 0,
                ticket_surplus = 0,
                begdate = this.self.GetDate,
                enddate = this.self.GetDate.AddYears(100),
                comment = "接口自动创建,勿删！",
                upd_date = this.self.GetDate,
                upd_user = this.self.UserName,
            };
            da.add_vip_ticket(db, TicketMst);
            return ticket_id;
        }



        /// <summary>
        /// (Next-api)查询券使用状态
        /// </summary>
        /// <returns></returns>
        [ApiAttr("next.ticket.get.state", "查询券使用状态")]
        public CloudDataEntity SelVipTicketState()
        {
            CALDEREN.NextInterface.DataAccess.VelretecCloudDataEntity result = new CALDEREN.NextInterface.DataAccess.VelretecCloudDataEntity(false, "调用失败!", 0);
            DataAccess.DAHelp.CheckDbObjectContainsKey(self.GetDbObject, "ticket_code");

            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DATicket da = new DataAccess.DATicket();
                var getvipticketsub = new
                {
                    ticket_code = self.GetDbObject.GetValue("ticket_code")
                };
                // The ticket code is looked up as the online coupon number (query type 2). A
                // null or empty result is reported as an unknown code.
                DbObject ticketInfo = da.Get_vip_ticket_sub(db, getvipticketsub, 2);
                // A non-empty row counts as found, and RecordCount is fixed at 1 because a single
                // coupon is returned.
                if (ticketInfo != null && ticketInfo.Count > 0)
                {
                    result = new DataAccess.VelretecCloudDataEntity(true, "调用成功!");
                    result.Data = JsonHelper.ModelToJson(ticketInfo);
                    result.RecordCount = 1;
                }
                else
                {
                    result.MessageInfo = "未找到指定券号!";
                    // On a miss the result keeps Success false and the initial count of 0.
                    return result;
                }
            }
            return result;
        }


        /// <summary>
        /// (Next-api)使用现金券或折扣券
        /// </summary>
        /// <returns></returns>
        [ApiAttr("next.ticket.edit.take", "使用券")]
        public CloudDataEntity TakeVipTicket()
        {
            CALDEREN.NextInterface.DataAccess.VelretecCloudDataEntity result = new CALDEREN.NextInterface.DataAccess.VelretecCloudDataEntity(false, "调用失败!", 0);
            // depotid is listed as required, but the store lookup receives the whole request
            // object rather than only this field.
            DataAccess.DAHelp.CheckDbObjectContainsKey(self.GetDbObject, "ticket_code", "depotid", "use_date");

            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DATicket da = new DataAccess.DATicket();
                DataAccess.DADepot dadepot = new DataAccess.DADepot();

                var getinfo = new
                {
                    ticket_code = self.GetDbObject.GetValue("ticket_code"),
                    ticket_box = self.GetDbObject.GetValue("ticket_code")
                };

                // With mode 1, a true result stops the call as missing or already used.
                // AddVipTicket instead reads a true result from mode 0 as already issued.
                if (da.ChkVipTicketSub(db, getinfo, 1))
                {
                    result.MessageInfo = "此券不存在或已使用,请核查!";
                    return result;
                }

                // The store is resolved from the whole request body; only a row with a non-empty
                // id is accepted as use_depot_id.
                DbObject depotinfo = dadepot.getDepotInfo(db, this.self.GetDbObject);
                if (depotinfo == null || depotinfo.Count == 0)
                {
                    result.MessageInfo = "店铺档案不存在,请核查!";
                    return result;
                }
                else
                {
                    if (string.IsNullOrEmpty(depotinfo.GetString("id")))
                    {
                        result.MessageInfo = "店铺档案不存在,请核查!";
                        return result;
                    }
                }


                // The transaction covers only the usage update. The coupon and store checks above
                // run outside it.
                db.BeginTransaction();
                // Using a coupon sets state YY, sure=1 and use_type=1, and records the store's id
                // and the caller-supplied use_date.
                var takeinfo = new
                {
                    states = EnumTicketStates.YY,
                    sure = 1,
                    use_type = 1,
                    use_depot_id = depotinfo.GetString("id"),
                    use_date = this.self.GetDbObject.GetValue("use_date"),
                    upd_date = this.self.GetDate,
                    upd_user = this.self.UserName,
                };
                // If the update matches no row, for instance because the coupon was used after the
                // check above, the call reports it as already used. Commit still runs in that
                // case.
                int affectsrows = da.TakeVipTicket(db, takeinfo, getinfo);

                db.Commit();
                if (affectsrows > 0)
                {
                    result = new DataAccess.VelretecCloudDataEntity(true, "调用成功!", 1);
                }
                else
                    result.MessageInfo = "此券已使用!";
            }
            return result;
        }

        /// <summary>
        /// (Next-api)[分页]查询指定会员折扣券
        /// </summary>
        /// <returns></returns>
        [ApiAttr("next.vipdiscticket.page.get", "分页查询指定会员折扣券记录")]
        public CloudDataEntity SelVipDiscTicketByPage()
        {
            // Page settings not set from the request keep the defaults of a new DbPageTable.
            DbPageTable pageInfo = new DbPageTable();
            CALDEREN.NextInterface.DataAccess.VelretecCloudDataEntity result = new CALDEREN.NextInterface.DataAccess.VelretecCloudDataEntity(false, "调用失败!", 0);
            DataAccess.DAHelp.CheckDbObjectContainsKey(self.GetDbObject, "PageIndex");
            using (DbBase db = self.GetDbBase())
            {
                //初始化参数
                DataAccess.DATicket da = new DataAccess.DATicket();
                DataAccess.DAVip davip = new DataAccess.DAVip();
                self.CheckIntParams("页码", self.GetDbObject.GetInt32("PageIndex"), true, 301);
                pageInfo.PageIndex = self.GetDbObject.GetInt32("PageIndex");
                // PageSize is optional: a missing or blank value keeps the default, and a value of
                // 0 or less is checked but not applied.
                if (self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    int page_size = self.GetDbObject.GetInt32("PageSize");
                    self.CheckIntParams("每页条数", page_size, true, 301);
                    if (page_size > 0)
                    {
                        pageInfo.PageSize = page_size;
                    }
                }

                // -1 is kept when tickState is absent or blank and is passed into the query
                // condition as is. An explicit value must be 0, 1 or 2. For example, 3 is rejected
                // with the range message.
                int tickState = -1;
                if (self.GetDbObject.GetValue("tickState") != null && !string.IsNullOrEmpty(self.GetDbObject.GetValue("tickState").ToString()))
                {
                    tickState = self.GetDbObject.GetInt32("tickState");
                    self.CheckIntParams("券状态", tickState, true, 301);
                    if (tickState < 0 || tickState > 2)
                    {
                        result.MessageInfo = "券状态tickState范围无效,请在0-2之间!";
                        return result;
                    }
                }

                string vip_id = "";
                // vipcode is not in the required list and fills both the card and phone fields, so
                // a missing vipcode goes to the member lookup as null and ends with the not-found
                // message.
                var vipInfo = new
                {
                    vipCode = self.GetDbObject.GetValue("vipcode"),
                    mobTel = self.GetDbObject.GetValue("vipcode")
                };
                DbObject vipInfoResult = davip.GetExpVipUser(db, vipInfo);
                if (vipInfoResult == null || vipInfoResult.Count == 0)
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }
                else
                {
                    if (string.IsNullOrEmpty(vipInfoResult.GetString("id")))
                    {
                        result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                        return result;
                    }
                    vip_id = vipInfoResult.GetString("id");
                }
                if (string.IsNullOrWhiteSpace(vip_id))
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }



                //获取资料
                DbObject condition = new DbObject();
                // The condition carries the resolved member id rather than the raw vipcode, so the
                // page query never needs to know whether a card number or a phone number was sent.
                condition.Add("vip_id", vip_id);
                condition.Add("tickState", tickState);
                DbPageTable resulttable = da.SelVipDiscTicketByPage(db, pageInfo, condition);

                result = new DataAccess.VelretecCloudDataEntity(true, "调用成功!");
                result.Data = JsonHelper.ModelToJson(resulttable.Data);
                // RecordCount comes from the page table returned by the query, not from counting
                // the rows in this page.
                result.RecordCount = resulttable.RecordCount;
            }
            return result;
        }

        /// <summary>
        /// (Next-api)转赠券
        /// </summary>
        /// <returns></returns>
        [ApiAttr("next.ticket.vip.giftgiving", "转赠券")]
        public CloudDataEntity GiftGivingVipTicket()
        {
            CALDEREN.NextInterface.DataAccess.VelretecCloudDataEntity result = new CALDEREN.NextInterface.DataAccess.VelretecCloudDataEntity(false, "调用失败!", 0);
            DataAccess.DAHelp.CheckDbObjectContainsKey(self.GetDbObject, "vipcode", "ticket_code");

            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DATicket da = new DataAccess.DATicket();
                DataAccess.DAVip davip = new DataAccess.DAVip();
   
                var getinfo = new
                {
                    ticket_code = self.GetDbObject.GetValue("ticket_code"),
                    ticket_box = self.GetDbObject.GetValue("ticket_code")
                };

                // As in TakeVipTicket, the coupon must exist and be unused before it can be
                // transferred.
                if (da.ChkVipTicketSub(db, getinfo, 1))
                {
                    result.MessageInfo = "此券不存在或已使用,请核查!";
                    return result;
                }

                string vip_id = "";
                // The member resolved here is the recipient. The vipcode value is tried as both
                // card number and phone number.
                var vipInfo = new
                {
                    vipCode = self.GetDbObject.GetValue("vipcode"),
                    mobTel = self.GetDbObject.GetValue("vipcode")
                };
                DbObject vipInfoResult = davip.GetExpVipUser(db, vipInfo);
                if (vipInfoResult == null || vipInfoResult.Count == 0)
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }
                else
                {
                    if (string.IsNullOrEmpty(vipInfoResult.GetString("id")))
                    {
                        result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                        return result;
                    }
                    vip_id = vipInfoResult.GetString("id");
                }
                if (string.IsNullOrWhiteSpace(vip_id))
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }

                db.BeginTransaction();
                // The update passes only the coupon code and the recipient's id plus audit fields,
                // with no check of who currently holds the coupon.
                var takeinfo = new
                {
                    ticket_code = getinfo.ticket_code,
                    vip_id = vip_id,
                    upd_date = this.self.GetDate,
                    upd_user = this.self.UserName,
                };
                // Zero affected rows is reported as already used and not transferable. Commit runs
                // whether or not a row changed.
                int affectsrows = da.GiftGivingVipTicket(db, takeinfo);

                db.Commit();
                if (affectsrows > 0)
                {
                    result = new DataAccess.VelretecCloudDataEntity(true, "调用成功!", 1);
                }
                else
                    result.MessageInfo = "此券已使用,无法转赠!";
            }
            return result;
        }
    }
}
