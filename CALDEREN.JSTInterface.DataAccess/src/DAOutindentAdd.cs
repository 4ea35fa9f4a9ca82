/*
 * Turns pending JST refunds in c_jst_refund into a local return shipment and a matching return
 * receipt. The methods cover each step. Sel_JSTOutindentSource lists refunds, and
 * Get_JST_Outindent reads the header. Shipment style and SKU lines are built from c_jst_refundsub,
 * and totals come through DAInoutWater.GetSummany. SetOutindentsetSub copies the shipment lines
 * onto the receipt, and EditOutindentState marks the refund. isout is the shared queue state, and
 * DARetRetailAdd later reads refunds with isout=1.
 */
using System.Data;
using Cloud.Public;

namespace CALDEREN.JSTInterface.DataAccess
{
    /// <summary>
    /// 聚水潭电商销售退货生成门店退货发货单、退货收货单
    /// </summary>
    public class DAOutindentAdd
    {
        /// <summary>
        /// 待生成退货单的聚水潭退货
        /// </summary>
        public DataTable Sel_JSTOutindentSource(DbBase db)
        {
            // Returns refunds with isout NULL or 0, oldest set_date first.
            return db.QueryTable("SELECT order_key,io_id FROM c_jst_refund WHERE ISNULL(isout,0)=0 ORDER BY set_date", null);
        }

        /// <summary>
        /// 回写生成状态及退货发货单号、退货收货单号
        /// </summary>
        public void EditOutindentState(DbBase db, DbObject p)
        {
            // p must carry isout, outsetid, outgetid, order_key and io_id. A non-zero isout takes
            // the refund out of the queue.
            db.Execute("UPDATE c_jst_refund SET isout=@isout,outsetid=@outsetid,outgetid=@outgetid WHERE order_key=@order_key AND io_id=@io_id", p);
        }

        /// <summary>
        /// 未生成的退货表头：退货门店、收货仓须为本系统的店仓
        /// </summary>
        public DbObject Get_JST_Outindent(DbBase db, DbObject p)
        {
            // The inner joins drop a refund whose store or warehouse depot is unknown. get_date is
            // simply set equal to set_date.
            return db.QueryItem(@"SELECT a.cr_user,a.cr_name,a.set_date,a.set_date AS get_date,a.bill,a.comment,a.cr_date,
    a.setdepot_id,s.merchant_id AS setmerchant_id,a.depot_id,d.merchant_id
FROM c_jst_refund a
INNER JOIN b_depot s ON a.setdepot_id=s.id
INNER JOIN b_depot d ON a.depot_id=d.id
WHERE a.order_key=@order_key AND a.io_id=@io_id AND ISNULL(a.isout,0)=0", p);
        }

        /// <summary>
        /// 退货发货单表头
        /// </summary>
        public void AddGYOutindent(DbBase db, object p)
        {
            db.Insert("u_outindentset", p);
        }

        /// <summary>
        /// 退货款式明细：按款式汇总，价格取款式资料
        /// </summary>
        public DbArray Get_JST_RetSellStyle(DbBase db, DbObject p) { return DASellAdd.SourceStyles(db, "c_jst_refundsub", p); }

        public void Add_u_outindentsetstyle(DbBase db, object p)
        {
            // Values map to columns by position: code takes @parent_id and [index] takes @boxid.
            db.Execute(@"INSERT INTO u_outindentsetstyle (id,code,[index],style_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
VALUES (@id,@parent_id,@boxid,@style_id,@nums,@j_cost,@j_price,@x_price,@discount,@s_price,@comment)", p);
        }

        /// <summary>
        /// 退货SKU明细
        /// </summary>
        public DbArray Get_JST_RetSellSub(DbBase db, DbObject p) { return DASellAdd.SourceSkus(db, "c_jst_refundsub", p); }

        public void Add_u_outindentsetsub(DbBase db, object p)
        {
            // u_style_id takes @outindentsetstyleid, so each SKU line needs the id of the style
            // line inserted for it.
            db.Execute(@"INSERT INTO u_outindentsetsub (id,code,u_style_id,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
VALUES (@id,@parent_id,@outindentsetstyleid,@clothing_id,@nums,@j_cost,@j_price,@x_price,@discount,@s_price,@comment)", p);
        }

        /// <summary>
        /// 退货发货单合计
        /// </summary>
        public DbObject GetOutindentSummany(DbBase db, string id) { return DAInoutWater.GetSummany(db, "u_outindentsetsub", id); }

        public void UpdateOutindentSummany(DbBase db, object p, string id)
        {
            db.Update("u_outindentset", p, new { id = id });
        }

        public DbObject getOutindentset(DbBase db, string id)
        {
            return db.QueryItem("SELECT a.* FROM u_outindentset a WHERE a.id=@id", new { id = id });
        }

        /// <summary>
        /// 退货收货单明细照退货发货单复制，SKU明细对应新的款式明细
        /// </summary>
        public void SetOutindentsetSub(DbBase db, string outindentsetId, string outindentId)
        {
            // Style lines are copied first with new ids. SKU lines then find their new style line
            // by matching [index] between the shipment and the receipt. So [index] must be unique
            // within the shipment, or SKU lines are duplicated.
            db.Execute(@"INSERT INTO u_outindentstyle (id,code,[index],style_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid(),@outid,[index],style_id,nums,j_cost,j_price,x_price,discount,s_price,comment FROM u_outindentsetstyle WHERE code=@setid
INSERT INTO u_outindentsub (id,code,u_style_id,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid(),@outid,c.id,a.clothing_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.comment
FROM u_outindentsetsub a
INNER JOIN u_outindentsetstyle b ON a.u_style_id=b.id
INNER JOIN u_outindentstyle c ON c.code=@outid AND c.[index]=b.[index]
WHERE a.code=@setid", new { setid = outindentsetId, outid = outindentId });
        }
    }
}
