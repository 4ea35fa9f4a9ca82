/*
 * Serves four product master-data endpoints: paged styles, a single style, paged colors and paged
 * sizes. Each turns request values from the DbObject into a DAStyle query and wraps the result in
 * a success entity. The two style endpoints first resolve the category and subcategory attributes
 * named by system parameters P1001027 and P1001028 through StyleAttributeFiled. They refuse to run
 * unless P1001026 is set and both attributes are found and differ, and then pass the resolved
 * objects to DAStyle. The single-style call also prefixes the stored image name with a base URL
 * taken from configuration. Color and size paging skip all of that and only validate paging input.
 */
using CALDEREN.NextInterface.DataAccess;
using System;
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;
using CALDEREN.NextInterface.BusinessLogic;

namespace CALDEREN.NextInterface.BusinessLogic
{
    [ApiAttr("NEXT处理线下商品资料")]
    public class BLStyle : BaseBusiness
    {
        #region 3.4.1 分页查询款式资料 next.style.page.get
        /// <summary>
        /// 3.4.1 分页查询款式资料
        /// </summary>
        [ApiAttr("next.style.page.get", "分页查询款式资料")]
        public CloudDataEntity StyleInfoByPage()
        {
            DbPageTable dp = new DbPageTable();

            VelretecCloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!", 0);

            DAHelp.CheckDbObjectContainsKey(this.self.GetDbObject, new string[] { "PageIndex" });

            using (DbBase db = this.self.GetDbBase())
            {

                // P1001026 is only checked for presence here. An empty value aborts with a
                // ResultException before any attribute lookup.
                var Next_Api_url = string.IsNullOrEmpty(this.self.SystemParams.GetString("P1001026")) ? "" : this.self.SystemParams.GetString("P1001026");
                // When P1001027 or P1001028 is empty, the attribute names fall back to 款式大类 and
                // 款式小类 respectively.
                string Next_StyleCategoryName = string.IsNullOrEmpty(this.self.SystemParams.GetString("P1001027")) ? "款式大类" : this.self.SystemParams.GetString("P1001027");
                string Next_StyleKindName = string.IsNullOrEmpty(this.self.SystemParams.GetString("P1001028")) ? "款式小类" : this.self.SystemParams.GetString("P1001028");
                if (string.IsNullOrEmpty(Next_Api_url))
                {
                    throw new ResultException("请检查【系统参数】【P1001026 F100调用Next接口地址】是否设置！");
                }
                //如果从系统参数的设置中不能不到
                StyleAttributeFiled style_att_Filed = new StyleAttributeFiled();
                // Each configured name is resolved to a DbObject describing the attribute. A null
                // or empty result means the name matched nothing and triggers the checks below.
                DbObject StyleCate = style_att_Filed.QueryStyleAttribute(Next_StyleCategoryName); //大类
                DbObject StyleKind_C = style_att_Filed.QueryStyleAttribute(Next_StyleKindName); //小类

                if (StyleCate == null || StyleCate.Count <= 0)
                {
                    throw new ResultException("请检查【系统参数】【P1001027 F100商品属性对应Next商品大类】是否设置！");
                }
                if (StyleKind_C == null || StyleKind_C.Count <= 0)
                {
                    throw new ResultException("请检查【系统参数】【P1001028 F100商品属性对应Next商品小类】是否设置！");
                }
                // Category and subcategory must map to different filed values. If both names
                // resolve to the same filed, the request fails with the duplicate-setting message.
                if (StyleCate["filed"].ToString().Equals(StyleKind_C["filed"].ToString()))
                {
                    throw new ResultException("【系统参数】【P1001027 F100商品属性对应Next商品大类】和【P1001028 F100商品属性对应Next商品小类】设置重复！");
                }
                DAStyle dal = new DAStyle();

                //Filter为空只验证当前页
                self.CheckIntParams("页码", self.GetDbObject.GetInt32("PageIndex"), true, 301);
                // Configuration is validated before the page values are range-checked, so a bad
                // setup is reported first.
                dp.PageIndex = self.GetDbObject.GetInt32("PageIndex");

                //设置分页传每页条数

                if (self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    // Applied only when PageSize is present and non-empty. A positive value such
                    // as 50 replaces the DbPageTable default; zero or a negative value leaves the
                    // default.
                    var pagesize = self.GetDbObject.GetInt32("PageSize");
                    //Filter为空只验证每页条数
                    self.CheckIntParams("每页条数", pagesize, true, 301);
                    if (pagesize > 0)
                        dp.PageSize = pagesize;
                }

                // Both resolved attribute objects travel with the request DbObject into
                // DAStyle.query, and the returned page table replaces dp.
                dp = dal.query(db, dp, self.GetDbObject, StyleCate, StyleKind_C);

                result = new VelretecCloudDataEntity(true, "调用成功!");
                result.Data = dp.Data.ModelToJson();
                result.RecordCount = dp.RecordCount;
            }
            return result;
        }
        #endregion

