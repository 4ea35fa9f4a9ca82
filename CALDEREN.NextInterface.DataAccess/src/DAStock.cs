/*
 * Reads stock per SKU from view_b_stock joined to b_clothing, B_depot and b_style. V_stock_type
 * picks which quantity is summed: 0 sums k_num and any other value sums p_num, and either total is
 * returned under the name k_num. Three of the four queries count only depots with ec_next_set 1
 * and ec_vs_scale above 0, and only styles with ec_next_set 1; the single-SKU lookup has these
 * tests commented out. Each method starts from a fixed SQL text, appends a depot filter when
 * depotid is present and non-empty, and groups by SKU, or by SKU and depot in SkuStockInDepotList.
 * query passes its SQL to PageQuery together with an optional change-since filter on tsp.
 */
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;

namespace CALDEREN.NextInterface.DataAccess
{
    public class DAStock
    {
        /// <summary>
        /// Stock of every SKU of one style. Because the WHERE clause tests E.ec_next_set, the left
        /// join to b_style acts as an inner join, and SKUs without a style row are left out.
        /// depotid is always bound as a parameter but is only used once the depot filter text is
        /// appended.
        /// </summary>
        public DbArray DepotStyleStockByOne(DbFactory db, DbObject p,int V_stock_type)
        {
            // Columns other than clothingid are wrapped in MAX so they can be selected under GROUP
            // BY. J_price and x_price come from the style, not from the SKU.
            string sql = @"SELECT
                                    C.[clothingid] AS sku ,
                                    MAX(c.[oldclothing]) AS oldclothingid,
                                    MAX(C.[styleid]) AS styleid ,
                                    MAX(c.[colorid]) AS colorid ,
                                    MAX(c.[sizeid]) AS  sizeid,
                                    (case @stock_type when 0 then ISNULL(SUM(a.k_num),0) else ISNULL(SUM(a.p_num),0) end) AS k_num ,
                                    --ISNULL(SUM(a.p_num),0) AS p_num ,
                                    MAX(e.J_price) AS  J_price,
                                    MAX(e.[x_price]) AS  x_price
                                FROM
                                    [dbo].[view_b_stock] a
                                    INNER JOIN [dbo].[B_clothing] c ON a.[clothing_id]=c.[id]
                                    INNER JOIN [dbo].[B_depot] d ON a.[depot_id]=d.[id]
                                    LEFT JOIN [dbo].[b_style] e ON c.[styleid]=e.[styleid]
                               where 1=1 
                                    AND isnull(E.ec_next_set,0)=1 
                                    AND ISNULL(d.[ec_next_set],0)=1
                                    AND ISNULL(d.[ec_vs_scale],0)>0
                                    AND C.styleid=@styleid  ";

            if (p.ContainsKey("depotid") && !string.IsNullOrEmpty(p.GetString("depotid")))
            {
                sql += " and D.depotid=@depotid ";
            }

            // Grouping by SKU adds its stock over every depot that passed the filters. For
            // example, 3 in one depot and 4 in another give k_num 7 unless depotid narrows the
            // query to one depot.
            sql += " GROUP BY C.[clothingid] ";

            return db.Query(sql, new { styleid = p.GetValue("styleid"), depotid = p.GetValue("depotid"), stock_type = V_stock_type });
        }

        /// <summary>
        /// Looks up one code as either clothingid or oldclothing, with no depot or style flag
        /// tests, so it can return stock that the other queries hide. If the code is one row's
        /// clothingid and another row's oldclothing, one row per matched clothingid comes back.
        /// </summary>
        public DbArray DepotSkuStockByOne(DbFactory db, DbObject p, int V_stock_type)
        {
            string sql = @"select
                                    --a.depotid ,
                                    C.[clothingid] AS sku ,
                                    MAX(c.[oldclothing]) AS oldclothingid,
                                    MAX(C.[styleid]) AS styleid ,
                                    MAX(c.[colorid]) AS colorid ,
                                    MAX(c.[sizeid]) AS  sizeid,
                                    (case @stock_type when 0 then ISNULL(SUM(a.k_num),0) else ISNULL(SUM(a.p_num),0) end) AS k_num ,
                                    --ISNULL(SUM(a.p_num),0) AS p_num ,
                                    MAX(e.J_price) AS  J_price,
                                    MAX(e.[x_price]) AS  x_price
                                FROM
                                    [dbo].[view_b_stock] a
                                    INNER JOIN [dbo].[B_clothing] c ON a.[clothing_id]=c.[id]
                                    INNER JOIN [dbo].[B_depot] d ON a.[depot_id]=d.[id]
                                    LEFT JOIN [dbo].[b_style] e ON c.[styleid]=e.[styleid]
                               where 1=1 
                                    --AND isnull(E.ec_next_set,0)=1 
                                    --AND ISNULL(d.[ec_next_set],0)=1 
                                    --AND ISNULL(d.[ec_vs_scale],0)>0
                                    and (C.clothingid=@sku or C.[oldclothing]=@sku )
                                ";

            if (p.ContainsKey("depotid") && !string.IsNullOrEmpty(p.GetString("depotid")))
            {
                sql += " and D.depotid=@depotid ";
            }

            sql += " GROUP BY C.[clothingid] ";

            return db.Query(sql, new { sku = p.GetValue("sku"), depotid = p.GetValue("depotid"), stock_type = V_stock_type });
        }


