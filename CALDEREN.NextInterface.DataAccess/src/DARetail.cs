/*
 * Runs the SQL behind a retail order workflow. Each method takes a database handle and issues one
 * parameterized statement or one table insert, update or delete, with anonymous objects supplying
 * the named parameters. The methods cover several jobs: checking and looking up master data such
 * as clothing, employees, members, depots and payment methods; writing orders with their line,
 * employee and payment rows; recomputing order totals; reading orders back and writing retail,
 * move and msell rows; looking up member top-ups; and recording online orders. The class holds no
 * fields, so methods depend on one another only through the rows they read and write. For example,
 * AddOrderEmp and calcSums read u_ordersub, so the order lines must be written before either is
 * called.
 */
using System;
using System.Linq;
using System.Text;

using System.Data;

using Cloud.Public;
using Cloud.Public.Entity;
using System.Data.SqlClient;

namespace CALDEREN.NextInterface.DataAccess
{
    public class DARetail
    {
        /// <summary>
        /// Maps a clothing code to the internal id of its b_clothing row. An unknown code returns
        /// an empty string rather than null, so callers must test for "".
        /// </summary>
        public String GetClothingId(DbFactory db, String clothingid)
        {
            DbObject row = db.QueryItem("SELECT id from b_clothing where clothingid=@clothingid", new { clothingid = clothingid });
            if (row.IsEmpty())
                return "";
            else return row.GetString("id");
        }

