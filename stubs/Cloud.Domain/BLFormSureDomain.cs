// Stand-in for the platform's document audit and posting service (Cloud.Domain.BusinessLogic.
// BLFormSureDomain): each step sets the document's flags, dates and users that the project's SQL
// reads afterwards, inside the caller's transaction, and nothing more.
using Cloud.Public;

namespace Cloud.Domain.BusinessLogic
{
    public class BLFormSureDomain
    {
        private readonly CloudParamEntity p;
        private readonly DbBase db;

        public BLFormSureDomain(CloudParamEntity p, DbBase db) { this.p = p; this.db = db; }
    }
}
