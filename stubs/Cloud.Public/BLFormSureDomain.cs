// Stand-in for the platform's document posting service (Cloud.Domain.BusinessLogic): posting a
// retail slip at the till marks it posted (u_retail.sure, which the member queries read). The
// stock postings that go with it are the platform's and are not rebuilt.
using System;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Domain.BusinessLogic
{
    public class BLFormSureDomain
    {
        private readonly DbBase db;

        public BLFormSureDomain(CloudParamEntity p, DbBase db) { this.db = db; }

        public void ChkSureRetail(EnumFormSureType type, string id, DateTime date, string comment)
        {
            if (type == EnumFormSureType.F2_POS) db.Update("u_retail", new { sure = 1 }, new { id });
        }
    }
}
