/*
 * Turns pending rows of c_jst_inout into local goods-in, factory return, delivery, return receipt,
 * transfer and stocktake documents. The public methods cover each step of one flow. Sel_JSTSource
 * lists the queue, and a Get...By... query reads the header. Style and SKU lines come from the
 * shared GetSourceStyle and GetSourceSku. RefreshPrice, GetSummany and DeleteZeroLines then adjust
 * the document, and EditInOutWaterState writes the outcome back. The private helpers take table
 * names as strings, so each public wrapper only fixes which tables are touched. The issell column
 * is the shared queue state: NULL or 0 means pending, and any other value takes the row out of the
 * queue.
 */
using System.Data;
using Cloud.Public;

namespace CALDEREN.JSTInterface.DataAccess
{
    /// <summary>
    /// 聚水潭进出仓流水生成入库单、出厂单、发货单、退货收货单、同区/跨区调拨单（及盘点单）。
    /// 流水的so_id为推送聚水潭时的本系统单号：厂订货、退厂通知单、发货单、退货收货单、调拨通知单的code。
    /// </summary>
    public class DAInoutWater
    {
        /// <summary>
        /// 待生成单据的聚水潭进出仓流水
        /// </summary>
        public DataTable Sel_JSTSource(DbBase db)
        {
            // Rows come oldest modified first, so changes are handled in the order they occurred.
            // Once EditInOutWaterState stores a non-zero issell, the row drops out of the next
            // read.
            return db.QueryTable("SELECT order_key,io_id,so_id,type,modified FROM c_jst_inout WHERE ISNULL(issell,0)=0 ORDER BY modified", null);
        }

        /// <summary>
        /// 回写生成状态及单号（失败时为原因）
        /// </summary>
        public void EditInOutWaterState(DbBase db, DbObject p)
        {
            // A water row is identified by the pair order_key and io_id. p must carry ISSell,
            // sellid, order_key and io_id under those names.
            db.Execute("UPDATE c_jst_inout SET issell=@ISSell,sellid=@sellid WHERE order_key=@order_key AND io_id=@io_id", p);
        }