        /// <summary>
        /// Paged stock query. The depotid, styleid, sku and tsp filters are each appended only when
        /// their key is present and non-empty, while all five parameters are bound in every case.
        /// </summary>
        public DbPageTable query(DbFactory db, DbPageTable pt, DbObject p, int V_stock_type)
        {
            string sql = @"SELECT
                                    C.[clothingid] AS sku ,
                                    MAX(c.[oldclothing]) AS oldclothingid,
                                    MAX(C.[styleid]) AS styleid ,
                                    MAX(c.[colorid]) AS colorid ,
                                    MAX(c.[sizeid]) AS  sizeid,
                                    (case @stock_type when 0 then ISNULL(SUM(a.k_num),0) else ISNULL(SUM(a.p_num),0) end) AS k_num ,
                                    --ISNULL(SUM(a.p_num),0) AS p_num ,
                                    MAX(e.J_price) AS  J_price,
                                    MAX(e.[x_price]) AS  x_price
                                from
                                    [dbo].[view_b_stock] a
                                    INNER JOIN [dbo].[B_clothing] c ON a.[clothing_id]=c.[id]
                                    INNER JOIN [dbo].[B_depot] d ON a.[depot_id]=d.[id]
                                    LEFT JOIN [dbo].[b_style] e ON c.[styleid]=e.[styleid]
                               where 1=1 
                                    AND isnull(E.ec_next_set,0)=1 
                                    AND ISNULL(d.[ec_next_set],0)=1 
                                    AND ISNULL(d.[ec_vs_scale],0)>0
                            ";

            if (p.ContainsKey("depotid") && !string.IsNullOrEmpty(p.GetString("depotid")))
            {
                sql += " and D.depotid=@depotid ";
            }
            if (p.ContainsKey("styleid") && !string.IsNullOrEmpty(p.GetString("styleid")))
            {
                sql += " and C.styleid=@styleid ";
            }
            if (p.ContainsKey("sku") && !string.IsNullOrEmpty(p.GetString("sku")))
            {
                sql += " and (C.clothingid=@sku or C.oldclothing=@sku ) ";
            }
            if (p.ContainsKey("tsp") && !string.IsNullOrEmpty(p.GetString("tsp")))
            {
                // A SKU is listed when any of its stock rows changed since tsp, with all its rows
                // summed; updatetime is cast to BIGINT so it can be compared with the caller's tsp,
                // and a tsp of 0 or less makes the left side 0, which lets every row through.
                sql += " and EXISTS (SELECT 1 FROM [dbo].[view_b_stock] t WHERE t.[clothing_id]=a.[clothing_id] AND (case when @tsp>0 then CAST([t].[updatetime] AS BIGINT) else 0 end)>=@tsp) ";
            }

            sql += " GROUP BY C.[clothingid] ";

            // PageQuery receives the unpaged SQL. sku is the paging key, and each result row has a
            // distinct sku because the query groups by clothingid.
            pt.Sql = sql;
            pt.PrimaryKey = " sku ";

            return db.PageQuery(pt, new 
            { 
                depotid = p.GetValue("depotid") 
                , styleid = p.GetValue("styleid")
                , sku = p.GetValue("sku")
                , tsp = p.GetInt64("tsp")
                , stock_type = V_stock_type
            });
        }


        /// <summary>
        /// 获取单个SKU货品库存
        /// </summary>
        public DbArray SkuStockInDepotList(DbFactory db, DbObject p, int V_stock_type)
        {
            // @sku is a comma-separated list. Wrapping both the list and each code in commas makes
            // CHARINDEX match whole items only: the list A1,B2 becomes ,A1,B2, which contains ,A1,
            // but not ,A,. Spaces are not trimmed, so the list A1, B2 does not match B2.
            string sql = @"select
                                    C.[clothingid] AS sku ,
                                    D.[depotid],
                                    MAX(c.[oldclothing]) AS oldclothingid,
                                    MAX(C.[styleid]) AS styleid ,
                                    MAX(c.[colorid]) AS colorid ,
                                    MAX(c.[sizeid]) AS  sizeid,
                                    (case @stock_type when 0 then ISNULL(SUM(a.k_num),0) else ISNULL(SUM(a.p_num),0) end) AS k_num ,
                                    --ISNULL(SUM(a.p_num),0) AS p_num ,
                                    MAX(e.J_price) AS  J_price,
                                    MAX(e.[x_price]) AS  x_price
                                FROM
                                    [dbo].[view_b_stock] a
                                    INNER JOIN [dbo].[B_clothing] c ON a.[clothing_id]=c.[id]
                                    INNER JOIN [dbo].[B_depot] d ON a.[depot_id]=d.[id]
                                    LEFT JOIN [dbo].[b_style] e ON c.[styleid]=e.[styleid]
                               where 1=1 
                                    AND isnull(E.ec_next_set,0)=1 
                                    AND ISNULL(d.[ec_next_set],0)=1 
                                    AND ISNULL(d.[ec_vs_scale],0)>0
                                    AND ( CHARINDEX(','+C.clothingid+',',','+@sku+',')>0 OR CHARINDEX(','+C.oldclothing+',',','+@sku+',')>0 )
                                ";

            if (p.ContainsKey("depotid") && !string.IsNullOrEmpty(p.GetString("depotid")))
            {
                sql += " and D.depotid=@depotid ";
            }
            // Returns one row per SKU and depot, ordered by SKU then depot, so each SKU's depots
            // come out together.
            sql += " GROUP BY C.clothingid,D.[depotid]\r\n                      ORDER BY C.clothingid,D.[depotid] ";

            return db.Query(sql, new { sku = p.GetValue("sku"), depotid = p.GetValue("depotid"), stock_type = V_stock_type });
        }
    }
}
