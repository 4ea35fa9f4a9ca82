/*
 * Reads a make order's header and SKU lines in the shape needed to push it to JST as a purchase
 * order. It then stores the returned purchase number on u_make. That number, ec_po_id, is read
 * back as po_id by DAOutdepotplan_JST for return notices.
 */
using Cloud.Public;

namespace CALDEREN.JSTInterface.DataAccess
{
    /// <summary>
    /// 生产制造单推送聚水潭（采购单）
    /// </summary>
    public class DAMake_JST
    {
        /// <summary>
        /// 生产制造单表头：收货仓的聚水潭商户，登帐人及日期；单据不存在时为null
        /// </summary>
        public DbObject GetMake(DbBase db, object args)
        {
            // The depot is left-joined, so a missing depot keeps the header but leaves merchantid
            // NULL.
            return db.Single(@"SELECT a.id,a.code,a.depot_id,a.supplier_id,a.comment,a.sure_name,a.set_date,a.sure_date,d.ec_merchantid AS merchantid
FROM u_make a
LEFT JOIN b_depot d ON a.depot_id=d.id
WHERE a.id=@id", args);
        }

        /// <summary>
        /// 是否聚水潭WMS仓
        /// </summary>
        public bool ChkWmsDpt(DbBase db, string depot_id)
        {
            // Uses the same DASell_JST check as the return notice and return receipt classes.
            return new DASell_JST().ChkWmsDpt(db, depot_id);
        }

        /// <summary>
        /// 生产制造单SKU明细
        /// </summary>
        public DbArray GetMakeSub(DbBase db, object args)
        {
            // Sends the b_clothing clothingid code rather than the local clothing_id. Lines whose
            // clothing row is missing are dropped.
            return db.Query(@"SELECT b.clothingid,a.nums,a.s_price,a.plan_date AS plan_arrive_date,a.comment AS remark FROM u_makesub a
INNER JOIN b_clothing b ON a.clothing_id=b.id
WHERE a.code=@id", args);
        }

        /// <summary>
        /// 记录聚水潭采购单号
        /// </summary>
        public int EditMakejst(DbBase db, string id, string po_id)
        {
            // Overwrites any purchase number stored earlier.
            return db.Execute("UPDATE u_make SET ec_po_id=@po_id WHERE id=@id", new { id = id, po_id = po_id });
        }
    }
}
