// Stand-ins for the platform's data services (Cloud.DataService.BusinessLogic): checking and
// confirming an allocation (u_quota) or a stock-take (u_inventory) sets its check flag, then its
// confirm flag, which the project's SQL reads; DSFormPublic tells a store from a warehouse by its
// type (view_dptype).
using System;
using Cloud.Public;

namespace Cloud.DataService.BusinessLogic
{
    public class DSQuota
    {
        public DSQuota(CloudParamEntity p) { }

        public void ChkSure(DbBase db, string id, DateTime date, string comment) { FormFlags.Set(db, "u_quota", id, "chk_sure = 1", "ISNULL(chk_sure, 0) = 0", "配货单不存在或已审核!"); }

        public void Sure(DbBase db, string id, DateTime date, string comment) { FormFlags.Set(db, "u_quota", id, "sure = 1", "chk_sure = 1 AND ISNULL(sure, 0) = 0", "配货单未审核或已登帐!"); }
    }

    public class DSInventory
    {
        public DSInventory(CloudParamEntity p) { }

        public void Chksure(DbBase db, string id, DateTime date, string comment) { FormFlags.Set(db, "u_inventory", id, "chk_sure = 1", "ISNULL(chk_sure, 0) = 0", "盘点单不存在或已审核!"); }

        public void Sure(DbBase db, string id, DateTime date, string comment) { FormFlags.Set(db, "u_inventory", id, "sure = 1", "chk_sure = 1 AND ISNULL(sure, 0) = 0", "盘点单未审核或已登帐!"); }
    }

    public class DSFormPublic
    {
        /// <summary>True when the depot is not a store: its type's name does not name a shop (店).</summary>
        public bool CheckDepotForStore(DbBase db, string depotId)
        {
            return !db.ExistsSql("SELECT 1 FROM b_depot a INNER JOIN view_dptype b ON a.d_type = b.d_type WHERE a.id = @id AND b.typename LIKE '%店%'", new { id = depotId });
        }
    }
}
