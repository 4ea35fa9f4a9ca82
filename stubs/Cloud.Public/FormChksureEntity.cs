// Stand-in for the platform's document check and confirm (Cloud.Domain.BusinessLogic.formchksure):
// FormChksureEntity names the document and the user; BLFormChksureIndent sets an indent's
// (u_indent) check flag, then its confirm flag; BLFormChksureVipBalanceRecord does the same for a
// stored-value record (vip_balance).
using System;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Domain.BusinessLogic.formchksure
{
    public class FormChksureEntity
    {
        public FormChksureEntity(DbObject values)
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
        public EnumFormSureType states { get; set; }
    }

    public class BLFormChksureIndent
    {
        private readonly FormChksureEntity entity;

        public BLFormChksureIndent(FormChksureEntity entity) { this.entity = entity; }

        public void Chksure(DbBase db) { FormFlags.Set(db, "u_indent", entity.id, "chk_sure = 1", "ISNULL(chk_sure, 0) = 0", "订货单不存在或已审核!"); }

        public void Sure(DbBase db) { FormFlags.Set(db, "u_indent", entity.id, "sure = 1", "chk_sure = 1 AND ISNULL(sure, 0) = 0", "订货单未审核或已登帐!"); }
    }

    public class BLFormChksureVipBalanceRecord
    {
        private readonly FormChksureEntity entity;

        public BLFormChksureVipBalanceRecord(FormChksureEntity entity) { this.entity = entity; }

        public void Chksure(DbBase db) { FormFlags.Set(db, "vip_balance", entity.id, "chksure = 1", "ISNULL(chksure, 0) = 0", "充值单不存在或已审核!"); }

        public void Sure(DbBase db) { FormFlags.Set(db, "vip_balance", entity.id, "usesure = 1", "chksure = 1 AND ISNULL(usesure, 0) = 0", "充值单未审核或已确认!"); }
    }
}

namespace Cloud.Public
{
    internal static class FormFlags
    {
        /// <summary>Sets a document's flag when it is in the state the step needs; else refuses.</summary>
        public static void Set(DbBase db, string table, string id, string set, string state, string message)
        {
            if (db.Execute("UPDATE " + table + " SET " + set + " WHERE id = @id AND " + state, new { id }) == 0)
                throw new ResultException(message);
        }
    }
}
