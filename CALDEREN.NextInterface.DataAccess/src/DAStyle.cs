/*
 * Serves paged and single-item reads of style, color and size master data. Each query exposes
 * updatetime cast to BIGINT as tsp, and the paged ones can return only rows whose tsp is at least
 * a given value. The style queries take two lookup objects, obj_dl and obj_xl. Their filed entry
 * names a B_style column that is spliced into the SQL text, and their code entry restricts the
 * b_looksub rows joined on that column's value to produce dl_id and xz_id. V_GoodsAttribute lists
 * attribute codes and names from a view.
 */
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace CALDEREN.NextInterface.DataAccess
{
    public class DAStyle
    {
        /// <summary>
        /// 获取款式信息分页数据
        /// </summary>
        public DbPageTable query(DbFactory db, DbPageTable pt, DbObject p, DbObject obj_dl, DbObject obj_xl)
        {
            //品类专属属性  大类
            string dl_filed = obj_dl["filed"].ToString();
            // The filed values become part of the SQL text rather than parameters, so each must
            // name an existing B_style column for the query to run.
            string dl_code = obj_dl["code"].ToString();
            //品类专属属性 小类
            string xl_filed = obj_xl["filed"].ToString();
            string xl_code = obj_xl["code"].ToString();

            // Only styles with ec_next_set 1 are listed. crdate is cr_date as style-120 text in
            // yyyy-mm-dd hh:mi:ss form, and freeze is states as an int, with NULL read as 0.
            string sql = @"
SELECT 
    a.styleid ,
    a.s_name ,
    a.j_price ,
    a.x_price ,
    a.st_year ,
    a.st_month ,
    a.st_type ,
    B.lookid as dl_id,
    A." + dl_filed + @" as dl_name ,
    C.lookid as xz_id,
    A." + xl_filed + @" as xz_name,
    a.comment ,
    convert(varchar(50),a.[cr_date],120) as crdate,
    convert(int, isnull(a.[states], 0)) as freeze,
    NULL AS othername,
    isnull(a.style_label,'') as st_description,
    isnull(a.image_url,'') as image_url,
    CAST([A].[updatetime] AS BIGINT) AS tsp
from
    [dbo].[B_style] a
    LEFT JOIN dbo.b_looksub B ON A." + dl_filed + @" = B.name AND B.code = @dl_code
    LEFT JOIN dbo.b_looksub C ON A." + xl_filed + @" = C.name AND C.code = @xl_code
where isnull(A.[ec_next_set],0)=1 ";

            if (p.ContainsKey("tsp") && !string.IsNullOrEmpty(p.GetString("tsp")))
            {
                // With tsp 0 or less the left side becomes 0, so every row passes (0 >= 0). With
                // tsp 1500, only rows whose cast updatetime is at least 1500 remain.
                sql += " and (case when @tsp>0 then CAST([A].[updatetime] AS BIGINT) else 0 end)>=@tsp ";
            }

            pt.Sql = sql;
            pt.PrimaryKey = " styleid ";

            return db.PageQuery(pt, new { tsp = p.GetInt64("tsp"), dl_code = dl_code, xl_code = xl_code });
        }

        /// <summary>
        /// 获取款式信息
        /// </summary>
        public DbObject StyleInfoByOne(DbFactory db, DbObject p, DbObject obj_dl, DbObject obj_xl)
        {
            //品类专属属性  大类
            string dl_filed = obj_dl["filed"].ToString();
            string dl_code = obj_dl["code"].ToString();
            //品类专属属性 小类
            string xl_filed = obj_xl["filed"].ToString();
            string xl_code = obj_xl["code"].ToString();

            // Unlike query, this reads a style whatever its ec_next_set. It also adds j_cost, and
            // reports the literal '其它' for dl_id and dl_name when the lookup or the column value
            // is NULL, while xz_id and xz_name stay NULL.
            string sql = @"
SELECT 
    a.styleid ,
    a.s_name ,
    a.j_price ,
    a.x_price ,
    a.j_cost,
    a.st_year ,
    a.st_month ,
    a.st_type ,
    ISNULL(B.lookid,'其它') as dl_id,
    ISNULL(A." + dl_filed + @",'其它') as dl_name ,
    C.lookid as xz_id,
    A." + xl_filed + @" as xz_name,
    a.comment ,
    convert(varchar(50),a.[cr_date],120) as crdate,
    convert(int, isnull(a.[states], 0)) as freeze,
    NULL AS othername,
    isnull(a.style_label,'') as st_description,
    isnull(a.image_url,'') as image_url,
    CAST([A].[updatetime] AS BIGINT) AS tsp
from
    [dbo].[B_style] a
    LEFT JOIN dbo.b_looksub B ON A." + dl_filed + @" = B.name AND B.code = @dl_code
    LEFT JOIN dbo.b_looksub C ON A." + xl_filed + @" = C.name AND C.code = @xl_code
where a.styleid=@styleid
                                    ";

            return db.QueryItem(sql, new { styleid = p.GetString("styleid"), dl_code = dl_code, xl_code = xl_code });
        }

        /// <summary>
        /// Returns attributes whose Access and Selection are both 1, ordered by Indx, as a
        /// DataTable. No parameters are bound.
        /// </summary>
        internal DataTable V_GoodsAttribute(DbFactory db)
        {
            string sql = @" SELECT
                                    [AttributeCode] ,
                                    [AttributeName] 
                                    --[Access] ,
                                    --[Selection] ,
                                    --[Indx]
                                FROM
                                    [dbo].[brilaro_V_GoodsAttribute] A
                                WHERE
                                    A.[Access] = 1 AND A.Selection = 1
                                ORDER BY [Indx]
                                ";
            return db.QueryTable(sql, null);
        }


        /// <summary>
        /// 颜色分页查询
        /// </summary>
        public DbPageTable ColorInfoByPage(DbFactory db, DbPageTable pt, DbObject p)
        {
            // Only colors whose states is 1 are listed. A NULL states counts as 0 and is excluded.
            string sql = @"SELECT
                                colorid ,
                                colorname ,
                                [states],
                                CAST([A].[updatetime] AS BIGINT) AS tsp
                            FROM
                                [dbo].[b_color] a
                            WHERE
                                ISNULL(a.[states], 0) = 1 ";
            if (p.ContainsKey("tsp") && !string.IsNullOrEmpty(p.GetString("tsp")))
            {
                // Same tsp rule as the style query: 0 or less returns every row, and a positive
                // value keeps rows with cast updatetime at or above it.
                sql += " and (case when @tsp>0 then CAST([A].[updatetime] AS BIGINT) else 0 end)>=@tsp ";
            }

            pt.Sql = sql;
            // colorid is the paging key handed to PageQuery along with the unpaged SQL.
            pt.PrimaryKey = " colorid ";

            return db.PageQuery(pt, new { tsp = p.GetInt64("tsp") });
        }

        /// <summary>
        /// 尺码分页查询
        /// </summary>
        public DbPageTable SizeInfoByPage(DbFactory db, DbPageTable pt, DbObject p)
        {
            // Only sizes whose states is 1 are listed, with NULL read as 0. The optional tsp
            // filter below follows the same rule as for colors.
            string sql = @"SELECT
                                sizeid ,
                                sizename ,
                                [states],
                                CAST([A].[updatetime] AS BIGINT) AS tsp
                            FROM
                                [dbo].[b_size] a
                            WHERE
                                ISNULL(a.[states], 0) = 1 ";

            if (p.ContainsKey("tsp") && !string.IsNullOrEmpty(p.GetString("tsp")))
            {
                sql += " and (case when @tsp>0 then CAST([A].[updatetime] AS BIGINT) else 0 end)>=@tsp ";
            }

            pt.Sql = sql;
            // sizeid is the paging key handed to PageQuery.
            pt.PrimaryKey = " sizeid ";

            return db.PageQuery(pt, new { tsp = p.GetInt64("tsp") });
        }
    }
}
