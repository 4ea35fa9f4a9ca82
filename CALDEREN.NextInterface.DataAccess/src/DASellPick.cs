/*
 * Reads and writes order, retail-sale, sale-pick, form-reference and quota rows. Each method runs
 * one statement or batch through the DbFactory or DbBase it is given. Header and most child rows
 * are inserted straight from a caller's object, while insertOrderSub builds an order line from a
 * SKU's b_clothing row plus caller values. Order and quota lines can be read back one per line or
 * grouped one per style. The class keeps no state, and DelSellandPick is the only method that
 * touches several tables, removing a sale and its dependent rows in one batch.
 */
using System;
using System.Linq;
using Cloud.Public;

namespace CALDEREN.NextInterface.DataAccess
{
    public class DASellPick
    {
        /// <summary>
        /// 添加订货单表
        /// </summary>
        public void addOrder(DbFactory db, object data)
        {
            db.Insert("u_order", data);
        }


        /// <summary>
        /// 删除订货单子表单号
        /// </summary>
        public void delOrderSub(DbFactory db, string code)
        {
            // Removes all u_ordersub rows with this code, that is, every line of one order.
            db.Delete("u_ordersub", new { code = code });
        }

        public int insertOrderSub(DbFactory db, object data)
        {
            var sql
                = @"
INSERT  INTO [dbo].[u_ordersub]
        ( [id] ,
          [states] ,
          [code] ,
          [clothing_id] ,
          [style_id] ,
          
          [color_id] ,
          [nums] ,
          [j_cost] ,
          [j_price] ,
          [x_price] ,
          
          [discount] ,
          [s_price] ,
          [fcalcprice] ,
          [fcalcsums] ,
          
          [back] ,
          [comment] ,
          [cr_name] ,
          [cr_date] 
        )
        SELECT TOP 1
            @id AS id,
            0 AS states,
            @code AS code,
            A.[id] AS clothing_id,
            A.[style_id],

			A.[color_id] ,
			@nums AS nums ,
			A.[j_cost] ,
			A.[j_price] ,
			@x_price AS x_price,

			@discount AS discount,
			@s_price AS s_price,
			@fcalcprice AS fcalcprice,
			@fcalcsums AS fcalcsums,

			0 AS [back] ,
			@comment AS [comment] ,
			@cr_name AS [cr_name] ,
			@cr_date AS [cr_date] 
    FROM
            [dbo].[b_clothing] A
            WHERE A.[clothingid]=@clothingid ";


            return db.Execute(sql, data);
        }

        /// <summary>
        /// 添加零售单表.
        /// </summary>
        public void AddSell(DbFactory db, object data)
        {
            db.Insert("u_sell", data);
        }

        /// <summary>
        /// 判断订货是否存在
        /// </summary>
        public bool ExistsOrder(DbFactory db, object data)
        {
            // data must expose a bill member. The result is true when at least one u_order row has
            // that bill.
            return db.ExistsSql("select top 1 1 from [u_order] where bill=@bill ", data);
        }

        /// <summary>
        /// 判断零售是否存在
        /// </summary>
        public bool ExistsSell(DbFactory db, object data)
        {
            return db.ExistsSql("select top 1 1 from [u_sell] where bill=@bill ", data);
        }


        /// <summary>
        /// 判断指定sku是否已存在
        /// </summary>
        public bool ExistsSku(DbFactory db, object data)
        {
            // A code counts as existing when it equals either the clothingid or the oldclothing of
            // any b_clothing row.
            return db.ExistsSql("select top 1 1 from [b_clothing] where (clothingid=@clothingid or oldclothing=@clothingid ) ", data);
        }

