/*
 * Turns sales-outbound records that already have a delivery note into retail slips. For each row
 * of Sel_JSTRetailSource, a caller loads the note header with Get_u_sell and writes the retail
 * header. It then copies the style lines and then the SKU lines, totals the slip, and marks the
 * source row with EditJSTRetailState. Values pass between calls by parameter name (u_sell_code,
 * u_sell_id, u_sell_retail_id, retail_style_id).
 */
using System.Data;
using Cloud.Public;

namespace CALDEREN.JSTInterface.DataAccess
{
    /// <summary>
    /// 聚水潭电商销售出库：收货门店按发货单生成零售单
    /// </summary>
    public class DARetailAdd
    {
        /// <summary>
        /// 已生成发货单、待生成零售单的销售出库
        /// </summary>
        public DataTable Sel_JSTRetailSource(DbBase db)
        {
            // A NULL isretail counts as not yet done; aliasing sellid as u_sell_code lets each row
            // feed Get_u_sell directly.
            return db.QueryTable("SELECT order_key,io_id,sellid AS u_sell_code FROM c_jst_sellout WHERE issell=1 AND ISNULL(isretail,0)=0 ORDER BY set_date", null);
        }

        /// <summary>
        /// 回写生成状态及零售单号
        /// </summary>
        public void EditJSTRetailState(DbBase db, DbObject p)
        {
            db.Execute("UPDATE c_jst_sellout SET isretail=@isretail,retailid=@retailid WHERE order_key=@order_key AND io_id=@io_id", p);
        }

        /// <summary>
        /// 发货单表头，零售门店为收货门店
        /// </summary>
        public DbObject Get_u_sell(DbBase db, DbObject p)
        {
            // u_sell_id feeds @u_sell_id in both line queries, which key lines by header id rather
            // than code.
            return db.QueryItem(@"SELECT id AS u_sell_id,cr_user,cr_name,cr_date,set_date,depot_id,selltype,salestype,comment
FROM u_sell WHERE code=@u_sell_code", p);
        }

        /// <summary>
        /// 零售单表头
        /// </summary>
        public void AddSellRetail(DbBase db, object p)
        {
            // Must run before the line inserts, whose pid and code reuse u_sell_retail_id.
            db.Execute(@"INSERT INTO u_retail (id,states,code,bill,selltype,salestype,d_type,depot_id,set_date,comment,cr_date,cr_name)
VALUES (@u_sell_retail_id,@u_sell_retail_state,@u_sell_retail_code,@u_sell_code,@selltype,@salestype,@u_retail_d_type,@depot_id,@set_date,@comment,@cr_date,@cr_named)", p);
        }

        public DbArray Get_u_sellstyle(DbBase db, DbObject p)
        {
            // SUBSTRING keeps up to five characters after the first, e.g. 'X1234567' gives
            // '12345', stored as the retail style line code.
            return db.Query(@"SELECT style_id,SUBSTRING([index],2,5) AS boxid,nums,j_cost,j_price,x_price,discount,s_price,comment
FROM u_sellstyle WHERE code=@u_sell_id", p);
        }

        public void Add_u_retailstyle(DbBase db, object p)
        {
            // Each row needs its own retail_style_id, reused by that style's SKU lines.
            db.Execute(@"INSERT INTO u_retailstyle (id,pid,code,style_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
VALUES (@retail_style_id,@u_sell_retail_id,@boxid,@style_id,@nums,@j_cost,@j_price,@x_price,@discount,@s_price,@comment)", p);
        }

        public DbArray Get_u_sellsub(DbBase db, DbObject p)
        {
            // style_id lets the caller pair each SKU with its style line; a SKU without a
            // b_clothing row is left out.
            return db.Query(@"SELECT b.style_id,a.clothing_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.comment
FROM u_sellsub a
INNER JOIN b_clothing b ON a.clothing_id=b.id
WHERE a.code=@u_sell_id", p);
        }

        /// <summary>
        /// 成交价、成交金额
        /// </summary>
        public void Add_u_retailsub(DbBase db, object p)
        {
            db.Execute(@"INSERT INTO u_retailsub (id,code,retailstyle_id,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,t_price,t_sums,comment)
VALUES (@retail_sub_id,@u_sell_retail_id,@retail_style_id,@clothing_id,@nums,@j_cost,@j_price,@x_price,@discount,@s_price,@all_s_price,@all_s_amount,@comment)", p);
        }

        /// <summary>
        /// 零售单合计
        /// </summary>
        public void Update_u_retail_Summany(DbBase db, string id)
        {
            // Runs after all SKU lines are in. For lines (2 at 50, t_sums 90) and (1 at 30, t_sums
            // 30), it gives znums 3, spsums 130 and zt_sums 120; with no lines, totals become
            // NULL.
            db.Execute(@"DECLARE @znums INT,@spsums DECIMAL(18,2),@jcsums DECIMAL(18,2),@xpsums DECIMAL(18,2),@jpsums DECIMAL(18,2),@zt_sums DECIMAL(18,2)
SELECT @znums=SUM(nums),@spsums=SUM(nums*s_price),@jcsums=SUM(nums*j_cost),@xpsums=SUM(nums*x_price),@jpsums=SUM(nums*j_price),@zt_sums=SUM(t_sums)
FROM u_retailsub WHERE code=@id
UPDATE u_retail SET znums=@znums,spsums=@spsums,jcsums=@jcsums,xpsums=@xpsums,jpsums=@jpsums,zt_sums=@zt_sums WHERE id=@id", new { id = id });
        }
    }
}
