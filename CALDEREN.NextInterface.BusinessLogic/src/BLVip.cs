/*
 * Exposes member (VIP) operations as named API endpoints: reading and listing members and card
 * types, registering and editing members, changing a card type, adjusting points, listing points,
 * purchase and top-up history, and recording a top-up. Every endpoint reads its inputs from
 * this.self.GetDbObject, opens one DbBase per call, and works through the DAVip, DADepot,
 * DAEmployee and bill-number helpers. Each endpoint that returns an entity first builds a failure
 * entity and replaces it with a success entity only at the end, so any early return reports
 * failure with a message. The write endpoints do all their lookups first, then open a transaction,
 * insert or update, run any confirmation steps on the same connection, and commit. Member lookups
 * by one code send that code through GetExpVipUser under both the mobtel and vipcode keys. The
 * last method hands a JSON array to a message queue on a background thread and returns nothing.
 */
using Cloud.Public;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.RabbitMQ;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using CALDEREN.NextInterface.DataAccess;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.formchksure;
using Cloud.Public.Domain.business;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace CALDEREN.NextInterface.BusinessLogic
{
    /// <summary>
    /// The class declares no fields. Each method works through this.self, inherited from
    /// BaseBusiness, which supplies request values, the current user, the current date, new ids and
    /// database connections.
    /// </summary>
    [ApiAttr("NEXT处理线下会员资料")]
    public class BLVip : BaseBusiness
    {
        /// <summary>
        /// Returns the card-type list as JSON, with RecordCount set to the number of rows. The
        /// whole request object is passed to GetVipTypeList, so any filtering depends on that
        /// query.
        /// </summary>
        [ApiAttr("next.vip.item.cardtype", "查询会员卡类型")]
        public CloudDataEntity VipCardType()
        {
            VelretecCloudDataEntity entity = new VelretecCloudDataEntity(false,"调用失败!", 0);
            // The using block disposes the connection after the response data has been serialized,
            // so every read happens while it is open.
            using (DbBase dataBase = this.self.GetDbBase())
            {
                DbArray array = new DAVip().GetVipTypeList(dataBase, this.self.GetDbObject);
                entity = new VelretecCloudDataEntity(true, "调用成功!");
                entity.Data = JsonHelper.ModelToJson(array);
                entity.RecordCount = array.Count;  
            }

            return entity;
        }

        /// <summary>
        /// Registers a member together with a card. It rejects duplicates, then resolves the card
        /// type, depot, optional guide and optional referrer. After that it reserves a bill code
        /// and inserts the member and card rows in one transaction. It returns the stored member
        /// row.
        /// </summary>
        [ApiAttr("next.vip.add.vipadd", "注册会员")]
        public CloudDataEntity AddVipUser()
        {
            VelretecCloudDataEntity entity = new VelretecCloudDataEntity(false, "调用失败!", 0);

            // The required keys are checked before any connection is opened, so a request missing
            // vipcode, mobtel or viptypeid never reaches the database.
            DAHelp.CheckDbObjectContainsKey(
               this.self.GetDbObject, new string[] { "vipcode", "mobtel", "viptypeid" });

            using (DbBase dataBase = this.self.GetDbBase())
            {
                DAVip davip = new DAVip();
                DADepot dadepot = new DADepot();
                DAEmployee daemp=new DAEmployee();

                var para = new {
                    mobtel=this.self.GetDbObject.GetValue("mobtel"),
                    vipcode=this.self.GetDbObject.GetValue("vipcode")
                };

                 // GetVipUser receives both the mobile number and the card code and returns a
                 // bool. A true result stops registration with the mobile-number-exists message.
                 if (davip.GetVipUser(dataBase, para))
                 {
                     entity.MessageInfo = "此会员手机号码已经存在！";
                     return entity;
                 }

                 // A second duplicate check asks GetVipCard about the requested card code. An
                 // existing card record also stops registration before anything is written.
                 if (davip.GetVipCard(dataBase, new { mobtel = para.vipcode }))
                 {
                     entity.MessageInfo = "此会员VIP卡档案已经存在！";
                     return entity;
                 }

                // The caller supplies the card type's code. The record found by that code supplies
                // the internal id and the p1001–p1004 values that are copied onto the member and
                // card.
                var cardtype = new 
                {
                    code=this.self.GetDbObject.GetValue("viptypeid")
                };

                
                var viptype = davip.GetVipType(dataBase, cardtype);
                // An empty result and a row without an id fail in the same way, so
                // viptype.GetString("id") below always has a value once this point is passed.
                if (viptype==null||viptype.Count==0)
                {
                    entity.MessageInfo = "卡类型档案不存在,请核查!";
                    return entity;
                }

                if(string.IsNullOrEmpty(viptype.GetString("id")))
                {
                    entity.MessageInfo = "卡类型档案不存在,请核查!";
                    return entity;
                }



                // getDepotInfo receives the whole request. If it finds nothing, the depot named by
                // the fixed online-shop name is used instead. If that depot is also missing,
                // registration fails with a message asking for that shop to be created.
                DbObject depot = dadepot.getDepotInfo(dataBase, this.self.GetDbObject);
                if (depot == null || depot.Count == 0)
                {
                    var depotpara = new { s_name = "微商城" };
                    depot = dadepot.getDepotByName(dataBase, depotpara);
                    if (depot == null || depot.Count == 0)
                    {
                        entity.MessageInfo = "线上会员未指定所属店铺,系统按店铺名称【"+depotpara.s_name+"】未找到记录,请联系维护人员在ERP建立此店铺!";
                        return entity;
                    }
                }

                // The id check covers the depot from either path, the direct lookup or the
                // fallback by name.
                if (string.IsNullOrEmpty(depot.GetString("id")))
                {
                    entity.MessageInfo = "店铺档案不存在,请核查!";
                    return entity;
                }
                


                /// 会员姓名
                 string vipname = "未知";
                 // A blank or whitespace-only vipname is replaced by the placeholder name, so the
                 // name column never receives an empty value from this method.
                 if (!string.IsNullOrWhiteSpace(this.self.GetDbObject.GetString("vipname")))
                 {
                     vipname = this.self.GetDbObject.GetString("vipname");
                 }

                 ///会员导购
                 var userid = "";
                 // The guide is optional, but when employeeid is given it must resolve to an
                 // employee with an id. An unknown guide fails the whole registration; it is not
                 // silently dropped.
                 if (!string.IsNullOrWhiteSpace(this.self.GetDbObject.GetString("employeeid")))
                 {
                     DbObject emp = daemp.EmployeeInfoByOne(dataBase, this.self.GetDbObject);
                     if (emp == null || emp.Count == 0)
                     {
                         entity.MessageInfo = "导购不存在,请核查!";
                         return entity;
                     }

                     if (string.IsNullOrEmpty(emp.GetString("id")))
                     {
                         entity.MessageInfo = "导购不存在,请核查!";
                         return entity;
                     }

                     userid = emp.GetString("id");
                 }

                 ///推荐会员id
                 var expvipid = "";
                 // The referrer is lenient: the code is matched as a mobile number or card code,
                 // and an unknown or id-less match leaves expvipid empty without failing the call.
                 if (!string.IsNullOrWhiteSpace(this.self.GetDbObject.GetString("expvip_code")))
                 {
                     var param = new { mobtel = this.self.GetDbObject.GetValue("expvip_code"), vipcode = this.self.GetDbObject.GetValue("expvip_code") };
                     DbObject expvip = davip.GetExpVipUser(dataBase, param);
                     if (expvip != null && expvip.Count > 0 && !string.IsNullOrEmpty(expvip.GetString("id")))
                     {
                         expvipid = expvip.GetString("id");
                     }
                 }

                 var billForm = new DASystemFormBill();

                 // Two fresh ids are taken: vipcardid for the card record, formId for the member.
                 var vipcardid = this.self.NewId;
                 var formId = this.self.NewId;
                 var depotid = depot.GetString("id");

                 var vipTypeId = viptype.GetString("id");
                 // The bill code comes from the new-member form type and is tied to formId. It is
                 // generated before BeginTransaction, together with the ids above.
                 var billCode = billForm.GetID(dataBase, EnumFormType.新增会员, this.self.UserId, formId);

                 // Optional override sources: cr_depotid and cr_guideno name the registering depot
                 // and guide, depotid and guideno name the owning depot and guide. Each lookup
                 // returns an object that is tested with IsEmpty.
                 DbObject vip_depot = davip.GetDepotInfo(dataBase, this.self.GetDbObject.GetString("cr_depotid"));
                 DbObject vip_guide = davip.GetEmpInfo(dataBase, this.self.GetDbObject.GetString("cr_guideno"));
                 DbObject zhuz_depot = davip.GetDepotInfo(dataBase, this.self.GetDbObject.GetString("depotid"));
                 DbObject zhuz_guide = davip.GetEmpInfo(dataBase, this.self.GetDbObject.GetString("guideno"));

                 string register_guideid = string.Empty;

                 // A found registering depot replaces the depot resolved earlier. For example, if
                 // depotid resolved to D1 and cr_depotid resolves to D2, the member is stored with
                 // depot_id D2.
                 if (!vip_depot.IsEmpty())
                     depotid = vip_depot.GetString("id");
                 if (!vip_guide.IsEmpty())
                     register_guideid = vip_guide.GetString("id");
                 // A guide found by guideno replaces the guide taken from employeeid. For example,
                 // if employeeid gave E1 and guideno resolves to E2, employe_id becomes E2.
                 if (!zhuz_guide.IsEmpty())
                     userid = zhuz_guide.GetString("id");
                 // The transaction starts only after every validation has passed, so all early
                 // returns above leave no transaction open.
                 dataBase.BeginTransaction();
                 // The member row starts in state 1, with points and counters (centum, centumall,
                 // hbcount, hbconsume) at zero. It is linked to the card through vipcard_id and to
                 // the card type through its internal id. Every new member receives the same fixed
                 // stored password value.
                 var addpara = new {
                     id = formId,
                     states = 1,
                     code = billCode,
                     vipcode = this.self.GetDbObject.GetValue("vipcode"),
                     mobtel = this.self.GetDbObject.GetValue("mobtel"),
                     name = vipname,
                     vipcard_id = vipcardid,
                     depot_id = depotid,
                     employe_id = userid,
                     expvip_id = expvipid,
                     centum = 0,
                     centumall = 0,
                     hbcount = 0,
                     hbconsume = 0,
                     st_sex = this.self.GetDbObject.GetValue("st_sex"),
                     st_weixin = this.self.GetDbObject.GetValue("st_weixin"),
                     st_lx_qq = this.self.GetDbObject.GetValue("st_lx_qq"),
                     st_profession = this.self.GetDbObject.GetValue("st_profession"),
                     st_lx_email = this.self.GetDbObject.GetValue("st_lx_email"),
                     st_idencard = this.self.GetDbObject.GetValue("st_idencard"),
                     st_address = this.self.GetDbObject.GetValue("st_address"),
                     st_birth_year = this.self.GetDbObject.GetValue("st_birth_year"),
                     st_birth_month = this.self.GetDbObject.GetValue("st_birth_month"),
                     st_birth_day = this.self.GetDbObject.GetValue("st_birth_day"),
                     st_birthday = this.self.GetDbObject.GetValue("vipbirth"),
                     image_url = this.self.GetDbObject.GetValue("image_url"),
                     comment = this.self.GetDbObject.GetValue("comment"),
                     createuserid = this.self.UserName,
                     cr_date = this.self.GetDate,
                     viptype_id = vipTypeId,
                     password = "20AEDA82E248A72FFAFF210CC1F9430D",
                     st_byconcern=this.self.GetDbObject.GetInt32("st_byconcern"),//通过何种途径关注
                     st_concernname=this.self.GetDbObject.GetString("st_concernname"),//推荐人姓名
                     st_first_invitename=this.self.GetDbObject.GetString("st_first_invitename"),//推荐人姓名
                     st_first_invitemobtel =this.self.GetDbObject.GetString("st_first_invitemobtel"),//推荐人电话
                     st_second_invitename =this.self.GetDbObject.GetString("st_second_invitename"),//二级推荐人姓名
                     st_second_invitemobtel =this.self.GetDbObject.GetString("st_second_invitemobtel"),//二级推荐人电话
                     st_chargename =this.self.GetDbObject.GetString("st_chargename"),//店长姓名
                     st_changemobtel =this.self.GetDbObject.GetString("st_changemobtel"),//店长电话
                     register_depotid = vip_depot.GetString("id")
                 };

                 // Both ids were generated before either insert, so the member row can reference
                 // the card and the card row can reference the member without reading anything
                 // back.
                 davip.adduser(dataBase, addpara);

                 ///增加会员卡
                 var addcardpara = new
                 {
                     id = vipcardid,
                     cardstate = 1,
                     code = this.self.GetDbObject.GetValue("vipcode"),
                     cardtype = 1,
                     viptype_id = vipTypeId,
                     vipuser_id = formId,
                     p1001 = viptype.GetString("p1001"),
                     p1002 = viptype.GetString("p1002"),
                     p1003 = viptype.GetString("p1003"),
                     p1004 = viptype.GetString("p1004"),
                     createtime = this.self.GetDate,
                     createuserid = this.self.UserName
                 };
                 // The card uses the member's vipcode as its own code, with state 1 and type 1. It
                 // copies the card type's p1001–p1004 values at the moment of registration.
                 davip.addcard(dataBase, addcardpara);
                 dataBase.Commit();
                 // The member is read back after Commit, so the response shows the stored row,
                 // including the bill code and defaults, not an echo of the request.
                 var user = davip.GetAddVipUser(dataBase, formId);
                 entity = new VelretecCloudDataEntity(true, "调用成功!",1);
                 entity.Data = JsonHelper.ModelToJson(user);
            }

            return entity;
        }

        /// <summary>
        /// Updates an existing member's profile. It finds the member, validates the depot and guide
        /// when they are given, and writes the profile fields in one transaction. A member that
        /// cannot be found is marked with Tag -1.
        /// </summary>
        [ApiAttr("next.vip.edit.vipedit", "会员基础资料修改")]
        public CloudDataEntity EditVipUser()
        {
            VelretecCloudDataEntity entity = new VelretecCloudDataEntity(false, "调用失败!", 0);

            DAHelp.CheckDbObjectContainsKey(
               this.self.GetDbObject, new string[] { "vipcode" });

            using (DbBase dataBase = this.self.GetDbBase())
            {
                DAVip davip = new DAVip();
                DADepot dadepot = new DADepot();
                DAEmployee daemp = new DAEmployee();
                string vipid = "";
                object para = null;
                // When mobtel is given, the vipcode and mobtel values are both passed, one under
                // each key. Otherwise vipcode is sent under both keys, as in the other single-code
                // lookups.
                if (!string.IsNullOrWhiteSpace(this.self.GetDbObject.GetString("mobtel")))
                {
                    para = new
                   {
                       mobtel = this.self.GetDbObject.GetValue("vipcode"),
                       vipcode = this.self.GetDbObject.GetValue("mobtel")
                   };


                   
                }
                else
                {
                    para = new
                    {
                        mobtel = this.self.GetDbObject.GetValue("vipcode"),
                        vipcode = this.self.GetDbObject.GetValue("vipcode")
                    };
                   
                }
                DbObject vip = davip.GetExpVipUser(dataBase, para);
                // The not-found paths set Tag to -1, which lets a caller tell a missing member
                // apart from the other failures of this method, because those leave Tag unchanged.
                if (vip == null || vip.Count == 0)
                {
                    entity.MessageInfo = "会员VIP卡号不存在,请核查!";
                    entity.Tag = -1;
                    return entity;
                }
                if (string.IsNullOrEmpty(vip.GetString("id")))
                {
                    entity.MessageInfo = "会员VIP卡号不存在,请核查!";
                    entity.Tag = -1;
                    return entity;
                }
                vipid = vip.GetString("id");
                if (string.IsNullOrWhiteSpace(vipid))
                {
                    entity.MessageInfo = "会员VIP卡号不存在,请核查!";
                    entity.Tag = -1;
                    return entity;
                }



                // The depot is validated only when depotid is supplied, using the same
                // fallback-by-name rule as registration.
                if (!string.IsNullOrWhiteSpace(this.self.GetDbObject.GetString("depotid")))
                {
                    DbObject depot = dadepot.getDepotInfo(dataBase, this.self.GetDbObject);
                    if (depot == null || depot.Count == 0)
                    {
                        var depotpara = new { s_name = "微商城" };
                        depot = dadepot.getDepotByName(dataBase, depotpara);
                        if (depot == null || depot.Count == 0)
                        {
                            entity.MessageInfo = "线上会员未指定所属店铺,系统按店铺名称【" + depotpara.s_name + "】未找到记录,请联系维护人员在ERP建立此店铺!";
                            return entity;
                        }
                    }

                    if (string.IsNullOrEmpty(depot.GetString("id")))
                    {
                        entity.MessageInfo = "店铺档案不存在,请核查!";
                        return entity;
                    }


                    if (string.IsNullOrWhiteSpace(depot.GetString("id")))
                    {
                        entity.MessageInfo = "店铺档案不存在,请核查!";
                        return entity;
                    }
                }





                ///会员导购
                var userid = "";

                // As at registration, a supplied employeeid must resolve to an employee with a
                // non-blank id, or the edit fails.
                if (!string.IsNullOrWhiteSpace(this.self.GetDbObject.GetString("employeeid")))
                {
                    DbObject emp = daemp.EmployeeInfoByOne(dataBase, this.self.GetDbObject);
                
                    if (emp == null || emp.Count == 0)
                    {
                        entity.MessageInfo = "导购不存在,请核查!";
                        return entity;
                    }

                    if (string.IsNullOrEmpty(emp.GetString("id")))
                    {
                        entity.MessageInfo = "导购不存在,请核查!";
                        return entity;
                    }
                    userid = emp.GetString("id");
                    if (string.IsNullOrWhiteSpace(userid))
                    {
                        entity.MessageInfo = "导购不存在,请核查!";
                        return entity;
                    }
                    
                }


                 ///推荐会员id
                 var expvipid = "";
                 // An absent or unknown referrer code leaves expvipid empty, and that empty value
                 // is what edituser receives for expvip_id.
                 if (!string.IsNullOrWhiteSpace(this.self.GetDbObject.GetString("expvip_code")))
                 {
                     var param = new { mobtel = this.self.GetDbObject.GetValue("expvip_code"), vipcode = this.self.GetDbObject.GetValue("expvip_code") };
                     DbObject expvip = davip.GetExpVipUser(dataBase, param);
                     if (expvip != null && expvip.Count > 0 && !string.IsNullOrEmpty(expvip.GetString("id")))
                     {
                         expvipid = expvip.GetString("id");
                     }
                 }




                 DbObject vip_depot = davip.GetDepotInfo(dataBase, this.self.GetDbObject.GetString("depotid"));
                 // A guide found by guideno replaces the guide resolved from employeeid, as it
                 // does at registration.
                 DbObject vip_guide = davip.GetEmpInfo(dataBase, this.self.GetDbObject.GetString("guideno"));

                 if (!vip_guide.IsEmpty())
                     userid = vip_guide.GetString("id");


                dataBase.BeginTransaction();
                // The update is keyed by the member id found above. Unlike registration, name is
                // taken straight from vipname with no placeholder, and the row is stamped with
                // update_name and update_date.
                var addpara = new
                {
                    id = vipid,
                    mobtel = this.self.GetDbObject.GetValue("mobtel"),
                    name = this.self.GetDbObject.GetValue("vipname"),
                    employe_id =userid,
                    expvip_id = expvipid,
                    st_sex = this.self.GetDbObject.GetValue("st_sex"),
                    st_weixin = this.self.GetDbObject.GetValue("st_weixin"),
                    st_lx_qq = this.self.GetDbObject.GetValue("st_lx_qq"),
                    st_profession = this.self.GetDbObject.GetValue("st_profession"),
                    st_lx_email = this.self.GetDbObject.GetValue("st_lx_email"),
                    st_idencard = this.self.GetDbObject.GetValue("st_idencard"),
                    st_address = this.self.GetDbObject.GetValue("st_address"),
                    st_birth_year = this.self.GetDbObject.GetValue("st_birth_year"),
                    st_birth_month = this.self.GetDbObject.GetValue("st_birth_month"),
                    st_birth_day = this.self.GetDbObject.GetValue("st_birth_day"),
                    st_birthday = this.self.GetDbObject.GetValue("vipbirth"),
                    image_url = this.self.GetDbObject.GetValue("image_url"),
                    remark = this.self.GetDbObject.GetValue("comment"),
                    update_name =this.self.UserName,
                    update_date = this.self.GetDate,
                    st_byconcern = this.self.GetDbObject.GetString("st_byconcern"),//通过何种途径关注
                    st_concernname = this.self.GetDbObject.GetString("st_concernname"),//推荐人姓名
                    st_first_invitename = this.self.GetDbObject.GetString("st_first_invitename"),//推荐人姓名 
                    st_first_invitemobtel = this.self.GetDbObject.GetString("st_first_invitemobtel"),//推荐人电话
                    st_second_invitename = this.self.GetDbObject.GetString("st_second_invitename"),//二级推荐人姓名
                    st_second_invitemobtel = this.self.GetDbObject.GetString("st_second_invitemobtel"),//二级推荐人电话
                    st_chargename = this.self.GetDbObject.GetString("st_chargename"),//店长姓名
                    st_changemobtel = this.self.GetDbObject.GetString("st_changemobtel")//店长电话
                };

                // Success is reported once edituser and Commit return. The affected row count is
                // not checked here, unlike in the card-type edit.
                davip.edituser(dataBase, addpara);
                dataBase.Commit();
                    
                entity = new VelretecCloudDataEntity(true, "调用成功!",1);
            }

            return entity;
        }

        /// <summary>
        /// Moves a member to another card type. The member is found by a single code, the new type
        /// is resolved by its code, and the type id and p1001–p1004 are written onto the member.
        /// </summary>
        [ApiAttr("next.vip.edit.vipcardtype", "会员卡类型修改")]
        public CloudDataEntity EditVipCardType()
        {
            VelretecCloudDataEntity entity = new VelretecCloudDataEntity(false, "调用失败!", 0);

            DAHelp.CheckDbObjectContainsKey(
               this.self.GetDbObject, new string[] { "vipcode","viptypeid" });

            using (DbBase dataBase = this.self.GetDbBase())
            {
                DAVip davip = new DAVip();
                string vipid = "";
                var para = new
                {
                    mobtel = this.self.GetDbObject.GetValue("vipcode"),
                    vipcode = this.self.GetDbObject.GetValue("vipcode")
                };


                DbObject vip = davip.GetExpVipUser(dataBase, para);
                if (vip == null || vip.Count == 0)
                {
                    entity.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return entity;
                }
                if (string.IsNullOrEmpty(vip.GetString("id")))
                {
                    entity.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return entity;
                }
                vipid = vip.GetString("id");
                if (string.IsNullOrWhiteSpace(vipid))
                {
                    entity.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return entity;
                }




                // The card type goes through three checks: an empty result, a missing id, and a
                // whitespace-only id. All three fail with the same message.
                string viptypeid = "";
                var cardtype = new
                {
                    code = this.self.GetDbObject.GetValue("viptypeid")
                };


                var viptype = davip.GetVipType(dataBase, cardtype);
                if (viptype == null || viptype.Count == 0)
                {
                    entity.MessageInfo = "卡类型档案不存在,请核查!";
                    return entity;
                }

                if (string.IsNullOrEmpty(viptype.GetString("id")))
                {
                    entity.MessageInfo = "卡类型档案不存在,请核查!";
                    return entity;
                }
                viptypeid = viptype.GetString("id");
                if (string.IsNullOrWhiteSpace(viptypeid))
                {
                    entity.MessageInfo = "卡类型档案不存在,请核查!";
                    return entity;
                }



                dataBase.BeginTransaction();
                var addcardTyppara = new
                {
                    id = vipid,
                    viptype_id = viptypeid,
                    p1001 = viptype.GetString("p1001"),
                    p1002 = viptype.GetString("p1002"),
                    p1003 = viptype.GetString("p1003"),
                    p1004 = viptype.GetString("p1004"),
                    update_name = this.self.UserName,
                    update_date = this.self.GetDate
                };

                // Commit and the success entity depend on edit_vip_user_typeid reporting more than
                // zero rows. If it reports zero, the method returns the initial failure entity
                // without calling Commit.
                if (davip.edit_vip_user_typeid(dataBase, addcardTyppara) > 0)
                {
                    entity = new VelretecCloudDataEntity(true, "调用成功!", 1);
                    dataBase.Commit();
                }
            }

            return entity;
        }

        /// <summary>
        /// Returns one member's full record. It first resolves the id from a single code matched as
        /// a mobile number or card code, then reads the row with the same query that registration
        /// uses.
        /// </summary>
        [ApiAttr("next.vip.get.vipsingle", "获取单个会员资料")]
        public CloudDataEntity SelVipInfoByOne()
        {
            VelretecCloudDataEntity entity = new VelretecCloudDataEntity(false, "调用失败!", 0);

            DAHelp.CheckDbObjectContainsKey(
               this.self.GetDbObject, new string[] { "vipcode"});

            using (DbBase dataBase = this.self.GetDbBase())
            {
                DAVip davip = new DAVip();
                string vipid = "";
                var para = new
                {
                    mobtel = this.self.GetDbObject.GetValue("vipcode"),
                    vipcode = this.self.GetDbObject.GetValue("vipcode")
                };


                DbObject vip = davip.GetExpVipUser(dataBase, para);
                if (vip == null || vip.Count == 0)
                {
                    entity.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    entity.Tag = -1;
                    return entity;
                }
                if (string.IsNullOrEmpty(vip.GetString("id")))
                {
                    entity.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    entity.Tag = -1;
                    return entity;
                }
                vipid = vip.GetString("id");
                if (string.IsNullOrWhiteSpace(vipid))
                {
                    entity.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return entity;
                }
                
                // The second read, GetAddVipUser, returns the complete member row by id, where the
                // first lookup is used only to obtain that id.
                DbObject vipinfo = davip.GetAddVipUser(dataBase, vipid);
                entity = new VelretecCloudDataEntity(true, "调用成功!");
                entity.Data = JsonHelper.ModelToJson(vipinfo);
                entity.RecordCount = vipinfo.Count;

            }
            return entity;
        }

        /// <summary>
        /// Pages through member records. PageIndex is required and checked. PageSize is optional,
        /// and the whole request is passed to query so it can read any filter fields.
        /// </summary>
        [ApiAttr("next.vip.page.get", "分页获取会员档案")]
        public CloudDataEntity SelVipInfoByPage()
        {
            DbPageTable page = new DbPageTable();
            VelretecCloudDataEntity o = new VelretecCloudDataEntity(false, "调用失败!", 0);

            DAHelp.CheckDbObjectContainsKey(
               this.self.GetDbObject, new string[] { "PageIndex"});

            using (DbBase dataBase = this.self.GetDbBase())
            {
                DAVip davip = new DAVip();

                // CheckIntParams validates the page number under its display label before it is
                // stored on the page object.
                this.self.CheckIntParams("页码", this.self.GetDbObject.GetInt32("PageIndex"), true);
                page.PageIndex = this.self.GetDbObject.GetInt32("PageIndex");

                // The null and empty-string test lets a caller omit PageSize or send it blank.
                // Only a positive value replaces the DbPageTable default. For example, PageSize 20
                // sets 20, while a blank value keeps the default.
                if (this.self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(this.self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    int pSize = this.self.GetDbObject.GetInt32("PageSize");
                    this.self.CheckIntParams("每页条数", pSize, true);
                    if (pSize > 0)
                    {
                        page.PageSize = pSize;
                    }
                }

                DbPageTable array = davip.query(dataBase, page, this.self.GetDbObject);


                o = new VelretecCloudDataEntity(true, "调用成功!");
                o.Data = JsonHelper.ModelToJson(array.Data);
                o.RecordCount = array.RecordCount;

            }
            return o;
        }

        /// <summary>
        /// Pages a member's points ledger. The member id is resolved from vipcode, and the
        /// request's beg_date and end_date are passed as the begin and end dates.
        /// </summary>
        [ApiAttr("next.vipcentum.page.get", "分页获取指定会员积分流水")]
        public CloudDataEntity SelVipCentumByPageCode()
        {
            DbPageTable page = new DbPageTable();
            VelretecCloudDataEntity o = new VelretecCloudDataEntity(false, "调用失败!", 0);

            DAHelp.CheckDbObjectContainsKey(
               this.self.GetDbObject, new string[] { "PageIndex" });

            using (DbBase dataBase = this.self.GetDbBase())
            {
                DAVip davip = new DAVip();
                var cpara = new { mobtel =this.self.GetDbObject.GetValue("vipcode") ,vipcode = this.self.GetDbObject.GetValue("vipcode")} ;
                var vip = davip.GetExpVipUser(dataBase, cpara);
                var vipid = vip.GetString("id");

                this.self.CheckIntParams("页码", this.self.GetDbObject.GetInt32("PageIndex"), true);
                page.PageIndex = this.self.GetDbObject.GetInt32("PageIndex");

                if (this.self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(this.self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    int pSize = this.self.GetDbObject.GetInt32("PageSize");
                    this.self.CheckIntParams("每页条数", pSize, true);
                    if (pSize > 0)
                    {
                        page.PageSize = pSize;
                    }
                }

                // The request key is beg_date but the parameter is begin_date, so callers must
                // send beg_date for the start of the range to be applied.
                var para = new
                {
                    id = vipid,
                    begin_date = this.self.GetDbObject.GetString("beg_date"),
                    end_date = this.self.GetDbObject.GetString("end_date")
                };

                DbPageTable array = davip.SelVipCentumByPageCode(dataBase, page, para.id, para.begin_date, para.end_date);

                o = new VelretecCloudDataEntity(true, "调用成功!");
                o.Data = JsonHelper.ModelToJson(array.Data);
                o.RecordCount = array.RecordCount;

            }
            return o;
        }

        /// <summary>
        /// Pages a member's purchase records by the raw vipcode, which is passed without being
        /// resolved to an id. Each purchase on the page is then given its line items under the key
        /// subs.
        /// </summary>
        [ApiAttr("next.vipretail.page.get", "分页获取指定会员消费流水")]
        public CloudDataEntity SelVipRetailByPageCode()
        {
            DbPageTable page = new DbPageTable();
            VelretecCloudDataEntity o = new VelretecCloudDataEntity(false, "调用失败!", 0);

            DAHelp.CheckDbObjectContainsKey(
               this.self.GetDbObject, new string[] { "PageIndex" });

            using (DbBase dataBase = this.self.GetDbBase())
            {
                DAVip davip = new DAVip();
                var vipcode = this.self.GetDbObject.GetString("vipcode");//会员编号

                this.self.CheckIntParams("页码", this.self.GetDbObject.GetInt32("PageIndex"), true);
                page.PageIndex = this.self.GetDbObject.GetInt32("PageIndex");

                if (this.self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(this.self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    int pSize = this.self.GetDbObject.GetInt32("PageSize");
                    this.self.CheckIntParams("每页条数", pSize, true);
                    if (pSize > 0)
                    {
                        page.PageSize = pSize;
                    }
                }

                var para = new
                {
                    vipcode = vipcode,
                    begin_date = this.self.GetDbObject.GetString("beg_date"),
                    end_date = this.self.GetDbObject.GetString("end_date")
                };

                DbPageTable list = davip.SelVipRetailByPageCode(dataBase, page, para.vipcode, para.begin_date, para.end_date);
                // Data is cast to List<DbObject>, so each row can be changed in place before
                // serialization. This costs one extra QueryRetailSubs call per row on the page.
                foreach (DbObject item in (List<DbObject>)list.Data)
                {
                    DbArray sub_list = davip.QueryRetailSubs(dataBase, item.GetString("retailid"));
                    // The line items are serialized to JSON text before being set, so each row
                    // carries subs as a text value rather than as a nested object.
                    item.Set("subs", JsonHelper.ModelToJson(sub_list));

                    
                }
                o = new VelretecCloudDataEntity(true, "调用成功!");
                o.Data = JsonHelper.ModelToJson(list.Data);
                o.RecordCount = list.RecordCount;
            }
            return o;
        }

        /// <summary>
        /// Adjusts a member's points. It writes a points-change header that is already marked as
        /// checked and confirmed, plus one line carrying the requested centum amount. JFChangeSure
        /// then applies the change, all inside one transaction, and the response returns the bill
        /// code.
        /// </summary>
        [ApiAttr("next.vipcentum.edit.centum", "会员积分调整")]
        public CloudDataEntity SubmitVipChangjf()
        {
            VelretecCloudDataEntity entity = new VelretecCloudDataEntity(false, "调用失败!", 0);

            DAHelp.CheckDbObjectContainsKey(
               this.self.GetDbObject, new string[] { "vipcode", "centum" });

            using (DbBase dataBase = this.self.GetDbBase())
            {
                DAVip davip = new DAVip();
                string vipid = "";
                var para = new
                {
                    mobtel = this.self.GetDbObject.GetValue("vipcode"),
                    vipcode = this.self.GetDbObject.GetValue("vipcode")
                };


                DbObject vip = davip.GetExpVipUser(dataBase, para);
                if (vip == null || vip.Count == 0)
                {
                    entity.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return entity;
                }
                if (string.IsNullOrEmpty(vip.GetString("id")))
                {
                    entity.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return entity;
                }
                vipid = vip.GetString("id");
                if (string.IsNullOrWhiteSpace(vipid))
                {
                    entity.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return entity;
                }
                // Here the transaction begins before the bill code is generated, so the code
                // reservation and the inserts run on the same open transaction.
                dataBase.BeginTransaction();

                var formId = this.self.NewId;
                var billForm = new DASystemFormBill();
                var billCode = billForm.GetID(dataBase, EnumFormType.线上线下会员积分变动, this.self.UserId, formId);


                // The header is inserted with form_state 2 and the check and confirm flags already
                // set. The caller's orderid is kept in set_text and the source is recorded in
                // selltype.
                davip.addJfChange(dataBase, new {
                    id=formId,
                form_state=2,
                code=billCode,
                chkdate=this.self.GetDate,
                set_text=this.self.GetDbObject.GetValue("orderid"),
                builddate = this.self.GetDate,
                builduserid = this.self.UserName,
                chksure=1,
                createtime = this.self.GetDate,
                createuserid = this.self.UserId,
                username = this.self.UserName,
                chkman=1,
                chktime=this.self.GetDate,
                chkuserid=this.self.UserId,
                modifyuserid=this.self.UserName,
                modifytime=this.self.GetDate,
                sureman=this.self.UserName,
                selltype="next接口",
                comment=this.self.GetDbObject.GetValue("comment")
                });
                // The line links to the header through jfid = formId and carries centum as a
                // decimal. Whether the amount adds points or removes them is decided by how
                // JFChangeSure applies it.
                davip.addJfChangeSub(dataBase, new {
                id=this.self.NewId,
                jfid=formId,
                vipid=vipid,
                centum=this.self.GetDbObject.GetDecimal("centum"),
                createtime=this.self.GetDate,
                createuserid=this.self.UserName
                });

                // The domain object is built from the request's Params and is given the same
                // connection, inside the transaction opened above, before Commit.
                var domain = new BLVipAccountDomain(this.self.Params);
                domain.JFChangeSure(dataBase, formId);

                dataBase.Commit();

                entity = new VelretecCloudDataEntity(true, "调用成功!",1);
                // The response data is assembled by string concatenation. For example, a bill code
                // of ABC123 produces {"jfid":"ABC123"}.
                entity.Data = "{\"jfid\":\""+ billCode +"\"}";
            }

            return entity;
        }

        /// <summary>
        /// Pages a member's top-up records using the raw vipcode, with beg_date and end_date mapped
        /// to the begin and end dates in the same way as the purchase listing.
        /// </summary>
        [ApiAttr("next.vipbalance.page.get", "分页获取指定会员充值流水")]
        public CloudDataEntity SelVipBalanceByPage()
        {
            DbPageTable page = new DbPageTable();
            VelretecCloudDataEntity o = new VelretecCloudDataEntity(false, "调用失败!", 0);

            DAHelp.CheckDbObjectContainsKey(
               this.self.GetDbObject, new string[] { "PageIndex" });

            using (DbBase dataBase = this.self.GetDbBase())
            {
                DAVip davip = new DAVip();
                var vipcode = this.self.GetDbObject.GetString("vipcode");//会员编号

                this.self.CheckIntParams("页码", this.self.GetDbObject.GetInt32("PageIndex"), true);
                page.PageIndex = this.self.GetDbObject.GetInt32("PageIndex");

                if (this.self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(this.self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    int pSize = this.self.GetDbObject.GetInt32("PageSize");
                    this.self.CheckIntParams("每页条数", pSize, true);
                    if (pSize > 0)
                    {
                        page.PageSize = pSize;
                    }
                }

                var para = new
                {
                    vipcode=vipcode,
                    begin_date=this.self.GetDbObject.GetString("beg_date"),
                    end_date=this.self.GetDbObject.GetString("end_date")
                };

                DbPageTable array = davip.SelVipBalanceByPage(dataBase, page, para.vipcode, para.begin_date, para.end_date);

                o = new VelretecCloudDataEntity(true, "调用成功!");
                o.Data = JsonHelper.ModelToJson(array.Data);
                o.RecordCount = array.RecordCount;

            }
            return o;
        }

        /// <summary>
        /// Records a top-up for a member at a depot. It resolves both, inserts an unconfirmed
        /// header and a line, then runs summary refresh, check, confirm and balance application on
        /// the same connection. It commits and returns the balance read back by orderid.
        /// </summary>
        [ApiAttr("next.vipbalance.add.balance", "会员充值")]
        public CloudDataEntity VipBalanceAdd()
        {
            VelretecCloudDataEntity entity = new VelretecCloudDataEntity(false, "调用失败!", 0);

            DAHelp.CheckDbObjectContainsKey(
               this.self.GetDbObject, new string[] { "vipcode","depotid","balance","waysums","orderid" });

            using (DbBase dataBase = this.self.GetDbBase())
            {
                DAVip davip = new DAVip();
                DADepot dadepot = new DADepot();
                DASystemFormBill dabill = new DASystemFormBill();
                // formId is created before any lookup. It becomes the header id, the key for the
                // bill code, and the code stored on the line.
                var formId = this.self.NewId;
                string vipid = "";
                
                
                
                var para = new
                {
                    mobtel = this.self.GetDbObject.GetValue("vipcode"),
                    vipcode = this.self.GetDbObject.GetValue("vipcode")
                };


                var vip = davip.GetExpVipUser(dataBase, para);
                if (vip == null || vip.Count == 0)
                {
                    entity.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return entity;
                }
                if (string.IsNullOrEmpty(vip.GetString("id")))
                {
                    entity.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return entity;
                }
                vipid = vip.GetString("id");
                if (string.IsNullOrWhiteSpace(vipid))
                {
                    entity.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return entity;
                }



               


               
                string depotid = "";
                var dep = dadepot.getDepotInfo(dataBase, this.self.GetDbObject);


                // The depot here has no fallback by name: a depotid that does not resolve fails
                // the top-up.
                if(dep==null||dep.Count==0)
                {
                    entity.MessageInfo = "店铺档案不存在,请核查!";
                    return entity;
                }
                if (string.IsNullOrEmpty(dep.GetString("id")))
                {
                    entity.MessageInfo = "店铺档案不存在,请核查!";
                    return entity;
                }
                depotid = dep.GetString("id");
                if (string.IsNullOrWhiteSpace(depotid))
                {
                    entity.MessageInfo = "店铺档案不存在,请核查!";
                    return entity;
                }
                // This lookup object pairs formId with the orderid under the vipcode key. It is
                // used only after Commit, to read back the resulting balance.
                var param = new {
                    id = formId,
                    vipcode=this.self.GetDbObject.GetValue("orderid")
                };

                dataBase.BeginTransaction();





                // The header is inserted with states, chksure and usesure all at 0. typeid is 0
                // when balance is zero or positive and 1 when it is negative, so 100 gives 0 and
                // -50 gives 1.
                var billPara = new
                {
                    id = formId,
                    states=0,
                    depot_id = depotid,
                    code = dabill.GetID(dataBase, EnumFormType.线上充值记录, this.self.UserId, formId),
                    typeid = this.self.GetDbObject.GetDecimal("balance")>= 0 ? 0 :1,
                    set_text = this.self.GetDbObject.GetValue("orderid"),
                    set_date = this.self.GetDate,
                    selltype = "线上充值",
                    comment=this.self.GetDbObject.GetValue("comment"),
                    cr_date =this.self.GetDate,
                    cr_name = this.self.UserName,
                    chksure = 0,
                    usesure = 0
                };
                // The form id is checked as a required string after the header values are built
                // and before the header is inserted.
                this.self.CheckStringParams("单据编号", formId, true);
                davip.VipBalanceAdd(dataBase, billPara);





                // The line ties the amount to the member through vipuser_id and to the header
                // through code = formId. balance and waysums are both read as decimals from the
                // request.
                var subPara = new
                {
                    id=this.self.NewId,
                    code=formId,
                    vipuser_id=vipid,
                    balance = this.self.GetDbObject.GetDecimal("balance"),
                    waysums=this.self.GetDbObject.GetDecimal("waysums"),
                    cr_date = this.self.GetDate,
                    cr_name = this.self.UserName
                };
                davip.VipBalanceAddSub(dataBase, subPara);





                // The summary refresh, check, confirm and balance-application steps all run on
                // this connection in this order, and none of their writes is committed until
                // Commit below.
                var domain = new Cloud.Public.BusinessLogic.domain.BLRefreshSummary();
                domain.RefreshVipBalanceRecord(dataBase, formId);

                // The confirmation input carries the form id, the current date and a fixed
                // comment. The initializer sets the user id and name on the FormChksureEntity.
                var sureEntity = new DbObject();
                sureEntity.Add("id", formId);
                sureEntity.Add("date", this.self.GetDate);
                sureEntity.Add("comment", "线上充值");

                var billFormSim = new BLFormChksureVipBalanceRecord(new FormChksureEntity(sureEntity)
                {
                    userid = this.self.UserId,
                    username = this.self.UserName
                });
                //检查单据
                billFormSim.Chksure(dataBase);
                //确认单据
                billFormSim.Sure(dataBase);

                var domain1 = new Cloud.Domain.BusinessLogic.BLVipAccountDomain(this.self.Params);
                domain1.VipBalanceRecordSure(dataBase, formId);

                dataBase.Commit();
                // The balance is read after Commit, so the response reflects the confirmed top-up.
                DbObject data = davip.GetVipBalance(dataBase, param);
                entity = new VelretecCloudDataEntity(true, "调用成功!",1);
                entity.Data = JsonHelper.ModelToJson(data);
            }

            return entity;
        }

        /// <summary>
        /// Queues member data for upload and returns at once. data_str is read on the calling
        /// thread, and parsing and sending happen on a new thread.
        /// </summary>
        [ApiAttr("business.rabbitMQ.vip.tonext.byuser", "上传会员信息到NEXT")]
        public void PostHistoryVIPToNext()
        {
            var data_str = this.self.Get("data_str").Value;
            Thread thre = new Thread(() =>
            {
                try
                {
                    using (DbBase dataBase = this.self.GetDbBase())
                    {
                        DbArray array = JsonHelper.JsonToDbArray(data_str);

                        // The JSON array is sent with the member-push producer type and "id" as
                        // the key field. The request Params are passed through a JSON
                        // serialize-deserialize round trip into a CloudParamEntity.
                        ProducterHelper.SendRabbitMQ(JsonHelper.JsonToModel<CloudParamEntity>(JsonHelper.ModelToJson<CloudParamEntity>(this.self.Params)), EnumProducterType.会员信息推送NEXT, "", array, "id");
                    }
                }
                catch (Exception)
                {
                }
            });
            thre.Start();
        }
    }
}
