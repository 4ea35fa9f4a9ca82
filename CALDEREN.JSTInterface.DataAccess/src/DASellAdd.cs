/*
 * Turns JST sales-outbound records into delivery notes (u_sell). For each row of
 * Sel_JSTSellSource, a caller reads the header with Get_JST_Sell and inserts it. It then inserts
 * the style lines and then the SKU lines, reads and writes the totals, and marks the source row
 * with Edit_JST_SellState. SourceStyles and SourceSkus take the line table name, so they can read
 * any line table keyed by order_key and io_id.
 */
using System.Data;
using Cloud.Public;

namespace CALDEREN.JSTInterface.DataAccess
{
    /// <summary>
    /// 聚水潭电商销售出库生成发货单
    /// </summary>
    public class DASellAdd
    {
        /// <summary>
        /// 待生成发货单的聚水潭销售出库
        /// </summary>
        public DataTable Sel_JSTSellSource(DbBase db)
        {
            // A NULL issell counts as pending; rows set to 1 here are what DARetailAdd picks up
            // next.
            return db.QueryTable("SELECT order_key,io_id FROM c_jst_sellout WHERE ISNULL(issell,0)=0 ORDER BY set_date", null);
        }

        /// <summary>
        /// 回写生成状态及发货单号
        /// </summary>
        public void Edit_JST_SellState(DbBase db, DbObject p)
        {
            // sellid must hold the note's code, since DARetailAdd finds the note with WHERE
            // code=@u_sell_code.
            db.Execute("UPDATE c_jst_sellout SET issell=@issell,sellid=@sellid WHERE order_key=@order_key AND io_id=@io_id", p);
        }

        /// <summary>
        /// 销售出库表头：发货仓、收货店铺须为本系统的店仓
        /// </summary>
        public DbObject Get_JST_Sell(DbBase db, DbObject p)
        {
            // Both inner joins drop the record if either depot is missing from b_depot;
            // setmerchant_id comes from the sending depot, merchant_id from the receiving one.
            return db.QueryItem(@"SELECT a.cr_user,a.cr_name,a.set_date,a.set_date AS get_date,a.bill,a.comment,a.cr_date,
    a.setdepot_id,s.merchant_id AS setmerchant_id,a.depot_id,d.merchant_id
FROM c_jst_sellout a
INNER JOIN b_depot s ON a.setdepot_id=s.id
INNER JOIN b_depot d ON a.depot_id=d.id
WHERE a.order_key=@order_key AND a.io_id=@io_id", p);
        }

        /// <summary>
        /// 发货单表头
        /// </summary>
        public void Add_JST_Sell(DbBase db, object p)
        {
            // 审核、登帐及收货审核、收货登帐标识
            db.Execute(@"INSERT INTO u_sell (id,bill,code,bill_type,d_type,selltype,salestype,setmerchant_id,setdepot_id,depot_id,merchant_id,set_date,get_date,comment,backdate,
    chk_sure,sure,getchk_sure,get_sure,cr_date,cr_user,cr_name)
VALUES (@id,@bill,@code,@bill_type,@d_type,@selltype,@salestype,@setmerchant_id,@setdepot_id,@depot_id,@merchant_id,@set_date,@get_date,@comment,@backdate,
    @sure,@account,@get_sure,@get_account,@cr_date,@cr_user,@cr_name)", p);
        }

        /// <summary>
        /// 销售出库款式明细：按款式汇总，价格取款式资料
        /// </summary>
        public DbArray Get_JST_SellStyle(DbBase db, DbObject p) { return SourceStyles(db, "c_jst_selloutsub", p); }

        /// <summary>
        /// 待处理记录的款式明细(按款式汇总,价格取款式资料),取自其明细表 lines
        /// </summary>
        internal static DbArray SourceStyles(DbBase db, string lines, DbObject p)
        {
            // Groups lines by style: quantities add up and prices take the maximum. The decimal
            // cast avoids integer division, so s_price 80 over x_price 100 gives 0.8, and x_price
            // 0 gives 1. boxid numbers styles 1, 2, 3 in style_id order, and unmatched clothingid
            // lines are dropped.
            return db.Query(@"SELECT b.style_id,ROW_NUMBER() OVER (ORDER BY b.style_id) AS boxid,SUM(a.nums) AS nums,MAX(c.j_cost) AS j_cost,MAX(c.j_price) AS j_price,MAX(c.x_price) AS x_price,
    CASE WHEN MAX(c.x_price)>0 THEN CAST(MAX(a.s_price) AS DECIMAL(18,4))/MAX(c.x_price) ELSE 1 END AS discount,MAX(a.s_price) AS s_price
FROM " + lines + @" a
INNER JOIN b_clothing b ON a.clothingid=b.clothingid
INNER JOIN b_style c ON b.style_id=c.id
WHERE a.order_key=@order_key AND a.io_id=@io_id
GROUP BY b.style_id", p);
        }

        public void Add_JST_SellStyle(DbBase db, object p)
        {
            // parent_id is the header id; boxid is stored in [index].
            db.Execute(@"INSERT INTO u_sellstyle (id,code,[index],style_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
VALUES (@id,@parent_id,@boxid,@style_id,@nums,@j_cost,@j_price,@x_price,@discount,@s_price,@comment)", p);
        }

        /// <summary>
        /// 销售出库SKU明细
        /// </summary>
        public DbArray Get_JST_SellSku(DbBase db, DbObject p) { return SourceSkus(db, "c_jst_selloutsub", p); }

        /// <summary>
        /// 待处理记录的SKU明细,取自其明细表 lines
        /// </summary>
        internal static DbArray SourceSkus(DbBase db, string lines, DbObject p)
        {
            // One row per source line, with the same discount rule applied per SKU.
            return db.Query(@"SELECT b.style_id,b.id AS clothing_id,a.nums,c.j_cost,c.j_price,c.x_price,
    CASE WHEN c.x_price>0 THEN CAST(a.s_price AS DECIMAL(18,4))/c.x_price ELSE 1 END AS discount,a.s_price
FROM " + lines + @" a
INNER JOIN b_clothing b ON a.clothingid=b.clothingid
INNER JOIN b_style c ON b.style_id=c.id
WHERE a.order_key=@order_key AND a.io_id=@io_id", p);
        }

        public void Add_JST_SellSub(DbBase db, object p)
        {
            // sellstyleid must be the id of the u_sellstyle row with the same style_id.
            db.Execute(@"INSERT INTO u_sellsub (id,code,u_style_id,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
VALUES (@id,@parent_id,@sellstyleid,@clothing_id,@nums,@j_cost,@j_price,@x_price,@discount,@s_price,@comment)", p);
        }

        /// <summary>
        /// 发货单合计
        /// </summary>
        public DbObject Get_JST_SellSummany(DbBase db, string id) { return DAInoutWater.GetSummany(db, "u_sellsub", id); }

        public void Update_JST_Summany(DbBase db, object p, string id)
        {
            // Each property of p becomes a column set on the u_sell row with this id.
            db.Update("u_sell", p, new { id = id });
        }
    }
}
