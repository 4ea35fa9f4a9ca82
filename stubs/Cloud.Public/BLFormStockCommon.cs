// Stand-in for the platform's stock posting (Cloud.Public.BusinessLogic.stock.BLFormStockCommon): a
// posted receipt adds its lines to its depot's stock, a posted return to a supplier takes them off
// (view_b_stock, which the project's stock queries read).
using Cloud.Public;

namespace Cloud.Public.BusinessLogic.stock
{
    public class BLFormStockCommon
    {
        public BLFormStockCommon(CloudParamEntity p) { }

        /// <summary>入库单</summary>
        public void FormIndepot(DbBase db, string id) { Post(db, "u_indepot", id, 1); }

        /// <summary>出厂单</summary>
        public void FormOutdepot(DbBase db, string id) { Post(db, "u_outdepot", id, -1); }

        private static void Post(DbBase db, string table, string id, int sign)
        {
            foreach (DbObject line in db.Query("SELECT h.depot_id, s.clothing_id, SUM(s.nums) AS nums FROM " + table + " h INNER JOIN " + table + "sub s ON s.code = h.id WHERE h.id = @id GROUP BY h.depot_id, s.clothing_id", new { id }))
            {
                var stock = new { depot_id = line.GetValue("depot_id"), clothing_id = line.GetValue("clothing_id"), nums = sign * line.GetInt32("nums") };
                if (db.Execute("UPDATE view_b_stock SET k_num = k_num + @nums, p_num = p_num + @nums WHERE depot_id = @depot_id AND clothing_id = @clothing_id", stock) == 0)
                    db.Insert("view_b_stock", new { stock.clothing_id, stock.depot_id, k_num = stock.nums, p_num = stock.nums });
            }
        }
    }
}
