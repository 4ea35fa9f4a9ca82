// Stand-in for the JST (聚水潭) open-API client SDK (F100JSTSDK): the web service cannot be had
// here, so each upload is answered as the service answers it. The request is serialized to JSON
// (postValues), the credentials and the fields the request must carry are checked, and the answer
// is a new JST id from a counter or a failure message. No address is called. The counter is kept in
// the stand-in database (stub_jst_id), so that no run gives an id twice.
using System;
using System.Collections;
using System.Collections.Generic;
using Cloud.Public;
using Newtonsoft.Json;

namespace F100JSTSDK
{
    /// <summary>
    /// Each upload method hands Post the request, the name of the first empty required field found
    /// by Missing (or null), and a callback that fills the response's data. Post checks three
    /// things in turn: that host is a well-formed absolute URI, that partnerId, key and token are
    /// all non-empty, and that no field is missing. The first check that fails sets msg and code
    /// 100; when all pass, issuccess is set and the callback runs. Missing reads properties by
    /// reflection, counting null, blank strings, ints of zero or less and empty collections as
    /// empty. It checks sku_id and qty on every line of a collection and reports an empty array as
    /// items. NextId increments and reads a one-row counter inside one transaction.
    /// </summary>
    public class JSTModel
    {
        private readonly string host, partnerId, key, token;

        public JSTModel(string host, string partnerId, string key, string token)
        {
            this.host = host; this.partnerId = partnerId; this.key = key; this.token = token;
        }

        /// <summary>采购单上传: answers the new purchase order's po_id.</summary>
        public PurchaseUploadResponse PurchaseUpload(PurchaseUploadRequest request)
        {
            return Post<PurchaseUploadResponse>(request, Missing(request, "supplier_id", "external_id", "items"), r => r.data = new Ret_Model_PurchaseUpload { po_id = NextId() });
        }

        /// <summary>采购退货上传: answers the new return's io_id.</summary>
        public PurchaseOutUploadResponse PurchaseOutUpload(PurchaseOutUploadRequest request)
        {
            return Post<PurchaseOutUploadResponse>(request, Missing(request, "supplier_id", "external_id", "warehouse", "items"), r => r.data = new Ret_Model_PurchaseOutUpload { io_id = NextId() });
        }

        /// <summary>其它出入库上传: answers the new movement's io_id.</summary>
        public OtherInOutUploadResponse OtherInOutUpload(OtherInOutUploadRequest request)
        {
            return Post<OtherInOutUploadResponse>(request, Missing(request, "wms_co_id", "type", "external_id", "warehouse", "items"), r => r.data = new Ret_Model_OtherInOutUpload { io_id = NextId() });
        }

        /// <summary>同区调拨上传.</summary>
        public AllocateUploadResponse AllocateUpload(Model_AllocateUpload[] items)
        {
            return Post<AllocateUploadResponse>(items, Missing(items, "so_id", "warehouse", "link_warehouse", "items"), r => { });
        }

        /// <summary>跨区调拨上传.</summary>
        public AllocateKcUploadResponse AllocateKcUpload(Model_AllocateKcUpload[] items)
        {
            return Post<AllocateKcUploadResponse>(items, Missing(items, "so_id", "go_co_id", "link_co_id", "warehouse", "link_warehouse", "items"), r => { });
        }

        private T Post<T>(object request, string missing, Action<T> success) where T : JSTResponse, new()
        {
            var response = new T { postValues = JsonConvert.SerializeObject(request) };
            if (!Uri.IsWellFormedUriString(host, UriKind.Absolute)) response.msg = "无法连接接口地址:" + host;
            else if (string.IsNullOrEmpty(partnerId) || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(token)) response.msg = "签名验证失败";
            else if (missing != null) response.msg = "参数" + missing + "不能为空";
            else
            {
                response.issuccess = true;
                success(response);
                return response;
            }
            response.code = 100;
            return response;
        }

        /// <summary>The first required field that is empty; each SKU line must carry sku_id and qty.</summary>
        private static string Missing(object request, params string[] names)
        {
            if (request is Array)
            {
                foreach (object one in (Array)request) { string m = Missing(one, names); if (m != null) return m; }
                return ((Array)request).Length == 0 ? "items" : null;
            }
            foreach (string name in names)
            {
                object v = request.GetType().GetProperty(name).GetValue(request);
                if (v == null || v is string && ((string)v).Trim() == "" || v is int && (int)v <= 0 || v is ICollection && ((ICollection)v).Count == 0) return name;
                if (v is ICollection)
                    foreach (object sku in (ICollection)v) { string m = Missing(sku, "sku_id", "qty"); if (m != null) return name + "." + m; }
            }
            return null;
        }

