/*
 * Data access for member vouchers: it runs SQL through the supplied DbFactory to check, look up,
 * create, update, page and transfer voucher rows. The lookups chain together. Get_vip_ticktype
 * yields a voucher type whose id feeds Get_vip_ticket, and a parent code resolved by
 * GetTicketParentInfo identifies a voucher master. The depot and style methods rely on a #temp1
 * table that the caller must have filled in the same batch. The class holds no state, so every
 * call depends only on its arguments and the database.
 */
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace CALDEREN.NextInterface.DataAccess
{
    public class DATicket
    {

        /// <summary>
        /// 检查卷是否已用
        /// </summary>
        /// <param name="db"></param>
        /// <param name="args"></param>
        /// <param name="chkType">0检查券是否存在 1检查已使用过的券</param>
        /// <returns></returns>
        public bool ChkVipTicketSub(DbFactory db, object args, int chkType)
        {
            // args must supply both @ticket_box and @ticket_code, because a row matches when
            // either column equals its value.
            string sql = @"select 1 from [vip_ticketsub] where (ticket_box=@ticket_box or ticket_code=@ticket_code) ";
            // Any chkType other than 1 only tests whether the voucher exists. A value of 1 also
            // requires states 9 with sure 1, where null counts as 0 in both.
            if (chkType == 1)
            {
                sql += " and isnull(states,0)=9 and isnull(sure,0)=1 ";
            }

            return db.ExistsSql(sql, args);
        }

        /// <summary>
        /// 获取现金卷的券类型
        /// </summary>
        /// <param name="db"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public DbObject Get_vip_ticktype( DbFactory db, object args)
        {
            // The SQL uses no parameters, so args has no effect on the result. TOP 1 with ORDER BY
            // cr_date picks the oldest active type with this name.
            string sql = @"
                    SELECT TOP 1
                            *
                        FROM
                            vip_ticktype A
                        WHERE
                            A.[states] = 1 AND [A].[name] = '现金券'
                        ORDER BY
                            A.[cr_date] ";
            return db.QueryItem(sql, args);
        }

        /// <summary>
        /// 获取现金卷的主单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public DbObject Get_vip_ticket(DbFactory db, object args)
        {
            // args must carry @id, the voucher type id from Get_vip_ticktype. The filters keep
            // only manually generated, range-dated, member-only masters with the dedicated online
            // name. ISNULL(...,-1) keeps rows with null settings out. The oldest match wins.
            string sql = @"
                    SELECT TOP 1
                        a.id,
                        a.[code],
                        a.[ticktype_id]
                    FROM
                        [dbo].[vip_ticket] A
                        INNER JOIN [vip_ticktype] b ON a.[ticktype_id]=b.id
                    WHERE 1=1
	                     AND b.id=@id --券类型：现金券
 	                     AND A.[name] = '线上接口专用券' 
	                     AND ISNULL(A.[d_type], -1) = 1  --券生成方式 0自动 1手工
	                     AND ISNULL(A.set_type,-1)= 1 --券有效日期控制 0按天数 1按范围
	                     AND ISNULL(usetype, -1) = 0 --券使用范围 0会员 1所有人
                    ORDER BY
                        A.[cr_date]";
            return db.QueryItem(sql, args);
        }

        /// <summary>
        /// 根据prarentcode获取主单信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="parentcode"></param>
        /// <returns></returns>
        public DbObject GetTicketParentInfo(DbFactory db, string parentcode)
        {
            string sql = @"
SELECT id,ticktype_id
FROM VIP_TICKET
WHERE code=@code
";
            // Returns the master's id and ticktype_id for the given code.
            return db.QueryItem(sql, new { code = parentcode });
        }

        /// <summary>
        /// 添加卷使用的店铺
        /// </summary>
        /// <param name="db"></param>
        /// <param name="sb"></param>
        /// <param name="code"></param>
        public void AddTicketDepot(DbFactory db, StringBuilder sb, string code)
        {
            // The text is appended to the caller's builder and the whole builder is then executed.
            // That means #temp1, with a DEPOTID column, has to be created by text already in sb or
            // earlier on the same connection. Reusing the same builder for a later call runs this
            // text again. The DELETE clears every depot link for the code, so the MERGE rebuilds
            // the set only from depots in #temp1 that exist in B_DEPOT.
            sb.Append(@"
DELETE FROM VIP_TICKET_DEPOT WHERE CODE=@code;

MERGE INTO VIP_TICKET_DEPOT AA
USING(
    SELECT @code AS CODE,B.ID
    FROM #temp1 A INNER JOIN B_DEPOT B (nolock) ON A.DEPOTID=B.DEPOTID
) AS BB ON AA.CODE=BB.CODE AND AA.DEPOT_ID=BB.ID
WHEN NOT MATCHED THEN INSERT(CODE,DEPOT_ID)VALUES(BB.CODE,BB.ID);
");
            db.Execute(sb.ToString(), new { code = code });
        }

        /// <summary>
        /// 添加卷使用的款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="sb"></param>
        /// <param name="code"></param>
        public void AddTicketStyle(DbFactory db, StringBuilder sb, string code)
        {
            // Same pattern as AddTicketDepot, applied to styles. #temp1 needs a styleid column,
            // and only styles found in b_style are linked.
            sb.Append(@"
DELETE FROM VIP_TICKET_STYLE WHERE CODE=@code;

MERGE INTO VIP_TICKET_STYLE AA
USING(
    SELECT @code AS CODE,B.ID
    FROM #temp1 A INNER JOIN b_style B (nolock) ON A.styleid=B.styleid
) AS BB ON AA.CODE=BB.CODE AND AA.style_ID=BB.ID
WHEN NOT MATCHED THEN INSERT(CODE,style_ID)VALUES(BB.CODE,BB.ID);
");
            db.Execute(sb.ToString(), new { code = code });
        }

        /// <summary>
        /// 添加卷
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void add_vip_ticket(DbFactory db, object data)
        {
            // Columns and values come from the properties of data.
            db.Insert("vip_ticket", data);
        }

        /// <summary>
        /// 更新券主单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void UpdateVipTicket(DbFactory db, object data, object where)
        {
            // Only rows matching where are changed.
            db.Update("vip_ticket", data, where);
        }

        /// <summary>
        /// 添加卷单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void add_vip_ticket_sub(DbFactory db, object data)
        {
            db.Insert("vip_ticketsub", data);
        }


        /// <summary>
        /// 获取卷
        /// </summary>
        /// <param name="db"></param>
        /// <param name="args"></param>
        /// <param name="queryType">1按id查询 2按线上券号查询</param>
        /// <returns></returns>
        public DbObject Get_vip_ticket_sub(DbFactory db, object args,int queryType)
        {
            // The INNER JOIN to vip_ticktype drops sub-rows that have no matching type. The LEFT
            // JOINs leave the member, depot and sale columns null when unset. For example, states
            // 9 gives getsure_desc '已使用', and an unmapped value such as 5 gives '状态未知'.
            string sql = @"
                    SELECT
                        --A.id ,
                        --A.[code] ,
                        A.[ticket_box] AS zhx_ticket,--F100券号
                        A.ticket_code ,--线上券号
                        A.value AS sums,--面值
                        a.[states] AS getsure,--9代表已使用
                        (CASE a.[states] WHEN -1 THEN '已作废' WHEN 0 THEN '未发放' WHEN 1 THEN '已领用' WHEN 2 THEN '已发放' WHEN 8 THEN  '已回收' WHEN 9 THEN '已使用' ELSE '状态未知' end) AS getsure_desc,
                        d.[depotid] AS getdepotid,--使用店铺
                        d.s_name AS depot_name ,--店铺名称
                        CONVERT(VARCHAR(22),a.[use_date],120) AS getdate ,--使用时间
                        NULL AS getname, --目前没有
                        0 AS factsums,--目前没有
                        e.[code] AS retailid,--销售单号
                        b.[code] AS ticktype_code,--券类型
                        b.[name] AS ticktype_name,--券类型名称
                        C.[vipcode]
                    FROM
                        [dbo].[vip_ticketsub] A
                        INNER JOIN [dbo].[vip_ticktype] b ON A.[ticktype_id] = b.[id]
                        LEFT JOIN [dbo].[vip_user] C ON A.[vipuser_id] = C.id
                        LEFT JOIN [dbo].[b_depot] d ON a.[use_depot_id]=d.[id]
                        LEFT JOIN [dbo].[u_retail] e (NOLOCK) ON a.[use_retail_id]=e.id 
                    WHERE
                        1 = 1 ";
            // queryType 1 filters by @id and 2 filters by @ticket_code. Any other value adds no
            // filter, and the query then spans every sub-row.
            if (queryType == 1)
            {
                sql += "and a.id=@id ";
            }
            else if (queryType == 2)
            {
                sql += "and a.ticket_code=@ticket_code ";
            }

            return db.QueryItem(sql, args);
        }

        /// <summary>
        /// 领卷
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public int TakeVipTicket(DbFactory db, object data, object where)
        {
            // Returns the Update result for vip_ticketsub rows matching where.
            return db.Update("vip_ticketsub",data,where);
        }

        /// <summary>
        /// 分页查询代金券（按照发放时间查询）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbPageTable SelVipDiscTicketByPage(DbFactory db, DbPageTable pt, DbObject p)
        {
            // p must provide @vip_id, and only vouchers whose type has dtype 2 are listed.
            // tickState is 1 when sure is 1. Otherwise it is 0 when today's date falls between
            // begdate and enddate inclusive, and 2 if not. For example, sure 0 with a range of day
            // 1 to day 10, checked on day 15, gives 2.
            string sql = @"
            SELECT
                    a.id AS TicketNO ,
                    a.states ,
                    a.ticket_box AS TicketID ,
                    --CAST(a.ticket_code AS VARCHAR(100)) AS ticketid ,
                    b.name AS ticket_name ,
                    a.value AS sums,
            	    convert(varchar(23), b.cr_date, 120) as selldate,
					(CASE a.sure WHEN 1 THEN 1 ELSE 
			                    (CASE WHEN CAST(GETDATE() AS DATE) BETWEEN cast(a.begdate as date) AND cast(a.enddate as date) THEN 0 ELSE 2 END) END) AS tickState,
					(CASE a.sure WHEN 1 THEN '已使用' ELSE 
									 (CASE WHEN CAST(GETDATE()  AS DATE) BETWEEN cast(a.begdate as date) AND cast(a.enddate as date) THEN '未使用' ELSE '已过期' END) END) AS tickStateDesc,
            	    convert(varchar(10), b.begdate, 120) as begdate,
            	    convert(varchar(10), b.enddate, 120) as enddate,
            	    --a.use_depot_id AS getdepotid,
            	    d.depotid AS getdepotid,
            	    convert(varchar(23), a.use_date, 120) AS getdate,
            	    --a.use_retail_id AS retailid,
            	    e.code AS retailid,
            	    ISNULL(b.comment,'') AS comment
            FROM  dbo.view_vip_ticketsub a
                    INNER JOIN dbo.view_vip_ticket b ON a.code = b.id
                    INNER JOIN dbo.view_vip_ticktype c ON b.ticktype_id = c.id
            	    LEFT JOIN dbo.view_b_depot d ON a.use_depot_id=d.id
            	    LEFT JOIN dbo.view_u_retail e ON a.use_retail_id=e.id
            WHERE A.vipuser_id=@vip_id 
                  and isnull(c.dtype,0)=2 
            ";
            // The filter repeats the same CASE expression, since the SELECT alias can't be used in
            // WHERE. A tickState of 0 or less adds no filter, so all states are listed.
            if (p.GetInt32("tickState") > 0)
            {
                sql += " and (CASE a.sure WHEN 1 THEN 1 ELSE " +
                       "                    (CASE WHEN CAST(GETDATE() AS DATE) BETWEEN cast(a.begdate as date) AND cast(a.enddate as date) THEN 0 ELSE 2 END) END)=@tickState ";
            }
            pt.Sql = sql;
            // Sets the paging order to descending selldate, which is the master's cr_date.
            pt.PrimaryKey = @" selldate desc ";
            return db.PageQuery(pt, p);
        }

        /// <summary>
        /// 赠送代金券
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public int GiftGivingVipTicket(DbFactory db, object data)
        {
            // Moves an unused voucher (sure 0 or null) to @vip_id. cr_name records the previous
            // holder, because the SET expressions read values from before the update. A null
            // previous holder is written as '无'.
            string SQL = @"UPDATE vip_ticketsub SET vipuser_id=@vip_id,cr_name='由'+ISNULL(CONVERT(VARCHAR(30),vipuser_id),'无')+'转赠' WHERE ticket_code=@ticket_code and isnull(sure,0)=0 ";
            // Returns the result of Execute. Whether it counts rows depends on DbFactory, so a
            // ticket_code that is already used or absent leaves nothing changed.
            return db.Execute(SQL, data);
        }
    }
}
