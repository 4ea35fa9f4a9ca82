/*
 * Reads a transfer notice's header and SKU lines for pushing to JST, then flags the notice as
 * synced through ec_sync. The header carries the JST ids of both the sending and the receiving
 * depot, plus the sender's token.
 */
using Cloud.Public;

namespace CALDEREN.JSTInterface.DataAccess
{
    /// <summary>
    /// 同区/跨区调拨通知单推送聚水潭
    /// </summary>
    public class DAMoveplan_JST
    {
        /// <summary>
        /// 调拨通知单表头：同一商户内为同区调拨，否则为跨区；两端的聚水潭商户、仓库及发货方token
        /// </summary>
        public DbObject GetMoveplan(DbBase db, object args)
        {
            // Both depots are left-joined, so an unknown depot gives NULL ids instead of dropping
            // the notice. The label compares the notice's own two merchant ids.
            return db.QueryItem(@"SELECT a.id,a.code,a.set_date,a.comment,
    CASE WHEN a.setmerchant_id=a.merchant_id THEN N'同区调拨' ELSE N'跨区调拨' END AS d_type_desc,
    s.ec_depotid AS setec_depotid,s.ec_merchantid AS setmerchantid,s.ec_token AS settoken,d.ec_depotid,d.ec_merchantid AS merchantid
FROM u_moveplan a
LEFT JOIN b_depot s ON a.setdepot_id=s.id
LEFT JOIN b_depot d ON a.depot_id=d.id
WHERE a.id=@id", args);
        }

        /// <summary>
        /// 调拨通知单SKU明细
        /// </summary>
        public DbArray GetMoveplanSub(DbBase db, object args)
        {
            // Lines whose clothing row is missing are dropped by the inner join.
            return db.Query(@"SELECT b.clothingid,a.nums FROM u_moveplansub a
INNER JOIN b_clothing b ON a.clothing_id=b.id
WHERE a.code=@id", args);
        }

        /// <summary>
        /// 标识已同步聚水潭
        /// </summary>
        public int EditMoveplanjst(DbBase db, string id)
        {
            // In this class ec_sync is only ever set to 1, never cleared.
            return db.Execute("UPDATE u_moveplan SET ec_sync=1 WHERE id=@id", new { id = id });
        }
    }
}