        #region 3.4.2 查询指定款式资料 next.style.item.getone
        /// <summary>
        /// 3.4.2 查询指定款式资料
        /// </summary>
        [ApiAttr("next.style.item.getone", "查询指定款式资料")]
        public CloudDataEntity StyleInfoByOne()
        {
            VelretecCloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!", 0);

            // styleid is the only required key. The configuration checks that follow match the
            // paged style query and run in the same order.
            DAHelp.CheckDbObjectContainsKey(this.self.GetDbObject, new string[] { "styleid" });


            using (DbBase db = this.self.GetDbBase())
            {

                var Next_Api_url = string.IsNullOrEmpty(this.self.SystemParams.GetString("P1001026")) ? "" : this.self.SystemParams.GetString("P1001026");
                string Next_StyleCategoryName = string.IsNullOrEmpty(this.self.SystemParams.GetString("P1001027")) ? "款式大类" : this.self.SystemParams.GetString("P1001027");
                string Next_StyleKindName = string.IsNullOrEmpty(this.self.SystemParams.GetString("P1001028")) ? "款式小类" : this.self.SystemParams.GetString("P1001028");
                if (string.IsNullOrEmpty(Next_Api_url))
                {
                    throw new ResultException("请检查【系统参数】【P1001026 F100调用Next接口地址】是否设置！");
                }
                //如果从系统参数的设置中不能不到
                StyleAttributeFiled style_att_Filed = new StyleAttributeFiled();
                DbObject StyleCate = style_att_Filed.QueryStyleAttribute(Next_StyleCategoryName); //大类
                DbObject StyleKind_C = style_att_Filed.QueryStyleAttribute(Next_StyleKindName); //小类

                if (StyleCate == null || StyleCate.Count <= 0)
                {
                    throw new ResultException("请检查【系统参数】【P1001027 F100商品属性对应Next商品大类】是否设置！");
                }
                if (StyleKind_C == null || StyleKind_C.Count <= 0)
                {
                    throw new ResultException("请检查【系统参数】【P1001028 F100商品属性对应Next商品小类】是否设置！");
                }
                if (StyleCate["filed"].ToString().Equals(StyleKind_C["filed"].ToString()))
                {
                    throw new ResultException("【系统参数】【P1001027 F100商品属性对应Next商品大类】和【P1001028 F100商品属性对应Next商品小类】设置重复！");
                }
                //GetDbObject下载文件服务器图片地址
                string strFileServerUrl = ConfigHelper.GetValue("FileServerUrl");
                // FileServerUrl comes from the configuration file rather than from system
                // parameters. An empty value aborts the call before the query runs.
                if (string.IsNullOrEmpty(strFileServerUrl))
                {
                    throw new ResultException("请检查配置文件中FileServerUrl款式图片路径是否设置！");
                }
                // Builds the image base path. For example, a FileServerUrl of base becomes
                // base/UploadFiles/styleimage/.
                strFileServerUrl = strFileServerUrl + "/UploadFiles/styleimage/";

                // The null check below covers the case where no object comes back for the styleid.
                DbObject dboj = new DAStyle().StyleInfoByOne(db, this.self.GetDbObject, StyleCate, StyleKind_C);
                if (dboj != null)
                {
                    // An empty image_url stays empty instead of becoming the bare base path.
                    // Otherwise a.jpg becomes base/UploadFiles/styleimage/a.jpg.
                    dboj.Set("image_url", string.IsNullOrEmpty(dboj.GetString("image_url")) ? "" : (strFileServerUrl + dboj.GetString("image_url")));
                }
                result = new VelretecCloudDataEntity(true, "调用成功!");
                result.Data = dboj.ModelToJson();
                // RecordCount falls back to 0 when no object came back.
                result.RecordCount = dboj == null ? 0 : dboj.Count;
            }

            return result;
        }
        #endregion

