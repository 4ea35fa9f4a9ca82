// Stand-in for the platform's total refresh (Cloud.Public.BusinessLogic.domain.BLRefreshSummary):
// recomputes a document's totals on its header from its lines (keyed by code).
namespace Cloud.Public.BusinessLogic.domain
{
    public class BLRefreshSummary
    {
        /// <summary>u_order's quantity and value totals, which the indent copies.</summary>
        public void RefreshOrderFooter(DbBase db, string orderId)
        {
            Refresh(db, "u_order", "u_ordersub", orderId, ", xpsums = s.xpsums, jcsums = s.jcsums, jpsums = s.jpsums");
        }

        public void RefreshQuota(DbBase db, string quotaId) { Refresh(db, "u_quota", "u_quotasub", quotaId, ""); }

        public void RefreshSell(DbBase db, string sellId) { Refresh(db, "u_sell", "u_sellsub", sellId, ""); }

        /// <summary>A stored-value record's top-up (zsums) and gift (wsums) totals from its lines.</summary>
        public void RefreshVipBalanceRecord(DbBase db, string id)
        {
            db.Execute(@"UPDATE vip_balance SET zsums = ISNULL((SELECT SUM(balance) FROM vip_balancesub WHERE code = @id), 0),
                         wsums = ISNULL((SELECT SUM(waysums) FROM vip_balancesub WHERE code = @id), 0) WHERE id = @id", new { id });
        }

        private static void Refresh(DbBase db, string table, string lines, string id, string more)
        {
            db.Execute("UPDATE " + table + " SET znums = s.znums, spsums = s.spsums" + more + @" FROM (SELECT ISNULL(SUM(nums), 0) AS znums,
                ISNULL(SUM(nums * s_price), 0) AS spsums, ISNULL(SUM(nums * x_price), 0) AS xpsums, ISNULL(SUM(nums * j_cost), 0) AS jcsums,
                ISNULL(SUM(nums * j_price), 0) AS jpsums FROM " + lines + " WHERE code = @id) s WHERE " + table + ".id = @id", new { id });
        }
    }
}
