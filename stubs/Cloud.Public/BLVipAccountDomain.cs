// Stand-in for the platform's member-account service (Cloud.Domain.BusinessLogic.BLVipAccountDomain):
// posts a confirmed document to each of its members' account (vip_account) and adds the account
// movement (vip_account_records) that the member history reads.
using Cloud.Public;

namespace Cloud.Domain.BusinessLogic
{
    public class BLVipAccountDomain
    {
        public BLVipAccountDomain(CloudParamEntity p) { }

        /// <summary>A checked points change (vip_jfchange): movement type 1.</summary>
        public void JFChangeSure(DbBase db, string id)
        {
            Post(db, id, @"SELECT s.vipid AS vipuser_id, 1 AS formtype, s.centum, 0 AS balance, 0 AS waysums
                           FROM vip_jfchange j INNER JOIN vip_jfchangesub s ON s.jfid = j.id WHERE j.id = @id AND j.chksure = 1");
        }

        /// <summary>A confirmed stored-value record (vip_balance): movement type 10 top-up, 11 reversal.</summary>
        public void VipBalanceRecordSure(DbBase db, string id)
        {
            Post(db, id, @"SELECT s.vipuser_id, 10 + ISNULL(b.typeid, 0) AS formtype, 0 AS centum, s.balance, s.waysums
                           FROM vip_balance b INNER JOIN vip_balancesub s ON s.code = b.id WHERE b.id = @id AND b.usesure = 1");
        }

        /// <summary>A posted retail slip of a member: its real-sales value times the card type's
        /// points rate (vip_type.p1004, 1 when unset) as points, movement type 0; the stored and
        /// gift value it used, type 12; its real-sales value added to the member's spending.</summary>
        public void RetailSure(DbBase db, string id)
        {
            Post(db, id, @"SELECT a.vipuser_id, 0 AS formtype, ISNULL(a.fcalcsums, 0) * ISNULL(t.p1004, 1) AS centum, 0 AS balance, 0 AS waysums
                           FROM u_retail a LEFT JOIN vip_user u ON u.id = a.vipuser_id LEFT JOIN vip_cardvip c ON c.id = u.vipcard_id
                               LEFT JOIN vip_type t ON t.id = c.viptype_id WHERE a.id = @id AND ISNULL(a.vipuser_id, '') <> ''
                           UNION ALL SELECT vipuser_id, 12, 0, -ISNULL(use_balance, 0), -ISNULL(use_waysums, 0) FROM u_retail
                           WHERE id = @id AND ISNULL(vipuser_id, '') <> '' AND (ISNULL(use_balance, 0) <> 0 OR ISNULL(use_waysums, 0) <> 0)");
            db.Execute(@"UPDATE vip_account SET sssums = ISNULL(sssums, 0) + (SELECT ISNULL(fcalcsums, 0) FROM u_retail WHERE id = @id)
                         WHERE vipuser_id = (SELECT vipuser_id FROM u_retail WHERE id = @id)", new { id });
        }

        private static void Post(DbBase db, string id, string lines)
        {
            foreach (DbObject line in db.Query(lines, new { id }))
                db.Execute(@"IF NOT EXISTS (SELECT 1 FROM vip_account WHERE vipuser_id = @vipuser_id)
                                 INSERT INTO vip_account (vipuser_id, balance, waysums, centum, sssums) VALUES (@vipuser_id, 0, 0, 0, 0)
                             UPDATE vip_account SET centum = ISNULL(centum, 0) + @centum, balance = ISNULL(balance, 0) + @balance,
                                 waysums = ISNULL(waysums, 0) + @waysums WHERE vipuser_id = @vipuser_id
                             INSERT INTO vip_account_records (vipuser_id, sure_date, formtype, centum, bill_id, balance, waysums)
                                 VALUES (@vipuser_id, GETDATE(), @formtype, @centum, @id, @balance, @waysums)", new object[] { line, new { id } });
        }
    }
}