        /// <summary>
        /// Returns every column of the single u_order row with this id.
        /// </summary>
        public DbObject GetOrder(DbFactory db, string id)
        {
            var sql = @"select a.*
FROM dbo.u_order a
WHERE a.id=@id";
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// id is matched against u_ordersub.code, so this returns all lines of one order. The inner
        /// join drops lines whose clothing_id has no b_clothing row, and style, color, size and
        /// styleid come from b_clothing, not from the line.
        /// </summary>
        public DbArray GetOrderSub(DbFactory db, string id)
        {
            var sql
                = @"SELECT a.states,a.boxid,a.clothing_id,b.style_id,b.color_id,b.size_id,a.nums,a.j_cost,a.j_price,a.x_price,
	a.discount,a.s_price,a.fcalcprice,a.fssums,a.fcalcsums,a.back,a.vipcentum,a.vipdiscount,a.vips_price,
	a.salex_price,a.salediscount,a.sales_price,a.comment,a.cr_name,a.cr_date,b.styleid,
    a.emp_id,a.t_dis,a.t_price,a.t_sums
FROM dbo.u_ordersub a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@id";
            return db.Query(sql, new { id = id });
        }

        /// <summary>
        /// 新增零售批发子表
        /// </summary>
        public void AddSellSub(DbBase db, object data_sub)
        {
            db.Insert("u_sellsub", data_sub);
        }

        /// <summary>
        /// 新增零售批发款式表
        /// </summary>
        public void AddSellStyle(DbBase db, object data_style)
        {
            db.Insert("u_sellstyle", data_style);
        }

        /// <summary>
        /// pick_states comes from the sale's u_sellpick row, or is -1 when the left join finds
        /// none. This keeps a sale without a pick row distinct from one whose pick row has state 0.
        /// </summary>
        public DbObject check_status(DbBase db, string id)
        {
            var sql = @"select a.id,a.chk_sure,a.sure,a.getchk_sure,a.get_sure,isnull(b.states,-1) AS pick_states,
	a.znums,a.spsums,a.cz_id,a.byref,
    a.bypick
FROM u_sell a
LEFT JOIN u_sellpick b ON a.id=b.code
where a.id=@id";
            return db.QueryItem(sql, new { id = id });
        }



        /// <summary>
        /// Updates the u_sell row whose id equals p with the members of data.
        /// </summary>
        public void edit(DbBase db, object data, string p)
        {
            db.Update("u_sell", data, new { id = p });
        }


        public void insertSellPick(DbBase db, object p)
        {
            db.Insert("u_sellpick", p);
        }


        /// <summary>
        /// A returned row with op = 1 means a u_form_ref link exists for this code, reftype and
        /// dtype. The two integers are written into the SQL text as quoted literals, while id is
        /// bound as a parameter.
        /// </summary>
        public DbObject formrefbill(DbBase db, string id, int reftype, int dtype)
        {
            return db.Single("SELECT 1 as op FROM u_form_ref WHERE code =@id AND reftype = '" + reftype + "' AND dtype ='" + dtype + "'", new { id = id });
        }

        public void AddFromRef(DbBase db, object data)
        {
            db.Insert("u_form_ref", data);
        }

        /// <summary>
        /// Adds one to refcount, reading NULL as 0: NULL becomes 1 and 2 becomes 3. It touches
        /// every row with this code and reftype, whatever its dtype.
        /// </summary>
        public void UptFromRef(DbBase db, string id, int reftype)
        {
            db.Execute("UPDATE u_form_ref SET refcount=ISNULL(refcount,0)+1 WHERE code=@id and reftype=@reftype",
                new { id = id, reftype = reftype });
        }



        /// <summary>
        /// Groups an order's lines by style. nums is summed, so lines of 2 and 3 give 5. The three
        /// prices come from b_style, while discount and s_price are the largest line values. MAX is
        /// used because these columns are not grouped.
        /// </summary>
        public DbArray Getstyle(DbBase db, string code)
        {
            return db.Query(@"
                            SELECT b.style_id,SUM(a.nums) AS nums,MAX(c.j_cost) AS j_cost,MAX(c.j_price) AS  j_price,MAX(c.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS  s_price
                            FROM dbo.u_ordersub a
                            INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
                            INNER JOIN dbo.b_style c ON b.style_id=c.id
                            WHERE a.code=@code
                            GROUP BY b.style_id
                            ", new { code = code });
        }

        /// <summary>
        /// Shorter line query taking a DbBase. It returns each line's own prices and comment, with
        /// the style taken from b_clothing.
        /// </summary>
        public DbArray GetOrderSub(DbBase db, string code)
        {
            return db.Query(@"
                            SELECT a.clothing_id,b.style_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.comment
                            FROM dbo.u_ordersub a
                            INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
                            WHERE a.code=@code
                            ", new { code = code });
        }

        /// <summary>
        /// 判断零售调拨单是否存在
        /// </summary>
        public bool ExistsDelSellPick(DbFactory db, object data)
        {
            // True only when the d_type 7 sale with this bill has a pick row whose states is above
            // 0. If no such sale exists, the subquery yields NULL, A.code = NULL matches nothing
            // and the result is false.
            return db.ExistsSql(@"select top 1 1 from u_sellpick A where A.states>0 
                                    AND A.code =
                                    (
                                        SELECT TOP 1 ID from[u_sell] where d_type = 7 and bill = @bill
                                    ) ", data);
        }

        /// <summary>
        /// 判断零售调出单是否存在
        /// </summary>
        public bool ExistsDelSell(DbFactory db, object data)
        {
            // True when the d_type 7 sale for this bill has chk_sure or sure above 0. A NULL flag
            // passes neither test.
            return db.ExistsSql("select top 1 1 from [u_sell] where d_type=7 and (chk_sure>0 or sure>0 ) and bill=@bill ", data);
        }

        /// <summary>
        /// 判断额度调拨单是否审核
        /// </summary>
        public DbObject CHK_CZ_Quota(DbFactory db, string bill)
        {
            // Returns the d_type 7 quota row with this bill only when chk_sure and sure are both
            // above 0 and ov_sure is 0. NULL in any of these four columns is read as 0, so a NULL
            // ov_sure still qualifies.
            return db.Single("select * from dbo.u_quota where ISNULL(d_type,0)=7 and ISNULL(chk_sure,0)>0 and ISNULL(sure,0)>0 and ISNULL(ov_sure,0)=0 and bill=@bill", new { bill = bill });
        }


        /// <summary>
        /// 删除零售调出单 及其 零售调拨单
        /// </summary>
        public int DelSellandPick(DbFactory db, object data)
        {
            // The batch only targets the d_type 7 sale for this bill whose chk_sure and sure are
            // both 0, so a sale with either flag set is never touched. data must carry bill,
            // reftype and dtype. When no sale matches, @sellid and @cz_id stay NULL, both ISNULL
            // tests fail and nothing is deleted.
            var sql
                = @"
begin
    declare @sellid BIGINT,@cz_id BIGINT;
	SELECT TOP 1 @sellid=ID,@cz_id=cz_id from [u_sell] where d_type=7 and chk_sure=0 and sure=0 and bill=@bill;

    if (isnull(@cz_id,0) !=0 )
    begin
        DELETE FROM u_form_ref WHERE code=@cz_id and reftype=@reftype and dtype=@dtype;
    end

    if (isnull(@sellid,0) !=0 )
    begin
        delete from u_sellpick  WHERE states=0 and code=@sellid;
        delete from u_sellsub where code=@sellid;
        delete from u_sellstyle where code=@sellid;
        delete from u_sell where id=@sellid;
    end
end";

            // Within the batch, the u_form_ref rows keyed by the sale's cz_id go first. Then go
            // pick rows still at states 0, then the sale's sub and style rows, and finally the
            // header. Pick rows with states above 0 are left in place, which is the case
            // ExistsDelSellPick reports.
            return db.Execute(sql, data);
        }

        /// <summary>
        /// 添加额度表
        /// </summary>
        public void AddQuota(DbFactory db, object data)
        {
            db.Insert("u_quota", data);
        }

        /// <summary>
        /// 添加额度款式表
        /// </summary>
        public void AddQuotaStyle(DbBase db, object data_style)
        {
            db.Insert("u_quotastyle", data_style);
        }

        /// <summary>
        /// 添加额度子表
        /// </summary>
        public void AddQuotaSub(DbBase db, object data_sub)
        {
            db.Insert("u_quotasub", data_sub);
        }

        /// <summary>
        /// Fetches one quota header by id. The two methods below read its lines by code, the same
        /// way Getstyle and the DbBase GetOrderSub read order lines.
        /// </summary>
        public DbObject GetQuota(DbBase db, string id)
        {
            return db.Single("select * from dbo.u_quota where id=@id", new { id = id });
        }

        /// <summary>
        /// Same per-style grouping as Getstyle, applied to u_quotasub. nums is summed, prices come
        /// from b_style, and discount and s_price are the largest line values.
        /// </summary>
        public DbArray GetQuotaStyle(DbBase db, string code)
        {
            return db.Query(@"
                            SELECT b.style_id,SUM(a.nums) AS nums,MAX(c.j_cost) AS j_cost,MAX(c.j_price) AS  j_price,MAX(c.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS  s_price
                            FROM dbo.u_quotasub a
                            INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
                            INNER JOIN dbo.b_style c ON b.style_id=c.id
                            WHERE a.code=@code
                            GROUP BY b.style_id
                            ", new { code = code });
        }

        public DbArray GetQuotaSub(DbBase db, string code)
        {
            return db.Query(@"
                            SELECT a.clothing_id,b.style_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.comment
                            FROM dbo.u_quotasub a
                            INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
                            WHERE a.code=@code
                            ", new { code = code });
        }
    }
}
