// Stand-ins for the ERP's total procedures of orders (u_order) and retail slips (u_retail): each
// recomputes the header's totals from the document's payment lines or its lines.
namespace Cloud.Public
{
    public static partial class ErpProcedures
    {
        /// <summary>The order's paid total from its payment lines, and the stored and gift value it
        /// used (u_order.sums, waysums) as the values the retail slip takes over.</summary>
        public static void proc_calc_orderfaccsums(DbFactory db, object[] args)
        {
            db.Execute(@"UPDATE u_order SET ssums = (SELECT ISNULL(SUM(sums), 0) FROM u_orderskfs WHERE code = @id),
                use_balance = ISNULL(sums, 0), use_waysums = ISNULL(waysums, 0) WHERE id = @id", new { id = args[0] });
        }

        /// <summary>The order's real-sales total from its lines.</summary>
        public static void proc_calc_orderfcalcsums(DbFactory db, object[] args)
        {
            db.Execute("UPDATE u_order SET fcalcsums = (SELECT ISNULL(SUM(fcalcsums), 0) FROM u_ordersub WHERE code = @id) WHERE id = @id", new { id = args[0] });
        }

        /// <summary>The retail slip's paid total from its payment lines.</summary>
        public static void proc_calc_retailfaccsums(DbFactory db, object[] args)
        {
            db.Execute("UPDATE u_retail SET ssums = (SELECT ISNULL(SUM(sums), 0) FROM u_retailskfs WHERE pid = @id) WHERE id = @id", new { id = args[0] });
        }

        /// <summary>The retail slip's real-sales total from its lines.</summary>
        public static void proc_calc_retailfcalcsums(DbFactory db, object[] args)
        {
            db.Execute("UPDATE u_retail SET fcalcsums = (SELECT ISNULL(SUM(fcalcsums), 0) FROM u_retailsub WHERE code = @id) WHERE id = @id", new { id = args[0] });
        }
    }
}
