/*
 * Creates negative retail documents for refunds that already have a return shipment. The header,
 * style lines and SKU lines are read from u_outindentset and its lines with quantities negated.
 * They are written through DARetailAdd, and the refund is then marked through
 * EditJSTRetRetailState.
 */
using System.Data;
using Cloud.Public;

namespace CALDEREN.JSTInterface.DataAccess
{
    /// <summary>
    /// 聚水潭电商销售退货：退货门店按退货发货单生成负零售单
    /// </summary>
    public class DARetRetailAdd
    {
        /// <summary>
        /// 已生成退货单、待生成负零售单的退货
        /// </summary>
        public DataTable Sel_JSTOutRetailSource(DbBase db)
        {
            // Relies on DAOutindentAdd having already set isout=1 and stored outsetid.
            return db.QueryTable("SELECT order_key,io_id,outsetid FROM c_jst_refund WHERE isout=1 AND ISNULL(isretail,0)=0 ORDER BY set_date", null);
        }

        /// <summary>
        /// 回写生成状态及零售单号
        /// </summary>
        public void EditJSTRetRetailState(DbBase db, DbObject p)
        {
            // A non-zero isretail takes the refund out of this queue.
            db.Execute("UPDATE c_jst_refund SET isretail=@isretail,retailid=@retailid WHERE order_key=@order_key AND io_id=@io_id", p);
        }

        /// <summary>
        /// 退货发货单表头，零售门店为退货门店
        /// </summary>
        public DbObject Get_u_outindentset(DbBase db, DbObject p)
        {
            // The shipment is matched by code, so p must carry u_outset_code. The shipment's
            // approver becomes the retail creator, and its sending depot (setdepot_id) becomes the
            // retail depot.
            return db.QueryItem(@"SELECT id AS u_outset_id,approve_user AS cr_user,approve_name AS cr_name,approve_date AS cr_date,set_date,setdepot_id AS depot_id,selltype,salestype,comment
FROM u_outindentset WHERE code=@u_outset_code", p);
        }

        /// <summary>
        /// 零售单表头
        /// </summary>
        public void AddRetSellRetail(DbBase db, object p)
        {
            new DARetailAdd().AddSellRetail(db, p);
        }

        /// <summary>
        /// 退货款式明细，数量取负
        /// </summary>
        public DbArray Get_u_outindentset_style(DbBase db, DbObject p)
        {
            // boxid strips the leading letter of [index], so L00003 becomes 00003. A quantity of 2
            // becomes -2, so the retail document reverses the sale.
            return db.Query(@"SELECT style_id,SUBSTRING([index],2,5) AS boxid,-nums AS nums,j_cost,j_price,x_price,discount,s_price,comment
FROM u_outindentsetstyle WHERE code=@u_outset_id", p);
        }

        public void Add_u_retailstyle(DbBase db, object p)
        {
            new DARetailAdd().Add_u_retailstyle(db, p);
        }

        /// <summary>
        /// 退货SKU明细，数量取负
        /// </summary>
        public DbArray Get_u_outindentset_sub(DbBase db, DbObject p)
        {
            // Lines whose clothing row is missing are dropped by the inner join.
            return db.Query(@"SELECT b.style_id,a.clothing_id,-a.nums AS nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.comment
FROM u_outindentsetsub a
INNER JOIN b_clothing b ON a.clothing_id=b.id
WHERE a.code=@u_outset_id", p);
        }

        public void Add_u_retailsub(DbBase db, object p)
        {
            new DARetailAdd().Add_u_retailsub(db, p);
        }

        public void Update_u_retail_Summany(DbBase db, string id)
        {
            new DARetailAdd().Update_u_retail_Summany(db, id);
        }
    }
}
