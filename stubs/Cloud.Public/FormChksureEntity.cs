// Stand-in for the platform's document check and confirm (Cloud.Domain.BusinessLogic.formchksure):
// FormChksureEntity names the document and the user; BLFormChksureIndent sets an indent's
// (u_indent) check flag, then its confirm flag.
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

        public void Chksure(DbBase db) { Set(db, "chk_sure = 1", "ISNULL(chk_sure, 0) = 0", "订货单不存在或已审核!"); }

        public void Sure(DbBase db) { Set(db, "sure = 1", "chk_sure = 1 AND ISNULL(sure, 0) = 0", "订货单未审核或已登帐!"); }

        private void Set(DbBase db, string set, string state, string message)
        {
            if (db.Execute("UPDATE u_indent SET " + set + " WHERE id = @id AND " + state, new { entity.id }) == 0)
                throw new ResultException(message);
        }
    }
}
