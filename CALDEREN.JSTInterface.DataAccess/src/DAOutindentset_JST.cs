/*
 * Reads a return receipt's header and SKU lines for pushing to JST, then records the JST in/out
 * number on u_outindent. The header pairs the receiving depot's JST ids with contact details of
 * the returning store.
 */
using Cloud.Public;

namespace CALDEREN.JSTInterface.DataAccess
{
    /// <summary>
    /// 退货收货单推送聚水潭
    /// </summary>
    public class DAOutindentset_JST
    {
        /// <summary>
        /// 退货收货单表头：收货仓的聚水潭商户、仓库，退货店铺的联系信息；单据不存在时为null
        /// </summary>
        public DbObject GetOutindent(DbBase db, object args)
        {
            // Both depots are left-joined. get_phone prefers st_phone and falls back to st_tel.
            return db.Single(@"SELECT a.id,a.code,a.depot_id,a.comment,d.ec_merchantid AS merchantid,d.ec_depotid,
    s.s_name AS get_depotid,ISNULL(s.st_phone,s.st_tel) AS get_phone,s.st_province AS get_province,s.st_add AS get_address
FROM u_outindent a
LEFT JOIN b_depot d ON a.depot_id=d.id
LEFT JOIN b_depot s ON a.setdepot_id=s.id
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
        /// 退货收货单SKU明细
        /// </summary>
        public DbArray GetOutindentSub(DbBase db, string id)
        {
            // Sends the b_clothing clothingid code for each line.
            return db.Query(@"SELECT b.clothingid,a.nums FROM u_outindentsub a
INNER JOIN b_clothing b ON a.clothing_id=b.id
WHERE a.code=@id", new { id = id });
        }

        /// <summary>
        /// 记录聚水潭出入库单号
        /// </summary>
        public int EditOutindentsetjst(DbBase db, string id, string io_id)
        {
            // Overwrites any JST number stored earlier.
            return db.Execute("UPDATE u_outindent SET ec_io_id=@io_id WHERE id=@id", new { id = id, io_id = io_id });
        }
    }
}