        #region 明细
        /// <summary>
        /// 流水款式明细：按款式汇总，价格取款式资料；Post_feeCheck=1时运费按件分摊进成本
        /// </summary>
        private DbArray GetSourceStyle(DbBase db, string order_key, string io_id, int Post_feeCheck)
        {
            // Produces one row per style, with boxid numbered 1, 2, … in style_id order. Derived
            // table t holds the total quantity of the whole water row, so freight is spread per
            // piece across all styles. With freight 30 and 10 pieces in total, every style's
            // j_cost rises by 3 whatever its own quantity. When the total is 0 or Post_feeCheck is
            // not 1, nothing is added, which also avoids a division by zero. discount is the
            // water's s_price over the style's x_price, cast to four decimals first, or 1 when
            // x_price is not positive. If a style's SKUs carry different prices, MAX picks the
            // highest.
            return db.Query(@"SELECT b.style_id,ROW_NUMBER() OVER (ORDER BY b.style_id) AS boxid,SUM(a.nums) AS nums,
    MAX(c.j_cost)+CASE WHEN @Post_feeCheck=1 AND MAX(t.znums)<>0 THEN MAX(ISNULL(h.freight,0))/MAX(t.znums) ELSE 0 END AS j_cost,MAX(c.j_price) AS j_price,MAX(c.x_price) AS x_price,
    CASE WHEN MAX(c.x_price)>0 THEN CAST(MAX(a.s_price) AS DECIMAL(18,4))/MAX(c.x_price) ELSE 1 END AS discount,MAX(a.s_price) AS s_price
FROM c_jst_inoutsub a
INNER JOIN c_jst_inout h ON a.order_key=h.order_key AND a.io_id=h.io_id
INNER JOIN b_clothing b ON a.clothingid=b.clothingid
INNER JOIN b_style c ON b.style_id=c.id
CROSS JOIN (SELECT SUM(nums) AS znums FROM c_jst_inoutsub WHERE order_key=@order_key AND io_id=@io_id) t
WHERE a.order_key=@order_key AND a.io_id=@io_id
GROUP BY b.style_id", new { order_key = order_key, io_id = io_id, Post_feeCheck = Post_feeCheck });
        }

        /// <summary>
        /// 流水SKU明细
        /// </summary>
        private DbArray GetSourceSku(DbBase db, string order_key, string io_id, int Post_feeCheck)
        {
            // Uses the same costing and discount as GetSourceStyle but does not group, so a SKU
            // listed twice in c_jst_inoutsub yields two rows. Lines whose clothingid has no
            // b_clothing or b_style row are dropped by the inner joins.
            return db.Query(@"SELECT b.style_id,b.id AS clothing_id,a.nums,
    c.j_cost+CASE WHEN @Post_feeCheck=1 AND t.znums<>0 THEN ISNULL(h.freight,0)/t.znums ELSE 0 END AS j_cost,c.j_price,c.x_price,
    CASE WHEN c.x_price>0 THEN CAST(a.s_price AS DECIMAL(18,4))/c.x_price ELSE 1 END AS discount,a.s_price
FROM c_jst_inoutsub a
INNER JOIN c_jst_inout h ON a.order_key=h.order_key AND a.io_id=h.io_id
INNER JOIN b_clothing b ON a.clothingid=b.clothingid
INNER JOIN b_style c ON b.style_id=c.id
CROSS JOIN (SELECT SUM(nums) AS znums FROM c_jst_inoutsub WHERE order_key=@order_key AND io_id=@io_id) t
WHERE a.order_key=@order_key AND a.io_id=@io_id", new { order_key = order_key, io_id = io_id, Post_feeCheck = Post_feeCheck });
        }

        /// <summary>
        /// 结算价取来源单据同一SKU的结算价，款式明细取其SKU的结算价
        /// </summary>
        private void RefreshPrice(DbBase db, string style, string styleKey, string sub, string subStyleKey, string orderSub, object p)
        {
            // The table and key names are spliced into the SQL, so they come from the wrappers
            // below. p must carry id (the new document) and cz_id (the source document). The four
            // statements run in order. First, a SKU price is replaced by the source's price for
            // the same clothing_id, but only where that price is not NULL; otherwise the water
            // price stays. Next, each style takes the highest price among its SKUs. Last, discount
            // is recomputed on both levels, because it depends on the new prices. Example: a
            // source price of 80 with x_price 100 gives s_price 80 and discount 0.8.
            db.Execute(@"UPDATE " + sub + @" SET s_price=(SELECT MAX(b.s_price) FROM " + orderSub + @" b WHERE b.code=@cz_id AND b.clothing_id=" + sub + @".clothing_id)
WHERE code=@id AND EXISTS (SELECT 1 FROM " + orderSub + @" b WHERE b.code=@cz_id AND b.clothing_id=" + sub + @".clothing_id AND b.s_price IS NOT NULL)
UPDATE " + style + " SET s_price=(SELECT MAX(s_price) FROM " + sub + " WHERE " + subStyleKey + "=" + style + ".id) WHERE " + styleKey + @"=@id
UPDATE " + sub + @" SET discount=CASE WHEN x_price>0 THEN CAST(s_price AS DECIMAL(18,4))/x_price ELSE 1 END WHERE code=@id
UPDATE " + style + @" SET discount=CASE WHEN x_price>0 THEN CAST(s_price AS DECIMAL(18,4))/x_price ELSE 1 END WHERE " + styleKey + "=@id", p);
        }

        /// <summary>
        /// 单据合计，取自其SKU明细表 sub
        /// </summary>
        internal static DbObject GetSummany(DbBase db, string sub, string id)
        {
            // Totals are quantity-weighted. Lines of 3 pieces at 50 and 1 piece at 20 give znums 4
            // and spsums 170. With no lines, every SUM comes back NULL rather than 0. The method
            // is internal static because DAOutindentAdd calls it too.
            return db.QueryItem(@"SELECT SUM(nums) AS znums,SUM(nums*s_price) AS spsums,SUM(nums*j_cost) AS jcsums,SUM(nums*x_price) AS xpsums,SUM(nums*j_price) AS jpsums
FROM " + sub + " WHERE code=@id", new { id = id });
        }

        /// <summary>Drops a document's SKU and style lines whose quantity is 0.</summary>
        private void DeleteZeroLines(DbBase db, string sub, string style, string id)
        {
            // Lines with a NULL quantity are removed as well. SKU lines go first, then style
            // lines.
            db.Execute("DELETE FROM " + sub + " WHERE code=@id AND ISNULL(nums,0)=0\nDELETE FROM " + style + " WHERE code=@id AND ISNULL(nums,0)=0", new { id = id });
        }

        /// <summary>
        /// 审核(states=1,chk_sure)或登帐(states=2,sure)
        /// </summary>
        public void chkSure(DbBase db, string table, object p, string id)
        {
            // p supplies the columns to set. Unlike ChkSure and Sure, no check of the current
            // state is made here.
            db.Update(table, p, new { id = id });
        }
        #endregion

        #region 入库单
        /// <summary>
        /// 采购进仓：对应厂订货（生产制造单）
        /// </summary>
        public DbObject GetIndepotByMake(DbBase db, string order_key, string io_id, int issell)
        {
            // Returns no row when so_id matches no u_make code, when the depot is unknown, or when
            // issell differs from the given value. GetIndepotByNone reads the same water row
            // without the make join. The returned cz_id is the make order id that
            // RefreshIndepotPrice matches against u_makesub.
            return db.QueryItem(@"SELECT a.bill,m.id AS cz_id,m.code AS cz_code,a.type AS selltype,a.depot_id,d.merchant_id,m.supplier_id,a.set_date,a.comment,a.cr_date,a.cr_user,a.cr_name
FROM c_jst_inout a
INNER JOIN u_make m ON m.code=a.so_id
INNER JOIN b_depot d ON a.depot_id=d.id
WHERE a.order_key=@order_key AND a.io_id=@io_id AND ISNULL(a.issell,0)=@issell", new { order_key = order_key, io_id = io_id, issell = issell });
        }

        /// <summary>
        /// 采购进仓：无订货，供应商取流水
        /// </summary>
        public DbObject GetIndepotByNone(DbBase db, string order_key, string io_id, int issell)
        {
            // The supplier comes from the water row itself, and no cz_id or cz_code is returned.
            // The factory return and stocktake paths reuse this same query.
            return db.QueryItem(@"SELECT a.bill,a.type AS selltype,a.depot_id,d.merchant_id,a.supplier_id,a.set_date,a.comment,a.cr_date,a.cr_user,a.cr_name
FROM c_jst_inout a
INNER JOIN b_depot d ON a.depot_id=d.id
WHERE a.order_key=@order_key AND a.io_id=@io_id AND ISNULL(a.issell,0)=@issell", new { order_key = order_key, io_id = io_id, issell = issell });
        }

        public void AddIndepot(DbBase db, object p) { db.Insert("u_indepot", p); }

        public DbArray GetIndepotStyle(DbBase db, string order_key, string io_id, int Post_feeCheck) { return GetSourceStyle(db, order_key, io_id, Post_feeCheck); }

        public void AddIndepotStyle(DbBase db, object p) { db.Insert("u_indepotstyle", p); }

        public DbArray GetIndepotSku(DbBase db, string order_key, string io_id, int Post_feeCheck) { return GetSourceSku(db, order_key, io_id, Post_feeCheck); }

        public void AddIndepotSub(DbBase db, object p) { db.Insert("u_indepotsub", p); }

        /// <summary>
        /// Style lines link to the document through code, and SKU lines link to their style through
        /// u_style_id. Prices are copied from u_makesub lines of the make order.
        /// </summary>
        public void RefreshIndepotPrice(DbBase db, object p) { RefreshPrice(db, "u_indepotstyle", "code", "u_indepotsub", "u_style_id", "u_makesub", p); }

        public DbObject GetIndepotSummany(DbBase db, string id) { return GetSummany(db, "u_indepotsub", id); }

        public void UpdateIndepotSummany(DbBase db, object p, string id) { db.Update("u_indepot", p, new { id = id }); }

        /// <summary>
        /// Drops goods-in SKU and style lines whose quantity is NULL or 0.
        /// </summary>
        public void DeleteInDepotSubByNumsInZero(DbBase db, string id) { DeleteZeroLines(db, "u_indepotsub", "u_indepotstyle", id); }
        #endregion

        #region 出厂单
        /// <summary>
        /// 采购退货：对应退厂通知单
        /// </summary>
        public DbObject GetOutdepotByPlan(DbBase db, string order_key, string io_id, int issell)
        {
            // Same shape as GetIndepotByMake, but the match is on u_outdepotplan. Here cz_id is
            // the return notice that RefreshOutdepotPrice reads through u_outdepotplansub.
            return db.QueryItem(@"SELECT a.bill,p.id AS cz_id,p.code AS cz_code,a.type AS selltype,a.depot_id,d.merchant_id,p.supplier_id,a.set_date,a.comment,a.cr_date,a.cr_user,a.cr_name
FROM c_jst_inout a
INNER JOIN u_outdepotplan p ON p.code=a.so_id
INNER JOIN b_depot d ON a.depot_id=d.id
WHERE a.order_key=@order_key AND a.io_id=@io_id AND ISNULL(a.issell,0)=@issell", new { order_key = order_key, io_id = io_id, issell = issell });
        }

        /// <summary>
        /// 采购退货：无通知单，供应商取流水
        /// </summary>
        public DbObject GetOutdepotByNone(DbBase db, string order_key, string io_id, int issell) { return GetIndepotByNone(db, order_key, io_id, issell); }

        public void AddOutdepot(DbBase db, object p) { db.Insert("u_outdepot", p); }

        public DbArray GetOutdepotStyle(DbBase db, string order_key, string io_id, int Post_feeCheck) { return GetSourceStyle(db, order_key, io_id, Post_feeCheck); }

        public void AddOutdepotStyle(DbBase db, object p) { db.Insert("u_outdepotstyle", p); }

        public DbArray GetOutdepotSku(DbBase db, string order_key, string io_id, int Post_feeCheck) { return GetSourceSku(db, order_key, io_id, Post_feeCheck); }

        public void AddOutdepotSub(DbBase db, object p) { db.Insert("u_outdepotsub", p); }

        /// <summary>
        /// Prices are copied from the return notice lines in u_outdepotplansub.
        /// </summary>
        public void RefreshOutdepotPrice(DbBase db, object p) { RefreshPrice(db, "u_outdepotstyle", "code", "u_outdepotsub", "u_style_id", "u_outdepotplansub", p); }

        public DbObject GetOutdepotSummany(DbBase db, string id) { return GetSummany(db, "u_outdepotsub", id); }

        public void UpdateOutdepotSummany(DbBase db, object p, string id) { db.Update("u_outdepot", p, new { id = id }); }

        public void DeleteOutDepotSubByNumsInZero(DbBase db, string id) { DeleteZeroLines(db, "u_outdepotsub", "u_outdepotstyle", id); }
        #endregion

        #region 发货单
        /// <summary>
        /// 其它出库：推送聚水潭的未登帐发货单
        /// </summary>
        public DbObject GetSell(DbBase db, string order_key, string io_id, int issell)
        {
            // Unlike goods-in, the delivery already exists locally. It is found by so_id among
            // deliveries whose sure is NULL or 0, so a posted delivery returns no row. bill and
            // comment prefer the water's values and fall back to the delivery's own.
            return db.QueryItem(@"SELECT s.id,s.code,s.cz_id,ISNULL(a.bill,s.bill) AS bill,ISNULL(a.comment,s.comment) AS comment,s.selltype,a.set_date,a.cr_user,a.cr_name
FROM c_jst_inout a
INNER JOIN u_sell s ON s.code=a.so_id AND ISNULL(s.sure,0)=0
WHERE a.order_key=@order_key AND a.io_id=@io_id AND ISNULL(a.issell,0)=@issell", new { order_key = order_key, io_id = io_id, issell = issell });
        }

        /// <summary>
        /// 删除订货引用过来的明细
        /// </summary>
        public void DeleteSellStySub(DbBase db, string id)
        {
            // Clears every existing line of the delivery so that the water's lines can replace
            // them. SKU lines are deleted before style lines.
            db.Execute(@"DELETE FROM u_sellsub WHERE code=@id
DELETE FROM u_sellstyle WHERE code=@id", new { id = id });
        }

        public DbArray GetSellStyle(DbBase db, string order_key, string io_id, int Post_feeCheck) { return GetSourceStyle(db, order_key, io_id, Post_feeCheck); }

        public void AddSellStyle(DbBase db, object p) { db.Insert("u_sellstyle", p); }

        public DbArray GetSellSku(DbBase db, string order_key, string io_id, int Post_feeCheck) { return GetSourceSku(db, order_key, io_id, Post_feeCheck); }

        public void AddSellSub(DbBase db, object p) { db.Insert("u_sellsub", p); }

        /// <summary>
        /// Prices are copied from u_quotasub lines of the delivery's cz_id.
        /// </summary>
        public void RefreshSellPrice(DbBase db, object p) { RefreshPrice(db, "u_sellstyle", "code", "u_sellsub", "u_style_id", "u_quotasub", p); }

        public DbObject GetSellSummany(DbBase db, string id) { return GetSummany(db, "u_sellsub", id); }

        public void UpdateSellSummany(DbBase db, object p, string id) { db.Update("u_sell", p, new { id = id }); }

        /// <summary>
        /// 发货单审核；非强制时只审核未审核的单据
        /// </summary>
        public void ChkSure(DbBase db, string id, System.DateTime date, string userid, string username, string comment, bool force)
        {
            // With force false, only a delivery whose chk_sure is NULL or 0 is updated. With force
            // true, the stamp is rewritten even on a checked delivery. A result of 0 raises
            // ResultException, which covers both an unknown id and an already checked delivery.
            if (db.Execute(@"UPDATE u_sell SET chk_sure=1,chk_date=@date,chk_user=@userid,chk_name=@username,chk_comment=@comment
WHERE id=@id AND (@force=1 OR ISNULL(chk_sure,0)=0)", new { id = id, date = date, userid = userid, username = username, comment = comment, force = force }) == 0)
                throw new ResultException("发货单不存在或已审核!");
        }

        /// <summary>
        /// 发货单登帐；非强制时只登帐已审核、未登帐的单据
        /// </summary>
        public void Sure(DbBase db, string id, System.DateTime date, string userid, string username, string comment, bool force)
        {
            // Without force, the delivery must already have chk_sure=1 (NULL does not qualify) and
            // must not be posted. So ChkSure has to succeed before Sure unless force is set.
            if (db.Execute(@"UPDATE u_sell SET sure=1,sure_date=@date,sure_user=@userid,sure_name=@username,sure_comment=@comment
WHERE id=@id AND (@force=1 OR chk_sure=1 AND ISNULL(sure,0)=0)", new { id = id, date = date, userid = userid, username = username, comment = comment, force = force }) == 0)
                throw new ResultException("发货单未审核或已登帐!");
        }
        #endregion

        #region 退货收货单
        /// <summary>
        /// 其它退货：推送聚水潭的未登帐退货收货单，来源单据为其退货发货单
        /// </summary>
        public DbObject GetOutindent(DbBase db, string order_key, string io_id, int issell)
        {
            // cz_id is the return shipment (outindentset_id), so RefreshOutindentPrice reads
            // u_outindentsetsub. Posted receipts return no row, as in GetSell, and bill and
            // comment fall back the same way.
            return db.QueryItem(@"SELECT o.id,o.code,o.outindentset_id AS cz_id,ISNULL(a.bill,o.bill) AS bill,ISNULL(a.comment,o.comment) AS comment,a.set_date,
    o.depot_id,o.merchant_id,o.setdepot_id,o.setmerchant_id,a.cr_user,a.cr_name
FROM c_jst_inout a
INNER JOIN u_outindent o ON o.code=a.so_id AND ISNULL(o.sure,0)=0
WHERE a.order_key=@order_key AND a.io_id=@io_id AND ISNULL(a.issell,0)=@issell", new { order_key = order_key, io_id = io_id, issell = issell });
        }

        public void DeleteOutindentStySub(DbBase db, string id)
        {
            // Clears every existing line of the return receipt before the water's lines are added.
            // SKU lines are deleted before style lines.
            db.Execute(@"DELETE FROM u_outindentsub WHERE code=@id
DELETE FROM u_outindentstyle WHERE code=@id", new { id = id });
        }

        public DbArray GetOutindentStyle(DbBase db, string order_key, string io_id, int Post_feeCheck) { return GetSourceStyle(db, order_key, io_id, Post_feeCheck); }

        public void AddOutindentStyle(DbBase db, object p) { db.Insert("u_outindentstyle", p); }

        public DbArray GetOutindentSku(DbBase db, string order_key, string io_id, int Post_feeCheck) { return GetSourceSku(db, order_key, io_id, Post_feeCheck); }

        public void AddOutindentSub(DbBase db, object p) { db.Insert("u_outindentsub", p); }

        /// <summary>
        /// Prices are copied from the return shipment's lines.
        /// </summary>
        public void RefreshOutindentPrice(DbBase db, object p) { RefreshPrice(db, "u_outindentstyle", "code", "u_outindentsub", "u_style_id", "u_outindentsetsub", p); }

        public DbObject GetOutindentSummany(DbBase db, string id) { return GetSummany(db, "u_outindentsub", id); }

        public void UpdateOutindentSummany(DbBase db, object p, string id) { db.Update("u_outindent", p, new { id = id }); }

        /// <summary>
        /// 是否已生成收货差异发货单
        /// </summary>
        public bool existsOutindetnsetcy(DbBase db, string id)
        {
            // A delivery with d_type -1 whose cz_id is the given id marks the receipt shortfall as
            // already handled. Checking for it keeps that delivery from being created twice.
            return db.ExistsSql("SELECT 1 FROM u_sell WHERE cz_id=@id AND d_type=-1", new { id = id });
        }

        /// <summary>
        /// 收货差异：退货发货数量减实收数量，返回差异表名
        /// </summary>
        public string InsertcyTemptable(DbBase db, string id, string cz_id)
        {
            // A # table lives in the connection's session. So this method, existsCy,
            // insertOutsetStyle and insertOutsetSub must all run on the same db. Any existing copy
            // is dropped first, so each call starts empty.
            db.Execute(@"IF OBJECT_ID('tempdb..#outindentcy') IS NOT NULL DROP TABLE #outindentcy
CREATE TABLE #outindentcy (style_id BIGINT,clothing_id BIGINT,nums INT,j_cost DECIMAL(18,2),j_price DECIMAL(18,2),x_price DECIMAL(18,2),discount DECIMAL(18,4),s_price DECIMAL(18,2))", null);
            // Shipped quantities count as positive and received ones as negative, netted per SKU.
            // HAVING leaves out SKUs that net to 0. Example: 5 shipped and 3 received gives 2,
            // while 3 shipped and 5 received gives -2. Each price column takes the highest value
            // found on either side.
            db.Execute(@"INSERT INTO #outindentcy (style_id,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT b.style_id,a.clothing_id,SUM(a.nums),MAX(a.j_cost),MAX(a.j_price),MAX(a.x_price),MAX(a.discount),MAX(a.s_price)
FROM (SELECT clothing_id,nums,j_cost,j_price,x_price,discount,s_price FROM u_outindentsetsub WHERE code=@cz_id
    UNION ALL
    SELECT clothing_id,-nums,j_cost,j_price,x_price,discount,s_price FROM u_outindentsub WHERE code=@id) a
INNER JOIN b_clothing b ON a.clothing_id=b.id
GROUP BY b.style_id,a.clothing_id
HAVING SUM(a.nums)<>0", new { id = id, cz_id = cz_id });
            // The name is returned so the later steps can take it back as their table argument.
            return "#outindentcy";
        }

        public bool existsCy(DbBase db, string table)
        {
            // True when the shortfall table holds at least one line, that is, when the shipment
            // and the receipt differ on some SKU.
            return db.ExistsSql("SELECT 1 FROM " + table, null);
        }

        public void insertOutsetStyle(DbBase db, string table, string id)
        {
            // Style lines are grouped from the shortfall table and given an [index] in style_id
            // order. RIGHT('0000'+n,5) pads the row number to five digits, so style 12 gets
            // L00012.
            db.Execute(@"INSERT INTO u_sellstyle (id,code,[index],style_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@id,'L'+RIGHT('0000'+CAST(ROW_NUMBER() OVER (ORDER BY style_id) AS VARCHAR(10)),5),style_id,SUM(nums),MAX(j_cost),MAX(j_price),MAX(x_price),MAX(discount),MAX(s_price)
FROM " + table + " GROUP BY style_id", new { id = id });
        }

        public void insertOutsetSub(DbBase db, string table, string id)
        {
            // Each SKU line finds its style line by joining u_sellstyle on this delivery and
            // style_id. So insertOutsetStyle must run first, or no SKU rows are inserted.
            db.Execute(@"INSERT INTO u_sellsub (id,code,u_style_id,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@id,b.id,a.clothing_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price
FROM " + table + @" a
INNER JOIN u_sellstyle b ON b.code=@id AND b.style_id=a.style_id", new { id = id });
        }

        public void updateOutsetSummanry(DbBase db, string id)
        {
            // Recomputes the totals from u_sellsub and stores them on u_sell in one step.
            UpdateSellSummany(db, GetSellSummany(db, id), id);
        }
        #endregion

        #region 同区/跨区调拨单
        /// <summary>
        /// 聚水潭自行发起的调拨：两端商户相同为同区(0)，否则跨区(1)
        /// </summary>
        public DbObject GetMoveMSellByNone(DbBase db, string order_key, string io_id, int issell)
        {
            // d_type is 0 when both depots belong to the same merchant and 1 otherwise. A NULL
            // merchant on either side also gives 1, because the comparison is then not true. Both
            // depots must exist in b_depot, or no row is returned.
            return db.QueryItem(@"SELECT a.bill,a.type AS selltype,CASE WHEN s.merchant_id=d.merchant_id THEN 0 ELSE 1 END AS d_type,
    s.merchant_id AS setmerchant_id,a.setdepot_id,a.depot_id,d.merchant_id,a.set_date,a.comment,a.cr_date,a.cr_user,a.cr_name
FROM c_jst_inout a
INNER JOIN b_depot s ON a.setdepot_id=s.id
INNER JOIN b_depot d ON a.depot_id=d.id
WHERE a.order_key=@order_key AND a.io_id=@io_id AND ISNULL(a.issell,0)=@issell", new { order_key = order_key, io_id = io_id, issell = issell });
        }

        /// <summary>
        /// 调拨通知单下发的调拨
        /// </summary>
        public DbObject GetMoveMSellByMovePlan(DbBase db, string order_key, string io_id, int issell)
        {
            // Merchants and depots come from the transfer notice rather than the water row. The
            // comment falls back to the notice's own when the water has none.
            return db.QueryItem(@"SELECT a.bill,p.id AS cz_id,p.code AS cz_code,a.type AS selltype,CASE WHEN p.setmerchant_id=p.merchant_id THEN 0 ELSE 1 END AS d_type,
    p.setmerchant_id,p.setdepot_id,p.depot_id,p.merchant_id,a.set_date,ISNULL(a.comment,p.comment) AS comment,a.cr_date,a.cr_user,a.cr_name
FROM c_jst_inout a
INNER JOIN u_moveplan p ON p.code=a.so_id
WHERE a.order_key=@order_key AND a.io_id=@io_id AND ISNULL(a.issell,0)=@issell", new { order_key = order_key, io_id = io_id, issell = issell });
        }

        /// <summary>
        /// 调拨通知单已生成的调拨单
        /// </summary>
        public DbObject getMoveOrMsell(DbBase db, string table, string cz_id)
        {
            // table is spliced in as a table name. TOP 1 without ORDER BY returns an arbitrary one
            // when several documents share the cz_id. states, chk_sure and sure show how far that
            // document has progressed.
            return db.QueryItem("SELECT TOP 1 id,code,states,chk_sure,sure FROM " + table + " WHERE cz_id=@cz_id", new { cz_id = cz_id });
        }

        public void AddMoveMSell(DbBase db, string table, object p) { db.Insert(table, p); }

        public DbArray GetMoveMSellStyle(DbBase db, string order_key, string io_id, int Post_feeCheck) { return GetSourceStyle(db, order_key, io_id, Post_feeCheck); }

        public void AddMoveMSellStyle(DbBase db, string table, object p)
        {
            // Values map to columns by position: pid takes @code and code takes @index. So p must
            // carry code and index under those names.
            db.Execute("INSERT INTO " + table + @" (id,pid,code,style_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
VALUES (@id,@code,@index,@style_id,@nums,@j_cost,@j_price,@x_price,@discount,@s_price,@comment)", p);
        }

        public DbArray GetMoveMSellSku(DbBase db, string order_key, string io_id, int Post_feeCheck) { return GetSourceSku(db, order_key, io_id, Post_feeCheck); }

        public void AddMoveMSellSub(DbBase db, string table, object p)
        {
            // The column that links a SKU line to its style line depends on the table and is
            // resolved through StyleKey.
            db.Execute("INSERT INTO " + table + " (id,code," + StyleKey(table) + @",clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
VALUES (@id,@code,@u_style_id,@clothing_id,@nums,@j_cost,@j_price,@x_price,@discount,@s_price,@comment)", p);
        }

        /// <summary>
        /// u_movesub.movestyle_id / u_msellsub.msellstyle_id
        /// </summary>
        private static string StyleKey(string subTable)
        {
            // Any table other than u_movesub gets msellstyle_id.
            return subTable == "u_movesub" ? "movestyle_id" : "msellstyle_id";
        }

        public void RefreshMoveMSellPrice(DbBase db, string styleTable, string subTable, object p)
        {
            // Transfer style lines link to their document through pid rather than code, so pid is
            // passed as the style key. Prices come from u_moveplansub.
            RefreshPrice(db, styleTable, "pid", subTable, StyleKey(subTable), "u_moveplansub", p);
        }

        public DbObject GetMoveMSellSummany(DbBase db, string subTable, string id) { return GetSummany(db, subTable, id); }

        public void UpdateMoveMSellSummany(DbBase db, string table, object p, string id) { db.Update(table, p, new { id = id }); }
        #endregion

        #region 盘点单
        /// <summary>
        /// 盘点：盘点仓取流水，与无订货的采购进仓同一查询
        /// </summary>
        public DbObject GetInventoryByNone(DbBase db, string order_key, string io_id, int issell) { return GetIndepotByNone(db, order_key, io_id, issell); }

        public void AddInventory(DbBase db, object p) { db.Insert("u_inventory", p); }

        public DbArray GetInventoryStyle(DbBase db, string order_key, string io_id, int Post_feeCheck) { return GetSourceStyle(db, order_key, io_id, Post_feeCheck); }

        public void AddInventoryStyle(DbBase db, object p) { db.Insert("u_inventorystyle", p); }

        public DbArray GetInventorySku(DbBase db, string order_key, string io_id, int Post_feeCheck) { return GetSourceSku(db, order_key, io_id, Post_feeCheck); }

        public void AddInventorySub(DbBase db, object p) { db.Insert("u_inventorysub", p); }

        /// <summary>
        /// 明细取盘点仓账面库存，盘点数与账面数不同的明细置为差异状态
        /// </summary>
        public void UpdateInventoryCy(DbBase db, string id, int states)
        {
            // Book stock is the sum of k_num in view_b_stock for the stocktake's depot and SKU, or
            // 0 when there is no stock row. The second update depends on the first, because it
            // compares the counted nums with the kc_nums just written. Example: counted 8 against
            // book 10 marks the line with the given states.
            db.Execute(@"UPDATE u_inventorysub SET kc_nums=ISNULL((SELECT SUM(b.k_num) FROM view_b_stock b INNER JOIN u_inventory h ON b.depot_id=h.depot_id
    WHERE h.id=@id AND b.clothing_id=u_inventorysub.clothing_id),0) WHERE code=@id
UPDATE u_inventorysub SET states=@states WHERE code=@id AND nums<>kc_nums", new { id = id, states = states });
        }

        /// <summary>
        /// 表头是否含有差异
        /// </summary>
        public void UpdateInventoryCyStates(DbBase db, string id)
        {
            // cy_states is 1 when any line's count differs from its book stock, and 0 otherwise. A
            // line with NULL nums or kc_nums does not count as different.
            db.Execute("UPDATE u_inventory SET cy_states=CASE WHEN EXISTS (SELECT 1 FROM u_inventorysub WHERE code=@id AND nums<>kc_nums) THEN 1 ELSE 0 END WHERE id=@id", new { id = id });
        }

        public DbObject GetInventoryummany(DbBase db, string id) { return GetSummany(db, "u_inventorysub", id); }

        public void UpdateInventorySummany(DbBase db, object p, string id) { db.Update("u_inventory", p, new { id = id }); }
        #endregion
    }
}