        #region 查询订单占用与核减库存有关的信息
        /// <summary>
        /// 查询Next订单占用库存（业务单号）的库存额
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_code">业务单号</param>
        /// <returns></returns>
        public bool ExistsZY(DbFactory db, String bill_code)
        {
            // True when at least one stock-share record for the bill carries the occupy item name.
            // TOP 1 1 lets the server stop at the first match.
            return db.ExistsSql(@"
SELECT TOP 1 1 from b_stock_share_records 
where bill_code=@bill_code AND itemname='NEXT订单-占用'", new { bill_code = bill_code });
        }
        /// <summary>
        /// 查询订单编号、商品编码是否核减
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_code"></param>
        /// <param name="clothing_id"></param>
        /// <returns></returns>
        public bool ExistsBillAndClothingIdHJ(DbFactory db, String bill_code, String clothing_id)
        {
            // Uses the same table as ExistsZY, but narrowed to one clothing item and to the
            // deduction item name instead of the occupy one.
            return db.ExistsSql(@"
SELECT TOP 1 1 from b_stock_share_records 
where bill_code=@bill_code AND clothing_id=@clothing_id
AND itemname='NEXT订单-核减'
", new { bill_code = bill_code, clothing_id = clothing_id });
        }
        /// <summary>
        /// 查询业务单号、商品编码在库存占用的库存额
        /// </summary>
        /// <param name="db"></param>
        /// <param name="bill_code">业务单号</param>
        /// <param name="clothing_id">商品编码</param>
        /// <returns></returns>
        public bool ExistsBillAndClothingIdZY(DbFactory db, String bill_code, String clothing_id)
        {
            // Occupy-record check for one bill and clothing item. It pairs with
            // ExistsBillAndClothingIdHJ, which tests the deduction name for the same pair.
            return db.ExistsSql(@"
SELECT TOP 1 1 from b_stock_share_records 
where bill_code=@bill_code AND clothing_id=@clothing_id
AND itemname='NEXT订单-占用'
", new { bill_code = bill_code, clothing_id = clothing_id });
        }
        #endregion

        public DbArray GetOrderSubs(DbFactory db, String id)
        {
            // Totals quantity per clothing item across the order's lines, so an item on two lines
            // of 3 and 2 comes back once with nums 5. NOLOCK reads without waiting on writers and
            // can see uncommitted rows.
            String sql = @"
SELECT b.clothing_id,SUM(b.nums) AS nums
FROM u_order A (NOLOCK) INNER JOIN u_ordersub B (NOLOCK) ON A.ID=B.CODE
WHERE A.id=@id
GROUP BY b.clothing_id
";
            return db.Query(sql, new { id = id });
        }

        /// <summary>
        /// Performs the same plain header insert as AddOrder further down.
        /// </summary>
        public void addOrder(DbFactory db, Object data)
        {
            db.Insert("u_order", data);
        }
        public void delOrderSub(DbFactory db, String code)
        {
            // Removes every line whose code equals the given order id.
            db.Delete("u_ordersub", new { code = code });
        }
        public int insertOrderSub(DbFactory db, Object data)
        {
            // Style, color, j_cost and j_price are copied from the b_clothing row whose clothingid
            // matches @clothingid, while quantity and the selling prices come from data. Data must
            // therefore expose every @ name used here. If the code matches no clothing row, the
            // SELECT yields nothing and no line is inserted. TOP 1 stops a duplicated code from
            // inserting twice, and back is always written as 0.
            var sql = @"
INSERT  INTO [dbo].[u_ordersub]
        ( [id] ,
          [states] ,
          [code] ,
          [clothing_id] ,
          [style_id] ,
          
          [color_id] ,
          [nums] ,
          [j_cost] ,
          [j_price] ,
          [x_price] ,
          
          [discount] ,
          [s_price] ,
          [fcalcprice] ,
          --[fssums] ,
          [fcalcsums] ,
          
          [back] ,
          --[vipcentum] ,
          --[vipdiscount] ,
          --[vips_price] ,
          --[salex_price] ,
          
          --[salediscount] ,
          --[sales_price] ,
          [comment] ,
          [cr_name] ,
          [cr_date] 
          
          --[emp_id] ,
          --[t_dis] ,
          --[t_price] ,
          --[t_sums]
        )
        SELECT TOP 1
            @id AS id,
            @states AS states,
            @code AS code,
            A.[id] AS clothing_id,
            A.[style_id],

			A.[color_id] ,
			@nums AS nums ,
			A.[j_cost] ,
			A.[j_price] ,
			@x_price AS x_price,

			@discount AS discount,
			@s_price AS s_price,
			@fcalcprice AS fcalcprice,
			--[fssums] ,
			@fcalcsums AS fcalcsums,

			0 AS [back] ,
			--[vipcentum] ,
			--[vipdiscount] ,
			--[vips_price] ,
			--[salex_price] ,

			--[salediscount] ,
			--[sales_price] ,
			@comment AS [comment] ,
			@cr_name AS [cr_name] ,
			@cr_date AS [cr_date] 
    FROM
            [dbo].[b_clothing] A
            WHERE A.[clothingid]=@clothingid ";
            return db.Execute(sql, data);
        }
        public void delOrderEmp(DbFactory db, object p)
        {
            db.Delete("u_orderemp", p);
        }
        public int insertOrderEmp(DbFactory db, Object data)
        {
            // Resolves the employee by code in b_employe, then merges on the pair of order code
            // and employee id. A new pair is inserted. An existing pair has sums added, so 100
            // stored plus 50 passed gives 150, with null on either side counted as 0. An unknown
            // employee code leaves the source empty, so nothing changes.
            var sql = @"

MERGE INTO u_orderemp AS aa
USING
(
    SELECT TOP 1
            @id AS id,
            @code AS code,
            a.[id] AS emp_id,
            @sums AS sums,
            @comment AS comment,
            @cr_name AS cr_name,
            @cr_date AS cr_date
        FROM
            [dbo].[b_employe] A 
         WHERE a.[code]=@employee_code
)AS bb ON(aa.code=bb.code AND aa.emp_id=bb.emp_id)
WHEN NOT MATCHED THEN INSERT(ID,CODE,EMP_ID,SUMS,COMMENT,CR_NAME,CR_DATE)VALUES(bb.id,bb.code,bb.emp_id,bb.sums,bb.comment,bb.cr_name,bb.cr_date)
WHEN MATCHED THEN UPDATE SET aa.sums=ISNULL(aa.sums,0)+ISNULL(bb.sums,0);

";
            return db.Execute(sql, data);
        }


        #region 获取主表数据
        /// <summary>
        /// 判断订单是否已经抛数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public Boolean ExistsOrder(DbFactory db, Object data)
        {
            // Data must expose a bill property. Returns true when an order with that bill number
            // is already stored.
            return db.ExistsSql("select top 1 1 from [u_order] (NOLOCK) where bill=@bill ", data);
        }
        public Boolean ExistsRetail(DbFactory db, Object data)
        {
            // Performs the same bill check against the retail header table.
            return db.ExistsSql("select top 1 1 from [u_retail] (NOLOCK) where bill=@bill ", data);
        }
        public Boolean ExistsSku(DbFactory db, Object data)
        {
            // A SKU counts as present when the code matches either the current clothingid or the
            // oldclothing column.
            return db.ExistsSql("select top 1 1 from [b_clothing] where (clothingid=@clothingid or oldclothing=@clothingid ) ", data);
        }
        public Boolean ExistsSkfs(DbFactory db, Object data)
        {
            // Payment methods are looked up by name through view_skfs, the same view insertSkfs
            // reads.
            return db.ExistsSql("select top 1 1 from [view_skfs] where name=@name ", data);
        }
        public Boolean ExistsEmploye(DbFactory db, Object data)
        {
            return db.ExistsSql("select top 1 1 from [b_employe] where code=@code ", data);
        }
        public DbObject GetEmp(DbFactory db, String code)
        {
            // The inner join to b_depot adds the depot's merchant_id, so an employee whose
            // depot_id has no b_depot row is not returned.
            return db.QueryItem("select a.id,a.code,a.name,a.depot_id,b.merchant_id from [b_employe] a inner join b_depot b on a.depot_id=b.id where a.code=@code ", new { @code = code });
        }
        public DbObject GetVipuser(DbFactory db, String mobtel)
        {
            // Finds a member by mobile number. The query has no ORDER BY, so SQL does not fix
            // which of several members sharing one number comes back.
            return db.QueryItem("select id,mobtel,name,depot_id,viptype_id from [vip_user] where mobtel=@mobtel ", new { @mobtel = mobtel });
        }
        public DbObject GetMaxBoxidOrder(DbBase db, int d_type)
        {
            // Returns the next box number for the given d_type: the current maximum plus one, with
            // null boxids read as 0, so stored values 0 and 7 give 8. When no order has that
            // d_type, MAX returns NULL and boxid comes back null, not 1.
            return db.QueryItem("SELECT TOP 1 CAST(MAX(ISNULL(a.boxid,0)) AS INT) + 1 AS boxid FROM u_order AS a WHERE a.d_type = @d_type", new { d_type = d_type });
        }
        public DbObject GetDepot(DbFactory db, String depotid)
        {
            // Resolves a depot code to its id and merchant_id.
            return db.QueryItem("select id,merchant_id from [b_depot] where depotid=@depotid ", new { @depotid = depotid });
        }
        #endregion

        #region 新增线上总店订单数据
        /// <summary>
        /// 该填的不填就是为了确保不显示到pos界面上
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddOrder(DbFactory db, Object data)
        {
            // Data's property names must match u_order columns.
            db.Insert("u_order", data);
        }
        /// <summary>
        /// 该填的不填就是为了确保不显示到pos界面上
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="tablename"></param>
        /// <param name="emp_id"></param>
        /// <param name="discount"></param>
        public void AddOrderSub(DbFactory db, String code, String tablename, String emp_id, decimal discount)
        {
            // Builds order lines from the staging table named by tablename, which must have
            // clothingid and nums columns. Each row is joined to b_clothing and then b_style, so
            // rows with unknown codes are dropped, and costs and list price come from the style
            // rather than the clothing. Selling price is x_price times discount rounded to whole
            // units, so 199 at 0.85 gives 169.15, stored as 169. nums is cast to int, and every
            // line gets a new func_newid id, states 0 and back 0.
            String sql = String.Format(@"
insert into u_ordersub(id,states,code,clothing_id,style_id,color_id,nums,j_cost,j_price,x_price,discount,s_price,back,emp_id)
select dbo.func_newid(),0,@code,bb.id,bb.style_id,bb.color_id,cast(aa.nums as int),cc.j_cost,cc.j_price,cc.x_price,@discount,ROUND(cc.x_price*@discount,0),0,@emp_id
from {0} aa 
inner join b_clothing bb(nolock) on aa.clothingid=bb.clothingid
inner join b_style cc(nolock) on bb.style_id=cc.id

", tablename);
            db.Execute(sql, new { code = code, emp_id = emp_id, discount = discount });
        }
        /// <summary>
        /// 该填的不填就是为了确保不显示到pos界面上
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="emp_id"></param>
        public void AddOrderEmp(DbFactory db, String code, String emp_id)
        {
            // Writes one employee row whose sums is the total of s_price times nums over the
            // order's lines, so it must run after AddOrderSub. With no lines, that sum is NULL.
            String sql = String.Format(@"
insert into u_orderemp(id,code,emp_id,sums)
select dbo.func_newid(),@code,@emp_id,sum(aa.s_price*aa.nums)
from u_ordersub aa 
where aa.code=@code
");
            db.Execute(sql, new { code = code, emp_id = emp_id });
        }
        #endregion

        #region TMP
        /// <summary>
        /// 获取vipuser_id列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="vipuser_id"></param>
        /// <returns></returns>
        public DbArray GetCustomer(DbFactory db, String vipuser_id)
        {
            // Returns only the member's customer rows with states equal to 1.
            return db.Query("select id,code,name,mobtel,discount from [h_customer] where vipuser_id=@vipuser_id and states=1 ",
                new { @vipuser_id = vipuser_id });
        }

        public String CreateTMP(DbFactory db, String fields_type)
        {
            // fields_type is placed verbatim inside CREATE TABLE, so it must be a column
            // definition list. Any #tmp already on the connection is dropped first, so the CREATE
            // does not fail when the method runs twice. The empty #tmp is then copied with SELECT
            // INTO to the @@temptable target, and the builder's TableName is returned.
            SqlBuilderEntity a = new SqlBuilderEntity(db);
            a.Sql.AppendLine(String.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
    {0}
)

SELECT *
INTO @@temptable
FROM #tmp
", fields_type));
            a.Execute(new
            {
            });
            return a.TableName;
        }
        #endregion
        #region 计算主表数据
        public DbObject getSubSummany(DbFactory db, String id)
        {
            // Derives header totals from the order's lines: quantity, quantity-weighted sums at
            // each price, and the sum of t_sums. Lines of 2 at s_price 50 and 1 at 100 give znums
            // 3 and spsums 200. An order without lines gets null from every SUM, not zero.
            String sql = @"SELECT SUM(nums) AS znums,SUM(nums*j_price) AS jpsums, 
	SUM(nums*x_price) AS xpsums,SUM(nums*j_cost) AS jcsums,
	SUM(nums*s_price) AS spsums,sum(t_sums) as zt_sums
FROM dbo.u_ordersub WHERE code=@id";
            return db.QueryItem(sql, new { id = id });
        }
        /// <summary>
        /// 验证账户余额
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="vipuser_id"></param>
        /// <param name="balance"></param>
        /// <returns></returns>
        public bool check_balance(DbFactory db, String id, String vipuser_id, decimal balance)
        {
            // True when the member has an account row whose balance, with null read as 0, is at
            // least the given amount. If the member has no account row, the result is false.
            return db.ExistsSql(@"
SELECT top 1 1 FROM dbo.vip_account a
WHERE a.vipuser_id=@vipuser_id and ISNULL(balance,0)>=isnull(@balance,0)
", new { id = id, vipuser_id = vipuser_id, balance = balance });
        }
        public bool check_waysums(DbFactory db, String id, String vipuser_id, decimal waysums)
        {
            // Performs the same test as check_balance, on the waysums column.
            return db.ExistsSql(@"
SELECT top 1 1 FROM dbo.vip_account a
WHERE a.vipuser_id=@vipuser_id and ISNULL(waysums,0)>=isnull(@waysums,0)
", new { id = id, vipuser_id = vipuser_id, waysums = waysums });
        }
        public int insertSkfs(DbFactory db, object p)
        {
            // Resolves the payment method by name in view_skfs and copies its byfcalc flag and its
            // by_set3 column, stored as byfacc, onto the payment row. An unknown @skfs_name
            // inserts nothing.
            var sql = @"
INSERT  INTO [dbo].[u_orderskfs]
        ( [id] ,
          [code] ,
          [skfs_id] ,
          [sums] ,
          [comment] ,
          
          [cr_name] ,
          [cr_date] ,
          [byfcalc] ,
          byfacc
          --[card_sums] ,
          --[card_way] ,
          
          --[bycard] ,
          --[card_balance]
        )
        SELECT TOP 1
            @id AS id,
            @code AS code,
            a.[id],
            @sums AS sums,
            @comment AS comment,
            
            @cr_name AS cr_name,
            @cr_date AS cr_date,
            A.byfcalc,
            A.by_set3 AS byfacc
        FROM
            [view_skfs] A
        WHERE
            A.[name] = @skfs_name ";
            return db.Execute(sql, p);
        }
        public void editSums(DbFactory db, object p, string id)
        {
            // Sets the columns named in p on the order header whose id is the id argument.
            db.Update("u_order", p, new { id = id });
        }
        public void calcSums(DbFactory db, string id, decimal spsums, decimal fcalcsums)
        {
            string sql = @"--处理明细实销金额
WITH sub AS 
(
	SELECT id,CAST((nums*s_price) / @spsums * @fcalcsums AS NUMERIC(18,2))  AS s_sums
	FROM dbo.u_ordersub
	WHERE code=@code
)
UPDATE aa
SET aa.fcalcsums = cc.s_sums
FROM u_ordersub aa,sub cc
WHERE aa.id=cc.id;

--处理差异
DECLARE @id VARCHAR(100),@sums NUMERIC(18,2);
SELECT @id = MAX(id) FROM dbo.u_ordersub WHERE code=@code and isnull(s_price,0)<>0;
UPDATE u_ordersub SET fcalcsums= @fcalcsums - (SELECT ISNULL(SUM(fcalcsums),0) 
        FROM dbo.u_ordersub WHERE code=@code AND id<>@id)
WHERE id=@id;

UPDATE u_ordersub
SET fcalcprice=fcalcsums / nums
WHERE code = @code AND isnull(nums,0)<>0;
";
            // The order id is passed as @code, the name the SQL reads; @id is the batch's own
            // variable.
            db.Execute(sql, new { code = id, spsums = spsums, fcalcsums = fcalcsums });
        }
        /// <summary>
        /// 刷新订单实际支付总和，合计总额
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void RefOrderCalcSums(DbFactory db, object data)
        {
            // Data must expose id. Both procedures receive the same @id in one batch, with the
            // facc procedure running before the fcalc one.
            string sql = @"
begin
    EXEC dbo.proc_calc_orderfaccsums @id;
    EXEC dbo.proc_calc_orderfcalcsums @id;
end";
            db.Execute(sql, data);
        }
        /// <summary>
        /// 刷新零售实际支付总和，合计总额
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void RefRetailCalcSums(DbFactory db, object data)
        {
            // Retail counterpart of RefOrderCalcSums, running its two procedures in the same
            // order.
            string sql = @"
begin
    EXEC dbo.proc_calc_retailfaccsums @id;
    EXEC dbo.proc_calc_retailfcalcsums @id;
end";
            db.Execute(sql, data);
        }
        public void adducodeuse(DbLabel db, string sql)
        {
            // Runs the given SQL text unchanged on the label database, with no parameters bound.
            db.Execute(sql, null);
        }
        public void editempSums(DbFactory db, object p1, object p2)
        {
            // Updates the u_orderemp rows matching p2 with the values in p1.
            db.Update("u_orderemp", p1, p2);
        }
        #endregion

        #region 转入数据
        public DbObject GetOrder(DbFactory db, String id)
        {
            String sql = @"select a.*
FROM dbo.u_order a
WHERE a.id=@id";
            return db.QueryItem(sql, new { id = id });
        }
        public DbArray GetOrderSub(DbFactory db, String id)
        {
            // Reads an order's lines joined to b_clothing, taking style, color, size and styleid
            // from the clothing record. vipcentum is always returned as 0. The inner join leaves
            // out lines whose clothing_id has no b_clothing row.
            String sql = @"SELECT a.states,a.boxid,a.clothing_id,b.style_id,b.color_id,b.size_id,a.nums,a.j_cost,a.j_price,a.x_price,
	a.discount,a.s_price,a.fcalcprice,a.fssums,a.fcalcsums,a.back,0 as vipcentum,a.vipdiscount,a.vips_price,
	a.salex_price,a.salediscount,a.sales_price,a.comment,a.cr_name,a.cr_date,b.styleid,
    a.emp_id,a.t_dis,a.t_price,a.t_sums
FROM dbo.u_ordersub a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@id";
            return db.Query(sql, new { id = id });
        }

        public DbArray GetOrderSubGroup(DbFactory db, String id)
        {
            // Collapses lines that share states, clothing, costs, prices, back, comment and
            // creator into one row. nums is summed and the other columns take their maximum, so
            // lines of 1 and 2 for the same item become one line of 3.
            String sql = @"SELECT a.states,max(a.boxid) as boxid,a.clothing_id,b.style_id,b.color_id,b.size_id,sum(a.nums) as nums,a.j_cost,a.j_price,a.x_price,
	max(a.discount) as discount,max(a.s_price) as s_price,max(a.fcalcprice) as fcalcprice,max(a.fssums) as fssums,max(a.fcalcsums) as fcalcsums,
    a.back,0 as vipcentum,max(a.vipdiscount) as vipdiscount,max(a.vips_price) as vips_price,
	max(a.salex_price) as salex_price,max(a.salediscount) as salediscount,
    max(a.sales_price) as sales_price,a.comment,a.cr_name,max(a.cr_date) as cr_date,b.styleid,
    max(a.emp_id) as emp_id,max(a.t_dis) as t_dis,max(a.t_price) as t_price,max(a.t_sums) as t_sums
FROM dbo.u_ordersub a
INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
WHERE a.code=@id
group by a.states,a.clothing_id,b.style_id,b.color_id,b.size_id,a.j_cost,a.j_price,a.x_price,
	a.back,a.comment,a.cr_name,b.styleid
";
            return db.Query(sql, new { id = id });
        }

        /// <summary>
        /// 该填的不填就是为了确保不显示到pos界面上
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void AddRetail(DbFactory db, Object data)
        {
            db.Insert("u_retail", data);
        }
        /// <summary>
        /// 该填的不填就是为了确保不显示到pos界面上
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data_sub"></param>
        public void AddRetailSub(DbBase db, Object data_sub)
        {
            db.Insert("u_retailsub", data_sub);
        }
        /// <summary>
        /// 该填的不填就是为了确保不显示到pos界面上
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data_style"></param>
        public void AddRetailStyle(DbBase db, Object data_style)
        {
            db.Insert("u_retailstyle", data_style);
        }
        public DbArray GetRetailSkfs(DbBase db, String id)
        {
            // Reads an order's payment rows by order id, including the card columns that
            // insertSkfs does not fill.
            String sql = @"
SELECT
      a.id ,
      a.code ,
      a.skfs_id ,
      a.sums ,
      a.comment ,
      a.cr_name ,
      a.cr_date ,
      a.byfcalc ,
	  a.byfacc,
      a.card_sums ,
      a.card_way ,
      a.bycard ,
      a.card_balance
FROM  dbo.u_orderskfs a
WHERE a.code = @id
";
            return db.Query(sql, new { id = id });
        }
        /// <summary>
        /// 该填的不填就是为了确保不显示到pos界面上
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data_skfs"></param>
        public void AddRetailSkfs(DbBase db, Object data_skfs)
        {
            db.Insert("u_retailskfs", data_skfs);
        }
        public DbArray GetRetailEmp(DbBase db, String id)
        {
            // Reads an order's employee rows, keyed by the order id in code.
            String sql = @"SELECT id,code,a.emp_id,a.sums,a.comment,a.cr_name,a.cr_date
FROM dbo.u_orderemp a
WHERE a.code=@id";
            return db.Query(sql, new { id = id });
        }
        /// <summary>
        /// 该填的不填就是为了确保不显示到pos界面上
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data_emp"></param>
        public void AddRetailEmp(DbBase db, Object data_emp)
        {
            db.Insert("u_retailemp", data_emp);
        }

        public DbObject GetRetailSummany(DbBase db, string id)
        {
            // Computes retail header totals from u_retailsub, the same sums getSubSummany takes
            // over order lines. This method goes through db.Single on DbBase, where the order
            // version uses QueryItem.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
    sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums,
    sum(t_sums) as zt_sums
from u_retailsub where code=@id
             ", new { id = id });
        }
        public void UpdateRetailSummany(DbBase db, Object data, String code)
        {
            // Writes the totals back to the retail header whose id equals code.
            db.Update("u_retail", data, new { id = code });
        }
        /// <summary>
        /// 该填的不填就是为了确保不显示到pos界面上
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <param name="where"></param>
        public void edit_status(DbBase db, Object data, Object where)
        {
            db.Update("u_retail", data, where);
        }

        public DbObject GetMoveSummany(DbBase db, string id)
        {
            // Computes the same quantity and price totals over a move bill's lines. Unlike the
            // retail version, it has no t_sums total.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_movesub where code=@id
             ", new { id = id });
        }

        public DbObject GetMovePlanSummany(DbBase db, string id)
        {
            // Computes the same totals over move-plan lines.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_moveplansub where code=@id
             ", new { id = id });
        }

        public void UpdateMoveSummany(DbBase db, Object data, String code)
        {
            // Writes the move totals to the header whose id equals code.
            db.Update("u_move", data, new { id = code });
        }
        public void UpdateMovePlanSummany(DbBase db, Object data, String code)
        {
            db.Update("u_moveplan", data, new { id = code });
        }

        public DbObject GetMovePlan(DbFactory db, String id)
        {
            String sql = @"select a.*
FROM dbo.u_moveplan a
WHERE a.id=@id";
            return db.QueryItem(sql, new { id = id });
        }
        public DbArray GetMovePlanStyle(DbBase db, string code)
        {
            // Returns one row per style: quantity summed across the plan's lines, costs and list
            // price taken from b_style, and the highest discount and s_price found among that
            // style's lines.
            return db.Query(@"
                            SELECT b.style_id,SUM(a.nums) AS nums,MAX(c.j_cost) AS j_cost,MAX(c.j_price) AS  j_price,MAX(c.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS  s_price
                            FROM dbo.u_moveplansub a
                            INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
                            INNER JOIN dbo.b_style c ON b.style_id=c.id
                            WHERE a.code=@code
                            GROUP BY b.style_id
                            ", new { code = code });
        }

        /// <summary>
        /// 该填的不填就是为了确保不显示到pos界面上
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data_style"></param>
        public void AddMoveStyle(DbBase db, Object data_style)
        {
            db.Insert("u_movestyle", data_style);
        }

        public DbArray GetMovePlanSub(DbBase db, string code)
        {
            // Reads the plan's lines with each clothing item's style, keyed by the plan id in
            // code.
            return db.Query(@"
                            SELECT a.clothing_id,b.style_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.comment
                            FROM dbo.u_moveplansub a
                            INNER JOIN dbo.b_clothing b ON a.clothing_id=b.id
                            WHERE a.code=@code
                            ", new { code = code });
        }
        /// <summary>
        /// 该填的不填就是为了确保不显示到pos界面上
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data_sub"></param>
        public void AddMoveSub(DbBase db, Object data_sub)
        {
            db.Insert("u_movesub", data_sub);
        }

        /// <summary>
        /// 该填的不填就是为了确保不显示到pos界面上
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data_style"></param>
        public void AddMsellStyle(DbBase db, Object data_style)
        {
            db.Insert("u_msellstyle", data_style);
        }

        /// <summary>
        /// 该填的不填就是为了确保不显示到pos界面上
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data_sub"></param>
        public void AddMsellSub(DbBase db, Object data_sub)
        {
            db.Insert("u_msellsub", data_sub);
        }

        public DbObject GetMSellSummany(DbBase db, string id)
        {
            // Computes totals over msell lines in the same shape as GetMoveSummany.
            return db.Single(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_msellsub where code=@id
             ", new { id = id });
        }

        public void UpdateMSellSummany(DbBase db, Object data, String code)
        {
            db.Update("u_msell", data, new { id = code });
        }
        #endregion

        #region 余额冲值
        public bool ExistsVipBalancer(DbFactory db, int type, object data)
        {
            // Checks for an online top-up balance entry carrying set_text, with null amounts read
            // as 0. A negative type asks for an entry with a negative zsums or wsums. Any other
            // type, zero included, asks for one with a positive amount.
            String sql = @"select top 1 1 from [vip_balance] where selltype='线上充值' and set_text=@set_text ";
            if (type < 0)
                sql += @" and (isnull(zsums,0)<0 OR isnull(wsums,0)<0)";
            else
                sql += @" and (isnull(zsums,0)>0 or isnull(wsums,0)>0) ";

            return db.ExistsSql(sql,
                 data);
        }
        public DbObject VipBalancer(DbFactory db, object data)
        {
            // Returns only a negative entry, matching the rows ExistsVipBalancer finds for a
            // negative type.
            String sql = @"select * from [vip_balance] where selltype='线上充值' and set_text=@set_text and (isnull(zsums,0)<0 OR isnull(wsums,0)<0) ";

            return db.QueryItem(sql,
                 data);
        }
        public DbArray VipBalancerSub(DbFactory db, object data)
        {
            // Reads the detail rows of a balance entry; data must expose code.
            String sql = @"select * from [vip_balancesub] where code=@code ";

            return db.Query(sql,
                 data);
        }

        #endregion

        #region NEXT Online
        public void InsertOnlineSub(DbFactory db, object data)
        {
            db.Insert("u_ordersub_online", data);
        }

        public void InsertOnline(DbFactory db, String id, String outstockorder_id, String setdepot_id, string next_sell_code, String username)
        {
            // Creates one online order row from the u_orderoutstock row whose id is
            // outstockorder_id, taking its order_id and depot_id. states, d_type and chk_sure
            // start at 0, code gets a new func_newid value, and cr_date gets the server time. If
            // no outstock row has that id, nothing is inserted.
            String sql = @"
insert into u_order_online(id,states,d_type,code,order_id,outstockorder_id,setdepot_id,depot_id,next_sell_code,cr_date,cr_name,chk_sure)
select @id,0,0,dbo.func_newid(),a.order_id,@outstockorder_id,@setdepot_id,a.depot_id,@next_sell_code,getdate(),@username,0
from u_orderoutstock a
where a.id=@outstockorder_id
";
            db.Execute(sql, new { id = id, outstockorder_id = outstockorder_id, setdepot_id = setdepot_id, next_sell_code = next_sell_code, username = username });
        }
        #endregion
    }
}
