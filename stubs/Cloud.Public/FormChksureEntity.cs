// Stand-in for the platform's document check-and-confirm services (Cloud.Domain.BusinessLogic.formchksure).
using System;
using Cloud.Public;

namespace Cloud.Domain.BusinessLogic.formchksure
{
    public class FormChksureEntity
    {
        public FormChksureEntity(DbObject values) { }
        public string userid { get; set; }
        public string username { get; set; }
    }

    public class BLFormChksureVipBalanceRecord
    {
        public BLFormChksureVipBalanceRecord(FormChksureEntity e) { }
        public void Chksure(DbBase db) { }
        public void Sure(DbBase db) { }
    }
}
