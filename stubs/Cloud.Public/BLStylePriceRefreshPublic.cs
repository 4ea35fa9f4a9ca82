// Stand-in for the platform's price-batch refresh (Cloud.Public.BusinessLogic.system): the price
// batches are the platform's own and nothing in the project reads them back, so there is nothing
// to refresh here.
namespace Cloud.Public.BusinessLogic.system
{
    public class BLStylePriceRefreshPublic
    {
        public BLStylePriceRefreshPublic(CloudParamEntity p) { }

        public void RefreshPricePublic(DbBase db, string billId, int bizLogType) { }
    }
}
