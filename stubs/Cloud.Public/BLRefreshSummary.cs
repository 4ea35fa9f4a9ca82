// Stand-in for the platform's total refresh (Cloud.Public.BusinessLogic.domain.BLRefreshSummary):
// recomputes a document's totals on its header from its lines.
namespace Cloud.Public.BusinessLogic.domain
{
    public class BLRefreshSummary
    {
        /// <summary>A stored-value record's top-up (zsums) and gift (wsums) totals from its lines.</summary>
        public void RefreshVipBalanceRecord(DbBase db, string id)
        {
            db.Execute(@"UPDATE vip_balance SET zsums = ISNULL((SELECT SUM(balance) FROM vip_balancesub WHERE code = @id), 0),
                         wsums = ISNULL((SELECT SUM(waysums) FROM vip_balancesub WHERE code = @id), 0) WHERE id = @id", new { id });
        }
    }
}