        /// <summary>The id after the last one given, in this run or an earlier one.</summary>
        private static int NextId()
        {
            using (var db = new DbBase(ConfigHelper.GetValue("DbBase")))
            {
                db.BeginTransaction();
                db.Execute(@"IF OBJECT_ID('stub_jst_id') IS NULL CREATE TABLE stub_jst_id (id INT)
                             IF NOT EXISTS (SELECT 1 FROM stub_jst_id) INSERT INTO stub_jst_id VALUES (0)
                             UPDATE stub_jst_id SET id = id + 1", null);
                int id = db.QueryItem("SELECT id FROM stub_jst_id", null).GetInt32("id");
                db.Commit();
                return id;
            }
        }
    }

    public class JSTResponse
    {
        /// <summary>0 on success.</summary>
        public int code { get; set; }
        public string msg { get; set; }
        public bool issuccess { get; set; }
        /// <summary>The JSON that was posted.</summary>
        public string postValues { get; set; }
    }

    public class PurchaseUploadResponse : JSTResponse { public Ret_Model_PurchaseUpload data { get; set; } }
    public class PurchaseOutUploadResponse : JSTResponse { public Ret_Model_PurchaseOutUpload data { get; set; } }
    public class OtherInOutUploadResponse : JSTResponse { public Ret_Model_OtherInOutUpload data { get; set; } }
    public class AllocateUploadResponse : JSTResponse { }
    public class AllocateKcUploadResponse : JSTResponse { }

    public class Ret_Model_PurchaseUpload { public int po_id { get; set; } }
    public class Ret_Model_PurchaseOutUpload { public int io_id { get; set; } }
    public class Ret_Model_OtherInOutUpload { public int io_id { get; set; } }

    public class PurchaseUploadRequest
    {
        public int wms_co_id { get; set; }
        public int supplier_id { get; set; }
        public string external_id { get; set; }
        public string remark { get; set; }
        public string purchaser_name { get; set; }
        public string plan_arrive_date { get; set; }
        public string po_date { get; set; }
        public List<Model_PurchaseSku> items { get; set; }
    }

    public class Model_PurchaseSku
    {
        public int qty { get; set; }
        public string sku_id { get; set; }
        public decimal price { get; set; }
        public string plan_arrive_date { get; set; }
        public string remark { get; set; }
    }

    public class PurchaseOutUploadRequest
    {
        public int wms_co_id { get; set; }
        public int supplier_id { get; set; }
        public string external_id { get; set; }
        public string remark { get; set; }
        public int warehouse { get; set; }
        public int po_id { get; set; }
        public List<Model_PurchaseOutSku> items { get; set; }
    }

    public class Model_PurchaseOutSku
    {
        public int qty { get; set; }
        public string sku_id { get; set; }
    }

    public class OtherInOutUploadRequest
    {
        public int wms_co_id { get; set; }
        /// <summary>"in" or "out".</summary>
        public string type { get; set; }
        public string external_id { get; set; }
        public int warehouse { get; set; }
        public string remark { get; set; }
        public string receiver_name { get; set; }
        public string receiver_mobile { get; set; }
        public string receiver_state { get; set; }
        public string receiver_address { get; set; }
        public List<Model_OtherInOutUploadSku> items { get; set; }
    }

    public class Model_OtherInOutUploadSku
    {
        public int qty { get; set; }
        public string sku_id { get; set; }
    }

    public class AllocateUploadRequest { public Model_AllocateUpload[] item { get; set; } }

    public class Model_AllocateUpload
    {
        public string io_date { get; set; }
        public int warehouse { get; set; }
        public int link_warehouse { get; set; }
        public string remark { get; set; }
        public string so_id { get; set; }
        public List<Model_AllocateUploadSku> items { get; set; }
    }

    public class Model_AllocateUploadSku
    {
        public int qty { get; set; }
        public string sku_id { get; set; }
    }

    public class AllocateKcUploadRequest { public Model_AllocateKcUpload[] item { get; set; } }

    public class Model_AllocateKcUpload
    {
        public string so_id { get; set; }
        public string io_date { get; set; }
        public int go_co_id { get; set; }
        public int link_co_id { get; set; }
        public int warehouse { get; set; }
        public int link_warehouse { get; set; }
        public string remark { get; set; }
        public List<Model_AllocateKcUploadSku> items { get; set; }
    }

    public class Model_AllocateKcUploadSku
    {
        public int qty { get; set; }
        public string sku_id { get; set; }
    }
}
