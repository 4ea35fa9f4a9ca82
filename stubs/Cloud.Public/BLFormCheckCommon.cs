// Stand-in for the platform's closed-period check (Cloud.Domain.BusinessLogic.business.
// BLFormCheckCommon): a depot's books are closed up to b_depot.lockzm_date, and no document of
// that depot may be dated on or before it.
using System;
using Cloud.Public;

namespace Cloud.Domain.BusinessLogic.business
{
    public class BLFormCheckCommon
    {
        public BLFormCheckCommon(CloudParamEntity p) { }

        public void CheckLockzmDate(DbBase db, string depotId, DateTime date)
        {
            DbObject depot = db.QueryItem("SELECT lockzm_date FROM b_depot WHERE id = @depotId AND CAST(lockzm_date AS DATE) >= CAST(@date AS DATE)", new { depotId, date });
            if (depot.Count > 0)
                throw new ResultException("店铺已锁账至" + depot.GetDateTime("lockzm_date").ToString("yyyy-MM-dd") + "，不能处理" + date.ToString("yyyy-MM-dd") + "的单据!");
        }
    }
}