        #region 3.2.4 分页查询颜色资料 next.color.page.get
        /// <summary>
        /// 3.2.4 分页查询颜色资料
        /// </summary>
        [ApiAttr("next.color.page.get", "分页查询颜色资料")]
        public CloudDataEntity ColorInfoByPage()
        {
            DbPageTable dp = new DbPageTable();

            VelretecCloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!", 0);

            DAHelp.CheckDbObjectContainsKey(this.self.GetDbObject, new string[] { "PageIndex" });

            using (DbBase db = this.self.GetDbBase())
            {
                // Color paging reads no system parameters; only PageIndex and the optional
                // PageSize shape the query.
                DAStyle dal = new DAStyle();

                //Filter为空只验证当前页
                self.CheckIntParams("页码", self.GetDbObject.GetInt32("PageIndex"), true, 301);
                dp.PageIndex = self.GetDbObject.GetInt32("PageIndex");

                if (self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    var pagesize = self.GetDbObject.GetInt32("PageSize");
                    //Filter为空只验证每页条数
                    self.CheckIntParams("每页条数", pagesize, true, 301);
                    // As in the other paged calls, a PageSize that is not positive is ignored and
                    // the default page size is kept.
                    if (pagesize > 0)
                        dp.PageSize = pagesize;
                }
                // The page table returned by ColorInfoByPage replaces dp, and its Data and
                // RecordCount feed the result.
                dp = dal.ColorInfoByPage(db, dp, self.GetDbObject);

                result = new VelretecCloudDataEntity(true, "调用成功!");
                result.Data = dp.Data.ModelToJson();
                result.RecordCount = dp.RecordCount;
            }
            return result;
        }
        #endregion

        #region 3.2.5 分页查询尺码资料 next.size.page.get
        /// <summary>
        /// 3.2.5 分页查询尺码资料
        /// </summary>
        [ApiAttr("next.size.page.get", "分页查询尺码资料")]
        public CloudDataEntity SizeInfoByPage()
        {
            DbPageTable dp = new DbPageTable();

            VelretecCloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!", 0);

            DAHelp.CheckDbObjectContainsKey(this.self.GetDbObject, new string[] { "PageIndex" });

            using (DbBase db = this.self.GetDbBase())
            {
                // Size paging mirrors color paging exactly and differs only in the DAStyle method
                // it calls.
                DAStyle dal = new DAStyle();

                //Filter为空只验证当前页
                self.CheckIntParams("页码", self.GetDbObject.GetInt32("PageIndex"), true, 301);
                dp.PageIndex = self.GetDbObject.GetInt32("PageIndex");

                if (self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    var pagesize = self.GetDbObject.GetInt32("PageSize");
                    //Filter为空只验证每页条数
                    self.CheckIntParams("每页条数", pagesize, true, 301);
                    if (pagesize > 0)
                        dp.PageSize = pagesize;
                }
                // The returned page table supplies both the rows and the total count reported to
                // the caller.
                dp = dal.SizeInfoByPage(db, dp, self.GetDbObject);

                result = new VelretecCloudDataEntity(true, "调用成功!");
                result.Data = dp.Data.ModelToJson();
                result.RecordCount = dp.RecordCount;
            }
            return result;
        }
        #endregion
    }
}
