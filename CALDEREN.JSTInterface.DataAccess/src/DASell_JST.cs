/*
 * Reads a delivery note for sending to JST and records the outcome. GetSell and GetSellSub supply
 * the header and SKU lines, EditSelljst stores the returned io_id, and ChkWmsDpt tells whether a
 * depot is flagged ec_wms.
 */
using Cloud.Public;

namespace CALDEREN.JSTInterface.DataAccess
{
    /// <summary>
    /// 发货单推送聚水潭
    /// </summary>
    public class DASell_JST
    {
        /// <summary>
        /// 发货单表头：发货仓的聚水潭商户、仓库，收货店铺的联系信息；单据不存在时为null
        /// </summary>
        public DbObject GetSell(DbBase db, object args)
        {
            // LEFT JOINs keep the note when a depot is missing, leaving its fields NULL; st_tel is
            // used when st_phone is NULL.
            return db.Single(@"SELECT a.id,a.code,a.setdepot_id,a.comment,s.ec_merchantid AS merchantid,s.ec_depotid,
    d.s_name AS get_depotid,ISNULL(d.st_phone,d.st_tel) AS get_phone,d.st_province AS get_province,d.st_add AS get_address
FROM u_sell a
LEFT JOIN b_depot s ON a.setdepot_id=s.id
LEFT JOIN b_depot d ON a.depot_id=d.id
WHERE a.id=@id", args);
        }

        /// <summary>
        /// 是否聚水潭WMS仓
        /// </summary>
        public bool ChkWmsDpt(DbBase db, string depot_id)
        {
            // A NULL ec_wms counts as not a WMS depot.
            return db.ExistsSql("SELECT 1 FROM b_depot WHERE id=@depot_id AND ISNULL(ec_wms,0)=1", new { depot_id = depot_id });
        }

        /// <summary>
        /// 发货单SKU明细
        /// </summary>
        public DbArray GetSellSub(DbBase db, object args)
        {
            // Sends b_clothing's clothingid code rather than the internal clothing id.
            return db.Query(@"SELECT b.clothingid,a.nums FROM u_sellsub a
INNER JOIN b_clothing b ON a.clothing_id=b.id
WHERE a.code=@id", args);
        }

        /// <summary>
        /// 记录聚水潭出入库单号
        /// </summary>
        public int EditSelljst(DbBase db, string id, string io_id)
        {
            // Returns the rows changed, which is 0 when no note has this id.
            return db.Execute("UPDATE u_sell SET ec_io_id=@io_id WHERE id=@id", new { id = id, io_id = io_id });
        }
    }
}
