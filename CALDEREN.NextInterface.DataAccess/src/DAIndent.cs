/*
 * Data access for orders (u_order and u_ordersub) and channel orders (u_indent, u_indentsub and
 * u_indentstyle). The existence checks wrap the caller's parameter object in a one-element array
 * before calling ExistsSql. Order lines are replaced by calling delOrderSub and then
 * insertOrderSub for each line. For channel orders, GetIndentSummany totals the u_indentsub lines
 * by code and UpdateIndentSummany writes values onto the header. The totals therefore include only
 * the lines inserted before the summary is read. The order methods take a DbFactory, while the
 * channel-order methods take a DbBase.
 */
using Cloud.Public;
using System;
using System.Linq;

namespace CALDEREN.NextInterface.DataAccess
{
    public class DAIndent
    {
        /// <summary>
        /// 查看是否存在订单
        /// </summary>
        public bool ExistsOrder(DbFactory db, object data)
        {
            // data must supply bill.
            return db.ExistsSql("select top 1 1 from [u_order] where bill=@bill ", new object[] { data });
        }

        /// <summary>
        /// 查看是否存在渠道单
        /// </summary>
        public bool ExistsIndent(DbFactory db, object data)
        {
            return db.ExistsSql("select top 1 1 from [u_indent] where bill=@bill ", new object[] { data });
        }

        /// <summary>
        /// 查看是否存在商品
        /// </summary>
        public bool ExistsSku(DbFactory db, object data)
        {
            // One @clothingid value is tested against both the current code and oldclothing.
            return db.ExistsSql("select top 1 1 from [b_clothing] where (clothingid=@clothingid or oldclothing=@clothingid ) ", new object[] { data });
        }

        /// <summary>
        /// 增加一条订单
        /// </summary>
        public void addOrder(DbFactory db, object data)
        {
            db.Insert("u_order", data);
        }

        /// <summary>
        /// 删除订单子表
        /// </summary>
        public void delOrderSub(DbFactory db, string code)
        {
            // Rows are matched on code, so every line of that order is removed.
            db.Delete("u_ordersub", new { code = code });
        }

        /// <summary>
        /// 增加订单子表
        /// </summary>
        public int insertOrderSub(DbFactory db, object data)
        {
            // INSERT ... SELECT copies the product id, style, color and costs from b_clothing and
            // fixes states and back at 0. Unlike ExistsSku, only clothingid is matched, so a code
            // found only as oldclothing inserts nothing. data must supply id, code, nums, x_price,
            // discount, s_price, comment, cr_name, cr_date and clothingid.
            string sql = @"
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
          --[fcalcprice] ,
          --[fssums] ,
          --[fcalcsums] ,
          
          [back] ,
          --[vipcentum] ,
          --[vipdiscount] ,
          --[vips_price] ,
          --[salex_price] ,
          
          --[salediscount] ,
          --[sales_price] ,
          [comment] ,
          [cr_name] ,
          [cr_date] 
          
          --[emp_id] ,
          --[t_dis] ,
          --[t_price] ,
          --[t_sums]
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
			--@fcalcprice AS fcalcprice,
			--[fssums] ,
			--@fcalcsums AS fcalcsums,

			0 AS [back] ,
			--[vipcentum] ,
			--[vipdiscount] ,
			--[vips_price] ,
			--[salex_price] ,

			--[salediscount] ,
			--[sales_price] ,
			@comment AS [comment] ,
			@cr_name AS [cr_name] ,
			@cr_date AS [cr_date] 
    FROM
            [dbo].[b_clothing] A
            WHERE A.[clothingid]=@clothingid ";
            return db.Execute(sql, data);
        }

        /// <summary>
        /// 获取一条订单
        /// </summary>
        public DbObject GetOrder(DbFactory db, string id)
        {
            // The order is looked up by its id column, not by bill.
            string sql = @"select a.*
FROM dbo.u_order a
WHERE a.id=@id";
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// 获取订单子表
        /// </summary>
        public DbArray GetOrderSub(DbFactory db, string id)
        {
            // The lines are filtered by code. style, color and size come from b_clothing, and
            // lines whose clothing_id has no product are dropped by the inner join.
            string sql = @"SELECT a.states,a.boxid,a.clothing_id,b.style_id,b.color_id,b.size_id,a.nums,a.j_cost,a.j_price,a.x_price,
	a.discount,a.s_price,a.fcalcprice,a.fssums,a.fcalcsums,a.back,a.vipcentum,a.vipdiscount,a.vips_price,
	a.salex_price,a.salediscount,a.sales_price,a.comment,a.cr_name,a.cr_date,b.styleid,
    a.emp_id,a.t_dis,a.t_price,a.t_sums
FROM dbo.u_ordersub a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@id";
            return db.Query(sql, new { id = id });
        }


        /// <summary>
        /// 增加渠道订单子表
        /// </summary>
        public void AddIndentSub(DbBase db, object data_sub)
        {
            db.Insert("u_indentsub", data_sub);
        }

        /// <summary>
        /// 增加渠道订单款式
        /// </summary>
        public void AddIndentStyle(DbBase db, object data_style)
        {
            db.Insert("u_indentstyle", data_style);
        }

        /// <summary>
        /// 渠道订单统计
        /// </summary>
        public DbObject GetIndentSummany(DbBase db, string id)
        {
            // With no lines for the code, the query still returns one row, with every total null.
            // For example, lines (2 at s_price 10) and (1 at 5) give znums 3 and spsums 25.
            return db.Single(@"SELECT
                                    SUM(nums) AS znums ,
                                    SUM(nums * s_price) AS spsums ,
                                    SUM(nums * j_cost) AS jcsums ,
                                    SUM(nums * x_price) AS xpsums ,
                                    SUM(nums * j_price) AS jpsums
                                FROM
                                    [u_indentsub]
                                WHERE
                                    code = @id  ", new { id = id });
        }

        /// <summary>
        /// 更新渠道订单
        /// </summary>
        public void UpdateIndentSummany(DbBase db, object data, string code)
        {
            db.Update("u_indent", data, new { code = code });
        }

        /// <summary>
        /// 修改渠道订单状态
        /// </summary>
        public void edit_status(DbBase db, object data, object where)
        {
            // Unlike UpdateIndentSummany, the caller supplies the whole where object.
            db.Update("u_indent", data, where);
        }
    }
}
