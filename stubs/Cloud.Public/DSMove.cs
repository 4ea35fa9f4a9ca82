// Stand-in for the platform's transfer services (Cloud.DataService.BusinessLogic): checking,
// confirming and receiving a same-area transfer (u_move), a cross-area transfer (u_msell) or a
// transfer notice (u_moveplan) moves the document's state on: 1 checked, 2 confirmed, 3 received.
// The stock postings that go with them are the platform's and are not rebuilt.
using System;
using Cloud.Public;

namespace Cloud.DataService.BusinessLogic
{
    public abstract class DSTransfer
    {
        private readonly string table;

        protected DSTransfer(string table) { this.table = table; }

        private void State(DbBase db, string id, int states)
        {
            db.Update(table, new { states }, new { id });
        }

        public void ChkSure(DbBase db, string id, DateTime date, string comment) { State(db, id, 1); }

        public void Sure(DbBase db, string id, DateTime date, string comment) { State(db, id, 2); }

        public void GetSure(DbBase db, string id, DateTime date, string comment) { State(db, id, 3); }
    }

    public class DSMove : DSTransfer
    {
        public DSMove(CloudParamEntity p) : base("u_move") { }
    }

    public class DSMsell : DSTransfer
    {
        public DSMsell(CloudParamEntity p) : base("u_msell") { }
    }

    public class DSMovePlan : DSTransfer
    {
        public DSMovePlan(CloudParamEntity p) : base("u_moveplan") { }
    }
}
