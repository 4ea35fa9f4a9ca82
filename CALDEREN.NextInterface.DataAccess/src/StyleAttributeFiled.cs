using System.Data;
using Cloud.Public;

namespace CALDEREN.NextInterface.DataAccess
{
    /// <summary>
    /// 商品属性对应的款式字段: a goods attribute of brilaro_V_GoodsAttribute, found by its name, is
    /// held in the b_style column named by its AttributeCode ("filed"), and its values are listed in
    /// b_looksub under the same code ("code").
    /// </summary>
    public class StyleAttributeFiled
    {
        public DbObject QueryStyleAttribute(string attributeName)
        {
            using (DbBase db = new DbBase(ConfigHelper.GetValue("DbBase")))
            {
                foreach (DataRow row in new DAStyle().V_GoodsAttribute(db).Rows)
                {
                    if (row["AttributeName"].ToString() == attributeName)
                    {
                        return new DbObject { { "filed", row["AttributeCode"].ToString() }, { "code", row["AttributeCode"].ToString() } };
                    }
                }
            }
            return null;
        }
    }
}
