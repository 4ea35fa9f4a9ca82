/*
 * Reads a return notice's header and SKU lines for pushing to JST as a purchase return, then
 * records the JST document number on u_outdepotplan. The header links back to the make order's JST
 * purchase number.
 */
using Cloud.Public;

namespace CALDEREN.JSTInterface.DataAccess
{
    /// <summary>
    /// 退厂通知单推送聚水潭
    /// </summary>
    public class DAOutdepotplan_JST
    {
        /// <summary>
        /// 退厂通知单表头：退货仓的聚水潭商户、仓库，来源生产制造单已推送的聚水潭采购单号；单据不存在时为null
        /// </summary>
        public DbObject GetOutdepotplan(DbBase db, object args)
        {
            // po_id arrives through cz_id from u_make. It is NULL when the notice has no make
            // order or that order was never pushed.
            return db.Single(@"SELECT a.id,a.code,a.depot_id,a.supplier_id,a.comment,d.ec_merchantid AS merchantid,d.ec_depotid,m.ec_po_id AS po_id
FROM u_outdepotplan a
LEFT JOIN b_depot d ON a.depot_id=d.id
LEFT JOIN u_make m ON a.cz_id=m.id
WHERE a.id=@id", args);
        }

        /// <summary>
        /// 是否聚水潭WMS仓
        /// </summary>
        public bool ChkWmsDpt(DbBase db, string depot_id)
        {
            return new DASell_JST().ChkWmsDpt(db, depot_id);
        }

        /// <summary>
        /// 退厂通知单SKU明细
        /// </summary>
        public DbArray GetOutdepotplanSub(DbBase db, object args)
        {
            // Sends the b_clothing clothingid code for each line.
            return db.Query(@"SELECT b.clothingid,a.nums FROM u_outdepotplansub a
INNER JOIN b_clothing b ON a.clothing_id=b.id
WHERE a.code=@id", args);
        }

        /// <summary>
        /// 记录聚水潭采购退货单号
        /// </summary>
        public int EditOutdepotplanjst(DbBase db, string id, string io_id)
        {
            // Overwrites any JST document number stored earlier.
            return db.Execute("UPDATE u_outdepotplan SET ec_io_id=@io_id WHERE id=@id", new { id = id, io_id = io_id });
        }
    }
}
