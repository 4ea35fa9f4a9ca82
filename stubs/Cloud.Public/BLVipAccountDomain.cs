// Stand-in for the platform's member-account service (Cloud.Domain.BusinessLogic): posts a
// document's points and stored-value movements to the member's account (vip_account) and its
// history (vip_account_records).
using Cloud.Public;

namespace Cloud.Domain.BusinessLogic
{
    public class BLVipAccountDomain
    {
        public BLVipAccountDomain(CloudParamEntity p) { }

        /// <summary>A posted retail slip of a member: its real-sales value times the card type's
        /// points rate (vip_type.p1004, 1 when unset) as points (formtype 0), and the stored and
        /// gift value it used (formtype 12).</summary>
        public void RetailSure(DbBase db, string retailId)
        {
            if (string.IsNullOrEmpty(db.QueryItem("SELECT vipuser_id FROM u_retail WHERE id = @id", new { id = retailId }).GetString("vipuser_id"))) return;
            DbObject r = db.QueryItem(@"SELECT a.vipuser_id, ISNULL(a.fcalcsums, 0) * ISNULL(t.p1004, 1) AS centum, ISNULL(a.fcalcsums, 0) AS sssums,
                    -ISNULL(a.use_balance, 0) AS balance, -ISNULL(a.use_waysums, 0) AS waysums, GETDATE() AS sure_date, a.id AS bill_id
                FROM u_retail a LEFT JOIN vip_user u ON a.vipuser_id = u.id LEFT JOIN vip_cardvip c ON u.vipcard_id = c.id LEFT JOIN vip_type t ON c.viptype_id = t.id
                WHERE a.id = @id", new { id = retailId });
            db.Execute(@"IF NOT EXISTS (SELECT 1 FROM vip_account WHERE vipuser_id = @vipuser_id) INSERT INTO vip_account (vipuser_id, balance, waysums, centum, sssums) VALUES (@vipuser_id, 0, 0, 0, 0)
                UPDATE vip_account SET centum = ISNULL(centum, 0) + @centum, sssums = ISNULL(sssums, 0) + @sssums, balance = ISNULL(balance, 0) + @balance, waysums = ISNULL(waysums, 0) + @waysums WHERE vipuser_id = @vipuser_id
                INSERT INTO vip_account_records (vipuser_id, sure_date, formtype, centum, bill_id) VALUES (@vipuser_id, @sure_date, 0, @centum, @bill_id)
                IF @balance <> 0 OR @waysums <> 0 INSERT INTO vip_account_records (vipuser_id, sure_date, formtype, bill_id, balance, waysums) VALUES (@vipuser_id, @sure_date, 12, @bill_id, @balance, @waysums)", r);
        }

        public void VipBalanceRecordSure(DbBase db, string balanceId) { }
    }
}
