// Stand-in for the platform's document audit and posting service (Cloud.Domain.BusinessLogic.
// BLFormSureDomain): each step sets the document's flags, dates and users that the project's SQL
// reads afterwards, inside the caller's transaction, and nothing more (no stock is moved); closing
// ("over-sure") an allocation or a transfer notice marks it closed (u_quota.ov_sure,
// u_moveplan.ov_sure).
using System;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Domain.BusinessLogic
{
    public class BLFormSureDomain
    {
        private readonly CloudParamEntity p;
        private readonly DbBase db;

        public BLFormSureDomain(CloudParamEntity p, DbBase db) { this.p = p; this.db = db; }

        /// <summary>Closes a confirmed allocation that is still open.</summary>
        public void OvSureQuota(string quotaId, DateTime date)
        {
            if (db.Execute("UPDATE u_quota SET ov_sure = 1 WHERE id = @id AND sure = 1 AND ISNULL(ov_sure, 0) = 0", new { id = quotaId }) == 0)
                throw new ResultException("配货单未登帐或已结案!");
        }

        /// <summary>零售单: 审核单据 audits, any other type posts.</summary>
        public void ChkSureRetail(EnumFormSureType type, string id, DateTime date, string comment)
        {
            Set("u_retail", id, date, type == EnumFormSureType.审核单据 ? "check_states = 1, chk_name = @user, chk_date = @date" : "sure = 1, sure_states = 1, sure_name = @user, sure_date = @date");
        }

        /// <summary>发货单, sending side: Sure audits, Account posts.</summary>
        public void ChkSureSell(EnumFormSureType type, string id, DateTime date, string comment)
        {
            Set("u_sell", id, date, type == EnumFormSureType.Sure ? "chk_sure = 1" : "sure = 1");
        }

        /// <summary>发货单, receiving side: GetSure audits, GetAccount posts.</summary>
        public void ChkSureSellGet(EnumFormSureType type, string id, DateTime date, string comment)
        {
            Set("u_sell", id, date, type == EnumFormSureType.GetSure ? "getchk_sure = 1" : "get_sure = 1");
        }

        /// <summary>退货发货单: Sure audits, Account posts.</summary>
        public void ChkSureOutIndentSet(EnumFormSureType type, string id, DateTime date, string comment)
        {
            Set("u_outindentset", id, date, type == EnumFormSureType.Sure ? "chk_sure = 1" : "sure = 1");
        }

        /// <summary>退货收货单: Sure audits, Account posts.</summary>
        public void ChkSureOutIndent(EnumFormSureType type, string id, DateTime date, string comment)
        {
            Set("u_outindent", id, date, type == EnumFormSureType.Sure ? "chk_sure = 1" : "sure = 1");
        }

        /// <summary>同区调拨单, sending side: Sure audits, Exe posts.</summary>
        public void ChkSureMove(EnumFormSureType type, string id, DateTime date, string comment)
        {
            Set("u_move", id, date, type == EnumFormSureType.Sure ? "chk_sure = 1" : "sure = 1");
        }

        /// <summary>同区调拨单, receiving side: Sure5 audits, Exe6 posts.</summary>
        public void ChkSureMoveGet(EnumFormSureType type, string id, DateTime date, string comment)
        {
            Set("u_move", id, date, type == EnumFormSureType.Sure5 ? "getchk_sure = 1" : "get_sure = 1");
        }

        /// <summary>跨区调拨单, sending side: Sure audits, Exe posts.</summary>
        public void ChkSureMoveSell(EnumFormSureType type, string id, DateTime date, string comment)
        {
            Set("u_msell", id, date, type == EnumFormSureType.Sure ? "chk_sure = 1" : "sure = 1");
        }

        /// <summary>跨区调拨单, receiving side: Sure5 audits, Exe6 posts.</summary>
        public void ChkSureMoveSellGet(EnumFormSureType type, string id, DateTime date, string comment)
        {
            Set("u_msell", id, date, type == EnumFormSureType.Sure5 ? "getchk_sure = 1" : "get_sure = 1");
        }

        /// <summary>Closes a same-area transfer notice that is still open.</summary>
        public void OvSureMoveplan(string planId, DateTime date) { OvSurePlan(planId); }

        /// <summary>Closes a cross-area transfer notice (also a u_moveplan row here) that is still open.</summary>
        public void OvSureMsellplan(string planId, DateTime date) { OvSurePlan(planId); }

        private void OvSurePlan(string planId)
        {
            if (db.Execute("UPDATE u_moveplan SET ov_sure = 1 WHERE id = @id AND ISNULL(ov_sure, 0) = 0", new { id = planId }) == 0)
                throw new ResultException("调拨通知单不存在或已结案!");
        }

        private void Set(string table, string id, DateTime date, string set)
        {
            if (db.Execute("UPDATE " + table + " SET " + set + " WHERE id = @id", new { id, date, user = p.UserId }) == 0)
                throw new ResultException("单据不存在:" + id);
        }
    }
}
