// Stand-in for the platform's total refresh (Cloud.Public.BusinessLogic.domain.BLRefreshSummary):
// recomputes a document's totals on its header from its lines.
namespace Cloud.Public.BusinessLogic.domain
{
    public class BLRefreshSummary
    {
        /// <summary>u_order's quantity and value totals from its lines (u_ordersub.code).</summary>
        public void RefreshOrderFooter(DbBase db, string orderId)
        {
            db.Execute(@"UPDATE u_order SET
                znums = (SELECT ISNULL(SUM(nums), 0) FROM u_ordersub WHERE code = @id),
                spsums = (SELECT ISNULL(SUM(nums * s_price), 0) FROM u_ordersub WHERE code = @id),
                xpsums = (SELECT ISNULL(SUM(nums * x_price), 0) FROM u_ordersub WHERE code = @id),
                jcsums = (SELECT ISNULL(SUM(nums * j_cost), 0) FROM u_ordersub WHERE code = @id),
                jpsums = (SELECT ISNULL(SUM(nums * j_price), 0) FROM u_ordersub WHERE code = @id),
                zt_sums = (SELECT ISNULL(SUM(t_sums), 0) FROM u_ordersub WHERE code = @id)
                WHERE id = @id", new { id = orderId });
        }

        /// <summary>A stored-value record's top-up (zsums) and gift (wsums) totals from its lines.</summary>
        public void RefreshVipBalanceRecord(DbBase db, string id)
        {
            db.Execute(@"UPDATE vip_balance SET zsums = ISNULL((SELECT SUM(balance) FROM vip_balancesub WHERE code = @id), 0),
                         wsums = ISNULL((SELECT SUM(waysums) FROM vip_balancesub WHERE code = @id), 0) WHERE id = @id", new { id });
        }
    }
}
