// Stand-in for the platform's document check and confirm (Cloud.Domain.BusinessLogic.formchksure):
// FormChksureEntity names the document and the user; BLFormChksureVipBalanceRecord sets a
// stored-value record's (vip_balance) check flag, then its confirm flag.
using System;

namespace Cloud.Domain.BusinessLogic.formchksure
{
    public class FormChksureEntity
    {
        public FormChksureEntity(Cloud.Public.DbObject values)
        {
            id = values.GetString("id");
            date = values.GetDateTime("date");
            comment = values.GetString("comment");
        }

        public string id { get; set; }
        public DateTime date { get; set; }
        public string comment { get; set; }
        public string userid { get; set; }
        public string username { get; set; }
    }

    public class BLFormChksureVipBalanceRecord
    {
        private readonly FormChksureEntity entity;

        public BLFormChksureVipBalanceRecord(FormChksureEntity entity) { this.entity = entity; }

        public void Chksure(Cloud.Public.DbBase db) { Set(db, "chksure = 1", "ISNULL(chksure, 0) = 0", "充值单不存在或已审核!"); }

        public void Sure(Cloud.Public.DbBase db) { Set(db, "usesure = 1", "chksure = 1 AND ISNULL(usesure, 0) = 0", "充值单未审核或已确认!"); }

        private void Set(Cloud.Public.DbBase db, string set, string state, string message)
        {
            if (db.Execute("UPDATE vip_balance SET " + set + " WHERE id = @id AND " + state, new { entity.id }) == 0)
                throw new Cloud.Public.ResultException(message);
        }
    }
}
