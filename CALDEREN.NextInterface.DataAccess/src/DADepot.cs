/*
 * Reads store (depot) rows from b_depot in three ways: a paged list, a lookup by code or name, and
 * a lookup by name alone. query builds its SQL in a StringBuilder and appends each optional filter
 * only when its parameter is present and non-empty. It then gives the text and a key column list
 * to PageQuery with an anonymous parameter object. The two lookups each run one fixed statement
 * through QueryItem. No state is kept between calls, and the caller passes the DbFactory each
 * time.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;


namespace CALDEREN.NextInterface.DataAccess
{
    public class DADepot
    {

        /// <summary>
        /// 查询所有门店
        /// </summary>
        public DbPageTable query(DbFactory db, DbPageTable pt, DbObject p)
        {
            StringBuilder sb = new StringBuilder();
            // Only rows whose states is 1 are listed, with null read as 0. The inner join drops
            // any depot whose d_type has no row in view_dptype. The 1=1 lets every appended clause
            // start with "and".
            sb.AppendLine(@"SELECT
                                A.depotid ,
                                A.[s_name] AS d_name ,
                                A.[d_type] AS m_type ,
                                B.[typename] AS typename ,
                                A.st_province AS province,
                                A.st_city AS city,
                                A.st_district AS district,
                                A.st_add AS addmsg ,
                                --A.[areaid] AS area ,
                                A.st_area AS area ,
                                A.st_lx_name AS contacts ,
                                a.st_sup_area as mayor,
                                ISNULL(a.st_phone,a.st_tel) AS mobile ,
                                CONVERT(INT, ISNULL(states, 0)) AS freeze,
                                CAST([A].[updatetime] AS BIGINT) AS tsp
                            FROM
                                [dbo].[b_depot] A
                                INNER JOIN [dbo].[view_dptype] B ON A.[d_type] = B.[d_type]
                            where 1=1 
                                and ISNULL([states], 0)=1 
                            ");

            if (p.ContainsKey("Is_Mall") && !string.IsNullOrEmpty(p.GetString("Is_Mall")))
            {
                // When @Is_Mall is 0 or more, ec_next_set (null read as 0) must equal it. A
                // negative value is compared with itself, so every row passes. For example,
                // Is_Mall=1 keeps only rows with ec_next_set 1, while Is_Mall=-1 keeps all rows.
                sb.AppendLine(" and (case when @Is_Mall>=0 then isnull(A.ec_next_set,0) else @Is_Mall end)=@Is_Mall ");
            }
            if (p.ContainsKey("tsp") && !string.IsNullOrEmpty(p.GetString("tsp")))
            {
                // When @tsp is above 0, a row passes only if updatetime as BIGINT is at least tsp.
                // When tsp is 0 or less, the left side is 0 and 0>=tsp holds, so no row is
                // dropped.
                sb.AppendLine(" and (case when @tsp>0 then CAST([A].[updatetime] AS BIGINT) else 0 end)>=@tsp ");
            }
            pt.Sql = sb.ToString();
            // The key columns are given by their output aliases, m_type and depotid, not by the
            // table column names.
            pt.PrimaryKey = " m_type,depotid ";
            // Both values are always passed, even when their clause was not appended; the SQL then
            // does not use them.
            return db.PageQuery(pt, new
            {
                Is_Mall = p.GetValue("Is_Mall"),
                tsp = p.GetInt64("tsp")
            });
        }

        /// <summary>
        /// 获取门店信息
        /// </summary>
        /// <param name="db">实例化的数据库类</param>
        /// <param name="p">参数集合</param>
        /// <returns>门店信息</returns>
        public DbObject getDepotInfo(DbFactory db, DbObject p)
        {
            // The one value given under "depotid" is matched against both the code and s_name, so
            // a caller may pass either. The left join keeps depots with no type row, and their
            // typename comes back null.
            string sql = @"SELECT
                                    a.id ,
                                    a.depotid ,
                                    a.parentid,
                                    a.merchant_id,
                                    a.s_name as depotname,
                                    a.s_name,
                                    a.d_type as m_type,
                                    b.typename,
                                    A.st_area AS area,
                                    a.st_sup_area as mayor
                                FROM
                                    [dbo].[b_depot] A LEFT join view_dptype b on a.d_type=b.d_type
                                WHERE (A.[depotid]=@vipwhere OR A.[s_name]=@vipwhere) ";

            return db.QueryItem(sql, new
            {
                vipwhere = p.GetString("depotid")
            });

        }

        public DbObject getDepotByName(DbFactory db,object args)
        {
            // TOP 1 returns at most one row even when several depots share a name; args must
            // supply s_name.
            string sql = @"SELECT  TOP 1
                                    id ,
                                    depotid ,
                                    parentid,
                                    merchant_id,
                                    s_name
                                FROM
                                    [dbo].[b_depot] A
                                WHERE A.[s_name]=@s_name ";

            return db.QueryItem(sql, args);
        }

    }
}
