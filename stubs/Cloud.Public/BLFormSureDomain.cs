// Stand-in for the platform's document posting service (Cloud.Domain.BusinessLogic): closing
// ("over-sure") an allocation marks it closed (u_quota.ov_sure), which the project's SQL reads;
// posting a retail slip at the till marks it posted (u_retail.sure, which the member queries
// read). The stock postings that go with them are the platform's and are not rebuilt.
using System;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Domain.BusinessLogic
{
    public class BLFormSureDomain
    {
        private readonly DbBase db;

        public BLFormSureDomain(CloudParamEntity p, DbBase db) { this.db = db; }

        /// <summary>Closes a confirmed allocation that is still open.</summary>
        public void OvSureQuota(string quotaId, DateTime date)
        {
            if (db.Execute("UPDATE u_quota SET ov_sure = 1 WHERE id = @id AND sure = 1 AND ISNULL(ov_sure, 0) = 0", new { id = quotaId }) == 0)
                throw new ResultException("配货单未登帐或已结案!");
        }

        public void ChkSureRetail(EnumFormSureType type, string id, DateTime date, string comment)
        {
            if (type == EnumFormSureType.F2_POS) db.Update("u_retail", new { sure = 1 }, new { id });
        }
    }
}
