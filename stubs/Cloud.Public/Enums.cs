// Stand-in for the platform framework's enums: only the members the project uses. The numbers are
// the stand-in's own; the platform's codes are not known here.
namespace Cloud.Public
{
    public enum CloudDataType { String, DataText }
}

namespace Cloud.Public.Entity
{
    public enum EnumFormType
    {
        XJQSY = 1, 新增会员, 线上线下会员积分变动, 线上充值记录,
        _STORERETAILDEALER, _STORERETAILVIP, _STORERETAILINTEGRAL, _STORERETAILPUBLIC, _STORERETAILVIRTUAL,
        订货, 送货, VipBalanceType, CommercialType, MoveType, MovePlanType, MSellType,
        MRuIndepot, MRuOutdepot, NewCThuoShou, MRuMoveApp, MRuMsellApp, NSPANDING,
        Sell, OutIndentSet, OutIndent,
        零销单_200000056 = 200000056
    }

    public enum EnumFormSureType { _CHECKSURE = 1, _SURE, F2_POS, Sure, Exe, Sure5, Exe6, 审核单据, 登帐账, Account, GetSure, GetAccount }

    public enum OrderState { NotCheckOrder = 0, OrderCheck = 1 }

    public enum enum_u_retail_d_type { _ONLINE = 1, Customer, 聚水潭推送零售单 }
    public enum enum_u_sell_d_type { 线下待捡货发货单 = 7, jstorder = 2 }
    public enum enum_u_quota_d_type { 调拨发货订单 = 7 }
    public enum enum_u_move_d_type { OrtherMove = 1 }
    public enum enum_u_moveplan_d_type { IndentMove = 1, OrtherMovePlan }
    public enum enum_u_msell_d_type { OrtherMsell = 1 }
    public enum enum_u_indepot_d_type { None = 0 }
    public enum enum_u_outindentset_d_type { jstorder = 1 }
    public enum enum_u_outindent_d_type { refund = 1 }

    /// <summary>Its member names are system-parameter keys.</summary>
    public enum enumForceGuid { P1006009 }
}

namespace Cloud.Public.BusinessLogic.enums
{
    public enum EnumHyStates { YX = 1 }
    public enum EnumTicketStates { CG = 0, YF = 2, YY = 9, YH = 3 }
}

namespace Cloud.Public.BusinessLogic.RabbitMQ
{
    public enum EnumProducterType { StockOnlineShareF100 = 1, 会员信息推送NEXT }
}

namespace Cloud.Public.Entity.system
{
    public enum EnumLogType2 { 取消捡货 = 1 }
}
