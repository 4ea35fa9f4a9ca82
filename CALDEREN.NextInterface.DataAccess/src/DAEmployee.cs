/*
 * Reads and updates employee rows in b_employe. query and EmployeeInfoByOne use the same column
 * mapping. Sex text becomes 1 for '男', 2 for '女' and 0 otherwise, and states 1 becomes freeze 0
 * while any other value becomes freeze 1. EmployeeQuit writes a freeze value back as states, and
 * EmployeeToShop moves an employee to another depot. Each method runs one statement on the
 * DbFactory passed in.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace CALDEREN.NextInterface.DataAccess
{
    public class DAEmployee
    {
        #region 分页查询营业员数据
        /// <summary>
        /// 分页查询营业员数据
        /// </summary>
        public DbPageTable query(DbFactory db, DbPageTable pt, DbObject p)
        {
            StringBuilder sb = new StringBuilder();
            // The inner join on depot_id = B.id drops employees whose depot_id matches no depot.
            // Because only states = 1 rows are kept, freeze is always 0 in this list.
            sb.AppendLine(@"SELECT
                                    A.code AS [employeeid] ,
                                    A.[name] AS [names] ,
                                    B.[depotid] ,
                                    isnull(A.[st_phone],'') AS [telephone] ,
                                    ISNULL(A.[st_dut], '') AS post ,
                                    (CASE ISNULL(a.st_sex,'') WHEN '男' THEN 1 WHEN '女' THEN '2' ELSE 0 END) AS sex,
                                    (CASE CONVERT(INT, ISNULL(A.[states], 0)) WHEN 1 THEN 0 ELSE 1 END) AS freeze, --0：在职 1：离职
                                    CAST([A].[updatetime] AS BIGINT) AS tsp
                                FROM
                                    [dbo].[b_employe] A
                                    INNER JOIN [dbo].[b_depot] B ON A.[depot_id] = B.[id]
                                WHERE
                                    1 = 1 
                                    --AND ISNULL(A.by_ecgue, 0) = 1 --导购
                                    AND ISNULL(A.[states], 0) = 1
                                    --AND isnull(A.[st_phone],'')!=''
                            ");
            if (p.ContainsKey("tsp") && !string.IsNullOrEmpty(p.GetString("tsp")))
            {
                // This is the same tsp rule as the depot list: tsp above 0 keeps rows updated at
                // or after it, and 0 or less keeps every row.
                sb.AppendLine(" and (case when @tsp>0 then CAST([A].[updatetime] AS BIGINT) else 0 end)>=@tsp ");
            }
            pt.Sql = sb.ToString();
            // The key columns are the aliases depotid and employeeid.
            pt.PrimaryKey = " depotid,employeeid ";
            return db.PageQuery(pt, new
            {
                tsp = p.GetInt64("tsp")
            });
        }
        #endregion

        #region 营业员查询
        public DbObject EmployeeInfoByOne(DbFactory db, DbObject p)
        {
            // There is no states filter here, so a departed employee is still found and comes back
            // with freeze 1. Employees with no matching depot are still dropped by the inner join.
            string sql = @"select
                                    A.id,
                                    A.code AS [employeeid] ,
                                    A.[name] AS [employeename] ,
                                    B.[depotid] ,
                                    A.[st_phone] AS [telephone] ,
                                    ISNULL(A.[st_dut], '') AS post ,
                                    (CASE ISNULL(a.st_sex,'') WHEN '男' THEN 1 WHEN '女' THEN '2' ELSE 0 END) AS sex,
                                    (CASE CONVERT(INT, ISNULL(A.[states], 0)) WHEN 1 THEN 0 ELSE 1 END) AS freeze, --0：在职 1：离职
                                    CAST([A].[updatetime] AS BIGINT) AS tsp
                                FROM
                                    [dbo].[b_employe] A
                                    INNER JOIN [dbo].[b_depot] B ON A.[depot_id] = B.[id]
                                where A.code=@employeeid  ";
            return db.QueryItem(sql, new
            {
                employeeid = p.GetString("employeeid")
            });
        }
        #endregion

        #region 离职
        public int EmployeeQuit(DbFactory db, DbObject p)
        {
            // The write is skipped when states already equals the new value, so the return value
            // is 0 for a repeat request or an unknown code. freeze is inverted into states, as the
            // queries read it: freeze 1 (left) is states 0, freeze 0 (active) is states 1.
            string sql = "update [dbo].[b_employe] set states=@states  where code=@employeeid AND ISNULL(states,0) !=@states ";

            // Any freeze value other than 1, 0 included, is written as states 1.
            return db.Execute(sql, new
            {
                employeeid = p.GetValue("employeeid"),
                states = p.GetInt32("freeze") == 1 ? 0 : 1
            });
        }
        #endregion

        #region 调岗
        /// <summary>
        /// p must carry id, which is the b_depot internal id that the queries join on (not the
        /// depotid code), and employeeid, which is the employee code. Every row with that code is
        /// moved.
        /// </summary>
        public int EmployeeToShop(DbFactory db, object p) 
        {
            string sql = "update [dbo].[b_employe] set depot_id=@id  where code=@employeeid  ";

            return db.Execute(sql, p);
        }
        #endregion
    }
}
