/*
 * Data access for a membership subsystem: each method builds a SQL Server statement and hands it
 * to the caller's DbFactory through Query, QueryItem, ExistsSql, Execute, Insert or PageQuery. The
 * class keeps no state, so the connection and any transaction belong to whoever passes the
 * DbFactory in. Parameter objects, whether passed through or built inline as anonymous objects,
 * supply the values for the @names used in the SQL. The paged history methods write their SQL and
 * ordering into the caller's DbPageTable before calling PageQuery. Each history method filters
 * either by a date range or by one member, depending on whether both dates were given.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace CALDEREN.NextInterface.DataAccess
{
    /// <summary>
    /// Stateless and without fields; every method takes the DbFactory to use, so one instance can
    /// serve any number of calls.
    /// </summary>
    public class DAVip
    {
        /// <summary>
        /// 查询会员类型
        /// </summary>
        public DbArray GetVipTypeList(DbFactory db, DbObject p)
        {
            // Only types whose states is 1 are returned, and a NULL states counts as 0 and is
            // excluded; a NULL multiplier column comes back as 1, so a type with p1004 unset
            // reports VipCentum 1; rows are ordered by code.
            string sql = @"SELECT
                                code AS viptypeid ,
                                name AS viptypename ,
                                ISNULL(p1004, 1) AS VipCentum ,--正常积分倍数
                                ISNULL(p1017, 1) AS DayCentum ,--日积分倍数
                                ISNULL(p1019, 1) AS WeekCentum ,--周积分倍数
                                ISNULL(p1021, 1) AS MonthCentum --月积分倍数
                            FROM
                                [dbo].[vip_type] A
                            WHERE
                                1 = 1 AND ISNULL(A.[states], 0) = 1
                            ORDER BY A.[code]  ";
            // The statement has no parameters, so none are passed.
            return db.Query(sql);
        }

        /// <summary>
        /// 查询会员是否存在
        /// </summary>
        public Boolean GetVipUser(DbFactory db, Object args)
        {
            // True when any member row matches either value, so a mobile number equal to another
            // member's vipcode also counts as a match; args must expose both vipcode and mobtel.
            return db.ExistsSql("select 1 from vip_user where (vipcode=@vipcode or mobtel=@mobtel) ", args);
        }

        public Boolean GetVipCard(DbFactory db, Object args)
        {
            // The card's code column is compared with the mobtel parameter, so args must carry
            // mobtel and the card code is expected to hold that value.
            return db.ExistsSql("select 1 from vip_cardvip where code=@mobtel", args);
        }

        /// <summary>
        /// 根据会员类型code获取会员类型信息
        /// </summary>
        public DbObject GetVipType(DbFactory db, Object args)
        {
            // Looks a type up by its code and returns every column of the matching row through
            // QueryItem.
            string sql = "select * from vip_type where code=@code";
            return db.QueryItem(sql, args);
        }

        /// <summary>
        /// 获取推荐会员
        /// </summary>
        public DbObject GetExpVipUser(DbFactory db, Object args)
        {
            // The inner join to vip_cardvip and the non-empty viptype_id test keep out members
            // without a typed card; the three left joins keep the member even with no employee or
            // depot, where depotid comes back NULL but emp_depotid is turned into an empty string.
            string sql = @"SELECT
                            a.[id] ,
                            b.[viptype_id],
                            D.depotid,
                            ISNULL(E.depotid,'') AS emp_depotid
                        FROM
                            dbo.vip_user a
                            INNER JOIN dbo.vip_cardvip b ON a.vipcard_id = b.id
                            LEFT JOIN  B_EMPLOYE C ON A.employe_id=C.ID
                            LEFT JOIN B_DEPOT D ON A.DEPOT_ID=D.ID
                            LEFT JOIN B_DEPOT E ON C.DEPOT_ID=E.ID

                        WHERE 1=1
                            AND ISNULL(B.viptype_id,'') !=''
                            AND ( a.vipcode = @vipcode OR a.mobtel = @mobtel ) ";
            // If several members match by vipcode or mobtel, which row comes back is left to
            // QueryItem.
            return db.QueryItem(sql, args);
        }

        /// <summary>
        /// 会员入库
        /// </summary>
        public void adduser(DbFactory db, Object data)
        {
            // The member row and the card row written by addcard are linked both ways: queries
            // here join vip_user.vipcard_id to vip_cardvip.id and update cards by
            // vip_cardvip.vipuser_id.
            db.Insert("vip_user", data);
        }

        /// <summary>
        /// 会员卡入库
        /// </summary>
        public void addcard(DbFactory db, Object data)
        {
            // See adduser; data supplies the card row, including the viptype_id the member lookups
            // require to be non-empty.
            db.Insert("vip_cardvip", data);
        }


        /// <summary>
        /// 获取会员档案信息
        /// </summary>
        public DbObject GetAddVipUser(DbFactory db, string id)
        {
            // Every join is a LEFT JOIN and there is no states filter, so any existing member id
            // yields a row, with NULLs where card, type, depot, employee, referrer or account are
            // absent; style 120 into VARCHAR(10) keeps just the yyyy-mm-dd part, while VARCHAR(22)
            // keeps the time as well; tsp is updatetime cast to BIGINT, the same value query
            // compares with @tsp; the column list matches query.
            string sql = @"SELECT
                                a.id ,--线下会员唯一ID
                                a.code AS vipid,
                                a.vipcode ,
                                a.mobtel ,
                                a.name AS vipname,
                                c.code AS viptypeid,--卡类型
                                c.name AS viptype_name ,--卡类型名称
                                a.st_sex AS vipsex,
                                CONVERT(VARCHAR(10),a.st_birthday,120) AS vipbirth,
                                d.depotid ,--店铺
                                d.s_name AS depot_name ,--店铺名称
                                a.[st_lx_email] AS vipemail,
                                NULL AS country,--目前没有
                                NULL AS city,--目前没有
                                a.st_address AS vipadd,--地址
                                a.[comment],
                                e.[code] AS tz_id, --所属导购
                                e.name AS tz_name ,--导购名称
                                g.[centum] AS vipcentum,--会员积分
                                0 AS vipsums,--原F22的会员充值金额，F100分成2部分：充值和赠送
                                g.[sssums] AS vip_sssums,--会员的实际消费金额
                                --0 AS vip_balance,--会员充值金额
                                --0 AS vip_waysums,--会员赠送金额
                                g.[balance] AS vip_balance,--会员充值金额
                                g.[waysums] AS vip_waysums,--会员赠送金额
                                f.vipcode AS expvip_code ,--推荐会员
                                f.[name] AS	exp_vipname,--推荐会员名称	
                                CONVERT(VARCHAR(22),a.cr_date,120) AS crdate,
                                NULL AS vipemit,--目前没有
                                CAST([A].[updatetime] AS BIGINT) AS tsp
                            FROM
                                dbo.vip_user a
                                LEFT JOIN dbo.vip_cardvip b ON a.vipcard_id = b.id
                                LEFT JOIN dbo.vip_type c ON b.viptype_id = c.id
                                LEFT JOIN dbo.b_depot d ON a.depot_id = d.id
                                LEFT JOIN dbo.b_employe e ON a.employe_id = e.id
                                LEFT JOIN vip_user f ON a.expvip_id = f.id
                                LEFT JOIN [dbo].[vip_account] g ON a.[id]=g.[vipuser_id]
                            WHERE a.id=@id ";
            // The id is passed as a string and bound to @id.
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// 编辑会员信息
        /// </summary>
        public int edituser(DbFactory db, Object archive)
        {
            // Each CASE overwrites a column only when its parameter is a non-empty string; an
            // empty string keeps the stored value, and a NULL makes both comparisons unknown under
            // default ANSI_NULLS, so it also keeps the stored value. update_name and update_date
            // are always written, and depot_id is not part of the update. archive must provide a
            // value for every @name here, passing an empty string for fields the caller does not
            // want to change.
            string sql = @"update vip_user set
                                            mobtel =(CASE WHEN (@mobtel !='' OR @mobtel !=NULL) THEN @mobtel  ELSE mobtel END), 
                                            name=(CASE WHEN (@name !='' OR @name !=NULL) THEN @name  ELSE name END), 
                                            --depot_id =(CASE WHEN (@depot_id !='' OR @depot_id !=NULL) THEN @depot_id  ELSE depot_id END), 
                                            employe_id =(CASE WHEN (@employe_id !='' OR @employe_id !=NULL) THEN @employe_id  ELSE employe_id END), 
                                            expvip_id =(CASE WHEN (@expvip_id !='' OR @expvip_id !=NULL) THEN @expvip_id  ELSE expvip_id END), 
                                            st_sex =(CASE WHEN (@st_sex !='' OR @st_sex !=NULL) THEN @st_sex  ELSE st_sex END), 

                                            st_weixin =(CASE WHEN (@st_weixin !='' OR @st_weixin !=NULL) THEN @st_weixin  ELSE st_weixin END), 
                                            st_lx_qq =(CASE WHEN (@st_lx_qq !='' OR @st_lx_qq !=NULL) THEN @st_lx_qq  ELSE st_lx_qq END), 
                                            st_profession =(CASE WHEN (@st_profession !='' OR @st_profession !=NULL) THEN @st_profession  ELSE st_profession END), 
                                            st_lx_email =(CASE WHEN (@st_lx_email !='' OR @st_lx_email !=NULL) THEN @st_lx_email  ELSE st_lx_email END), 
                                            st_idencard =(CASE WHEN (@st_idencard !='' OR @st_idencard !=NULL) THEN @st_idencard  ELSE st_idencard END), 

                                            st_address =(CASE WHEN (@st_address !='' OR @st_address !=NULL) THEN @st_address  ELSE st_address END), 
                                            st_birth_year =(CASE WHEN (@st_birth_year !='' OR @st_birth_year !=NULL) THEN @st_birth_year  ELSE st_birth_year END), 
                                            st_birth_month =(CASE WHEN (@st_birth_month !='' OR @st_birth_month !=NULL) THEN @st_birth_month  ELSE st_birth_month END), 
                                            st_birth_day =(CASE WHEN (@st_birth_day !='' OR @st_birth_day !=NULL) THEN @st_birth_day  ELSE st_birth_day END), 
                                            st_birthday =(CASE WHEN (@st_birthday !='' OR @st_birthday !=NULL) THEN @st_birthday  ELSE st_birthday END), 


                                            st_byconcern =(CASE WHEN (@st_byconcern !='' OR @st_byconcern !=NULL) THEN @st_byconcern  ELSE st_byconcern END), 
                                            st_concernname =(CASE WHEN (@st_concernname !='' OR @st_concernname !=NULL) THEN @st_concernname  ELSE st_concernname END), 
                                            st_first_invitename =(CASE WHEN (@st_first_invitename !='' OR @st_first_invitename !=NULL) THEN @st_first_invitename  ELSE st_first_invitename END), 
                                            st_first_invitemobtel =(CASE WHEN (@st_first_invitemobtel !='' OR @st_first_invitemobtel !=NULL) THEN @st_first_invitemobtel  ELSE st_first_invitemobtel END), 
                                            st_second_invitename =(CASE WHEN (@st_second_invitename !='' OR @st_second_invitename !=NULL) THEN @st_second_invitename  ELSE st_second_invitename END), 
                                            st_second_invitemobtel =(CASE WHEN (@st_second_invitemobtel !='' OR @st_second_invitemobtel !=NULL) THEN @st_second_invitemobtel  ELSE st_second_invitemobtel END), 
                                            st_chargename =(CASE WHEN (@st_chargename !='' OR @st_chargename !=NULL) THEN @st_chargename  ELSE st_chargename END), 
                                            st_changemobtel =(CASE WHEN (@st_changemobtel !='' OR @st_changemobtel !=NULL) THEN @st_changemobtel  ELSE st_changemobtel END), 


                                            image_url =(CASE WHEN (@image_url !='' OR @image_url !=NULL) THEN @image_url  ELSE image_url END), 
                                            update_name =@update_name, 
                                            update_date =@update_date

                            where id=@id ";
            // The value from Execute is returned unchanged.
            return db.Execute(sql, archive);
        }

        /// <summary>
        /// 修改会员类型
        /// </summary>
        public int edit_vip_user_typeid(DbFactory db, Object archive)
        {
            // The member row is matched by id and its card by vipuser_id, so both get the same
            // viptype_id; the card also receives p1001 to p1004. BEGIN and END only group the two
            // statements and start no transaction, so rollback of the first after a failed second
            // depends on how the caller's DbFactory runs them.
            string sql = @"begin
                                update vip_user set viptype_id=@viptype_id,update_name =@update_name,update_date =@update_date where id=@id;
                                update vip_cardvip set  viptype_id=@viptype_id,p1001=@p1001,p1002=@p1002,p1003=@p1003,p1004=@p1004,update_name=@update_name,update_date=@update_date where vipuser_id=@id; 
                           end";
            return db.Execute(sql, archive);
        }

        /// <summary>
        /// 查询会员档案信息（update_time）
        /// </summary>
        public DbPageTable query(DbFactory db, DbPageTable pt, DbObject p)
        {
            // Same columns as GetAddVipUser, but only members with states 1, and the test on
            // B.viptype_id drops members whose card is missing or untyped, which makes the left
            // join to the card act as an inner join.
            string sql = @"SELECT
                                a.id ,--线下会员唯一ID
                                a.code AS vipid,
                                a.vipcode ,
                                a.mobtel ,
                                a.name AS vipname,
                                c.code AS viptypeid,--卡类型
                                c.name AS viptype_name ,--卡类型名称
                                a.st_sex AS vipsex,
                                CONVERT(VARCHAR(10),a.st_birthday,120) AS vipbirth,
                                d.depotid ,--店铺
                                d.s_name AS depot_name ,--店铺名称
                                a.[st_lx_email] AS vipemail,
                                NULL AS country,--目前没有
                                NULL AS city,--目前没有
                                a.st_address AS vipadd,--地址
                                a.[comment],
                                e.[code] AS tz_id, --所属导购
                                e.name AS tz_name ,--导购名称
                                g.[centum] AS vipcentum,--会员积分
                                0 AS vipsums,--原F22的会员充值金额，F100分成2部分：充值和赠送
                                g.[sssums] AS vip_sssums,--会员的实际消费金额
                                --0 AS vip_balance,--会员充值金额
                                --0 AS vip_waysums,--会员赠送金额
                                g.[balance] AS vip_balance,--会员充值金额
                                g.[waysums] AS vip_waysums,--会员赠送金额
                                f.vipcode AS expvip_code ,--推荐会员
                                f.[name] AS	exp_vipname,--推荐会员名称	
                                CONVERT(VARCHAR(22),a.cr_date,120) AS crdate,
                                NULL AS vipemit,--目前没有
                                CAST([A].[updatetime] AS BIGINT) AS tsp
                            FROM
                                dbo.vip_user a
                                LEFT JOIN dbo.vip_cardvip b ON a.vipcard_id = b.id
                                LEFT JOIN dbo.vip_type c ON b.viptype_id = c.id
                                LEFT JOIN dbo.b_depot d ON a.depot_id = d.id
                                LEFT JOIN dbo.b_employe e ON a.employe_id = e.id
                                LEFT JOIN vip_user f ON a.expvip_id = f.id
                                LEFT JOIN [dbo].[vip_account] g ON a.[id]=g.[vipuser_id]
                            WHERE a.states=1 AND ISNULL(B.viptype_id,'') !='' ";
            // The timestamp filter is added only when p holds a non-empty tsp. Inside it, a
            // positive @tsp keeps rows whose BIGINT updatetime is at least @tsp, while zero or a
            // negative value compares 0 with @tsp, which is true for every row: tsp 0 returns all
            // members, tsp 500 returns those with updatetime 500 or more.
            if (p.ContainsKey("tsp") && !String.IsNullOrEmpty(p.GetString("tsp")))
            {
                sql += " and (case when @tsp>0 then CAST([A].[updatetime] AS BIGINT) else 0 end)>=@tsp ";
            }


            pt.Sql = sql;
            // Pages are keyed on vipcode.
            pt.PrimaryKey = " vipcode ";

            // tsp is bound even when the filter was not appended; the statement then does not
            // reference it.
            return db.PageQuery(pt, new { tsp = p.GetInt64("tsp") });
        }


        //------------------------------------[会员积分]--------------------------------
        /// <summary>
        /// 会员积分查询
        /// </summary>
        public DbPageTable SelVipCentumByPageCode(DbFactory db, DbPageTable pt, String id, String beg_date, String end_date)
        {
            // Keeps only point records of formtype 0, 1 or 2 with a non-zero centum. For formtype
            // 0, bill_id points to a retail bill; for 1 and 2 it points to a points-adjustment
            // bill, and jfid and comment come from whichever bill applies. Records whose retail
            // bill has d_type 11 are dropped, and so are adjustments whose selltype marks them as
            // coming through this interface.
            string sql = @"SELECT
	                            CONVERT(VARCHAR(22),a.[sure_date],120) AS sure_date,
	                            A.[formtype],
	                            (CASE a.formtype when 0 then '销售业务'
		                            when 1 then '积分调整'
		                            when 2 then '积分抵扣'
		                            when 10 then '会员储值-充值'
		                            when 11 then '会员储值-反充值'
		                            when 12 then '会员储值-使用'
		                            else '其它' END
	                            ) as formtype_name,
                                b.vipcode,
	                            A.[centum],
	                            (CASE WHEN a.formtype=0 THEN (SELECT code FROM u_retail t1 (NOLOCK) WHERE t1.id=a.bill_id)
		                              ELSE (SELECT code FROM dbo.vip_jfchange t2 WHERE t2.id=a.bill_id) 
	                            END) AS jfid,
                                (CASE WHEN a.formtype=0 THEN (SELECT comment FROM u_retail t1 (NOLOCK) WHERE t1.id=a.bill_id)
                                      ELSE (SELECT comment FROM dbo.vip_jfchange t2 WHERE t2.id=a.bill_id) 
                                END) AS comment
                            from [vip_account_records] a(NOLOCK) INNER JOIN vip_user b on a.vipuser_id=b.id
                            where 
                            1=1
                            AND a.formtype in(0,1,2) 
                            AND ISNULL(A.[centum],0)<>0  
                            AND NOT EXISTS(SELECT TOP 1 1 FROM U_RETAIL D (NOLOCK) WHERE A.bill_id=D.id AND ISNULL(D.d_type,0)=11)
                            AND NOT EXISTS(SELECT TOP 1 1 FROM vip_jfchange c (NOLOCK) WHERE a.bill_id=c.id AND c.selltype='next接口')  --线上调用线下调整的不再回传
                            ";
            // The date range replaces the member filter, so with both dates every member's records
            // in the range are returned; if either date is missing, the query filters by member id
            // alone. sure_date is compared as yyyy-mm-dd text, so both bounds are inclusive whole
            // days and must be passed in that format.
            if (!string.IsNullOrEmpty(beg_date) && !string.IsNullOrEmpty(end_date))
            {
                sql += @"
  AND CONVERT(VARCHAR(10),a.[sure_date],120)>=@beg_date
  AND CONVERT(VARCHAR(10),a.[sure_date],120)<=@end_date
";
            }
            else
            {
                // The leading line break starts the clause on its own line, clear of the SQL line
                // comment that ends the base query.
                sql += " \r\nAND a.vipuser_id=@id";
            }

            pt.Sql = sql;
            // The ordering expression lists the newest records first.
            pt.PrimaryKey = " sure_date desc ";

            // All three values are always bound so either branch finds the parameters it uses.
            return db.PageQuery(pt, new { id, beg_date, end_date });
        }

        /// <summary>
        /// 获取销售明细
        /// </summary>
        public DbArray QueryRetailSubs(DbFactory db, String code)
        {
            // u_retailsub.code holds the retail bill's id, not its code; the bill is selected by
            // its code, and because the joins are LEFT JOINs a bill with no lines still yields one
            // row with NULL item fields.
            String sql = @"
SELECT
c.clothingid,d.styleid,e.colorid,f.sizeid,b.s_price,b.nums
FROM
dbo.u_retail a (nolock)
LEFT JOIN u_retailsub b (nolock) ON a.id=b.code
LEFT JOIN b_clothing c (nolock) ON b.clothing_id=c.id
LEFT JOIN b_style d (nolock) on c.style_id=d.id
LEFT JOIN b_color e (nolock) on c.color_id=e.id
LEFT JOIN b_size f (nolock) on c.size_id=f.id
WHERE a.code=@code
";
            return db.Query(sql, new { code });
        }

        /// <summary>
        /// 会员消费查询
        /// </summary>
        public DbPageTable SelVipRetailByPageCode(DbFactory db, DbPageTable pt, String vipcode, String beg_date, String end_date)
        {
            // One row per confirmed bill (sure above 0, d_type not 11), grouped so line quantities
            // and amounts are summed: lines of 2 at 50 and 1 at 30 give nums 3 and spsums 130;
            // fcalcsums sums fcalcprice times nums the same way. A bill without lines gets NULL
            // sums from the left join.
            string sql = @"SELECT
                                CONVERT(VARCHAR(22),B.sure_date,120) AS sure_date ,
                                b.code AS retailid,
                                --b.znums ,
                                --b.spsums,
                                a.vipcode,
                                SUM(D.[nums]) as nums,
                                SUM(D.[s_price]*D.[nums]) as spsums,
                                SUM(D.[fcalcprice]*D.[nums]) as fcalcsums,
                                c.depotid ,
                                c.s_name AS depot_name
                            FROM
                                dbo.vip_user a
                                INNER JOIN dbo.u_retail b (NOLOCK) ON a.id = b.vipuser_id
                                INNER JOIN dbo.b_depot c ON b.depot_id = c.id
                                LEFT JOIN [dbo].[u_retailsub] d (NOLOCK) ON b.id=d.[code]
                                LEFT JOIN [dbo].[b_clothing] E ON D.[clothing_id]=E.[id]
                            WHERE ISNULL(b.sure,0) > 0 AND ISNULL(b.d_type,0)!=11
	                            ";
            // With both dates given, every member's bills in the range are returned; otherwise
            // vipcode is matched against either the member code or the mobile number.
            if (!string.IsNullOrEmpty(beg_date) && !string.IsNullOrEmpty(end_date))
            {
                sql += @"
  AND CONVERT(VARCHAR(10),b.[sure_date],120)>=@beg_date
  AND CONVERT(VARCHAR(10),b.[sure_date],120)<=@end_date
";
            }
            else
            {
                sql += @"
  AND (a.vipcode=@vipcode OR a.mobtel=@vipcode)
";
            }
            // GROUP BY has to come after whichever filter was appended, so it is added last.
            sql += @"
  GROUP BY b.sure_date,b.code,a.vipcode,c.depotid,c.s_name
";


            pt.Sql = sql;
            // The newest bills come first.
            pt.PrimaryKey = " sure_date desc ";

            return db.PageQuery(pt, new { vipcode = vipcode, beg_date, end_date });
        }

        //------------------------[会员储值]----------------------

        /// <summary>
        /// 会员储值查询
        /// </summary>
        public DbPageTable SelVipBalanceByPage(DbFactory db, DbPageTable pt, String vipcode, String beg_date, String end_date)
        {
            // Keeps stored-value records of formtype 10, 11 or 12 with a non-zero balance, so a
            // record that only changes waysums is left out. Both amounts are rendered as text with
            // two decimals. The depot is taken from the member's home depot, not from the record.
            // bill_code comes from the retail bill for usage (12) and from the stored-value bill
            // otherwise. Records tied to a d_type 11 retail bill or to a stored-value bill sold
            // online are excluded.
            string sql = @"SELECT  
	                            CONVERT(VARCHAR(22),B.[sure_date],120) AS sure_date,
	                            (CASE b.formtype
			                              WHEN 10 THEN '充值'
			                              WHEN 11 THEN '反充值'
			                              WHEN 12 THEN '消费'
	                            END) AS sure_type ,
                                a.vipcode,
	                            C.[depotid],
                                c.s_name AS depot_name ,
	                            (CASE WHEN b.balance > 0 THEN CAST(Convert(decimal(18,2),b.balance) AS VARCHAR(50))
                                     ELSE CAST(Convert(decimal(18,2),b.balance) AS VARCHAR(50))  END 
                                 ) AS balance ,
                                 (CASE WHEN b.waysums > 0 THEN CAST(Convert(decimal(18,2),b.waysums) AS VARCHAR(50))
                                     ELSE CAST(Convert(decimal(18,2),b.waysums) AS VARCHAR(50)) END
                                  ) AS waysums,
                                 (CASE WHEN b.formtype=12 THEN (SELECT code FROM u_retail t1 (NOLOCK) WHERE t1.id=B.bill_id)
			                              ELSE (SELECT code FROM dbo.vip_balance t2 WHERE t2.id=B.bill_id) 
		                            END) AS bill_code 
                            FROM    dbo.vip_user a
                                    INNER JOIN dbo.vip_account_records b(NOLOCK) ON a.id = b.vipuser_id
                                    INNER JOIN dbo.b_depot c ON c.id = a.depot_id
                            WHERE 1=1
                                AND b.formtype in(10,11,12) 
                                AND ISNULL(b.[balance],0)<>0  
                                AND NOT EXISTS (SELECT TOP 1 1 FROM U_RETAIL D (NOLOCK) WHERE B.bill_id=D.id AND ISNULL(D.d_type,0)=11)
	                            AND NOT EXISTS (SELECT TOP 1 1 FROM vip_balance D (NOLOCK) WHERE B.bill_id=D.id AND D.selltype='线上充值') ";

            // As in the other history queries, both dates switch to a range over all members, and
            // otherwise vipcode is matched against either the member code or the mobile number.
            if (!string.IsNullOrEmpty(beg_date) &&
            !string.IsNullOrEmpty(end_date))
            {
                sql += @"
  AND CONVERT(VARCHAR(10),b.[sure_date],120)>=@beg_date
  AND CONVERT(VARCHAR(10),b.[sure_date],120)<=@end_date
";
            }
            else
            {
                sql += @"
  AND (a.vipcode=@vipcode OR a.mobtel=@vipcode)
";
            }


            pt.Sql = sql;
            pt.PrimaryKey = " sure_date desc ";

            // All three values are bound so whichever branch was taken finds its parameters.
            return db.PageQuery(pt, new { vipcode, beg_date, end_date });
        }

        public void VipBalanceAdd(DbFactory db, Object data)
        {
            // Writes a stored-value bill header; GetVipBalance reads these rows back by id.
            db.Insert("vip_balance", data);
        }

        public void VipBalanceAddSub(DbFactory db, Object data)
        {
            // Writes a detail row for a stored-value bill into vip_balancesub.
            db.Insert("vip_balancesub", data);
        }

        public DbObject GetDepotInfo(DbFactory db, String depotid)
        {
            // An empty depotid returns an empty DbObject without querying, so callers get an empty
            // result rather than a lookup.
            if (String.IsNullOrEmpty(depotid))
            {
                return new DbObject();
            }
            // Turns the external depotid into the internal id, which is the value the other tables
            // join on.
            String sql = "SELECT id FROM B_DEPOT WHERE depotid=@depotid";
            return db.QueryItem(sql, new { depotid });
        }

        /// <summary>
        /// 获取销售员
        /// </summary>
        public DbObject GetEmpInfo(DbFactory db, String code)
        {
            // An empty code returns an empty DbObject without querying the database.
            if (String.IsNullOrEmpty(code))
            {
                return new DbObject();
            }
            // Returns both the internal employee id and the employee's depot_id.
            String sql = "SELECT id,depot_id FROM B_EMPLOYE WHERE CODE=@code";
            return db.QueryItem(sql, new { code });
        }

        /// <summary>
        /// 获取储值
        /// </summary>
        public DbObject GetVipBalance(DbFactory db, Object data)
        {
            // The inner join to b_depot means a stored-value bill whose depot_id has no depot row
            // returns nothing; data must expose id, and set_date comes back with date and time.
            string sql = @"SELECT
                            A.code ,
                            CONVERT(VARCHAR(22),a.set_date,120) AS set_date,
                            A.set_text ,
                            A.[comment] ,
                            [selltype] ,
                            B.[depotid] ,
                            B.[s_name] AS depot_name,
                            A.[zsums] ,
                            A.[wsums]
                        FROM
                            [vip_balance] A
                            INNER JOIN [dbo].[b_depot] B ON A.[depot_id] = B.[id]
                        WHERE 1=1
                            AND A.[id]=@id    
                            ";
            return db.QueryItem(sql, data);
        }

        /// <summary>
        /// 会员积分调整入库
        /// </summary>
        public void addJfChange(DbFactory db, Object data)
        {
            // Writes a points-adjustment header; the points history resolves jfid and comment from
            // this table for formtypes 1 and 2.
            db.Insert("vip_jfchange", data);
        }

        public void addJfChangeSub(DbFactory db, Object data)
        {
            // Writes a points-adjustment detail row into vip_jfchangesub.
            db.Insert("vip_jfchangesub", data);
        }

        /// <summary>
        /// 查询会员流水号是否存在
        /// </summary>
        public Boolean GetVipJfChange(DbFactory db, Object args)
        {
            // True when any adjustment already carries this set_text; args must expose set_text.
            return db.ExistsSql("select 1 from vip_jfchange where set_text=@set_text ", args);
        }
    }
}
