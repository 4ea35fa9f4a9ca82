-- The tables and views the jobs use, in plain T-SQL that SQL Server and the SQLite stand-in both
-- take. A view whose base tables the code never names stands here as a table of the same name and
-- columns, so its rows can be put in directly.

CREATE TABLE b_depot (
    id BIGINT NOT NULL PRIMARY KEY,
    depotid VARCHAR(50),
    parentid BIGINT,
    merchant_id BIGINT,
    s_name NVARCHAR(100),
    d_type INT,
    st_province NVARCHAR(50),
    st_city NVARCHAR(50),
    st_district NVARCHAR(50),
    st_add NVARCHAR(200),
    st_area NVARCHAR(50),
    st_lx_name NVARCHAR(50),
    st_sup_area NVARCHAR(50),
    st_phone VARCHAR(50),
    st_tel VARCHAR(50),
    states INT,
    updatetime ROWVERSION,
    ec_next_set INT,
    ec_vs_scale DECIMAL(18,4),
    ec_wms INT,
    ec_depotid INT,
    ec_merchantid INT,
    ec_token VARCHAR(100),
    lockzm_date DATETIME
);

CREATE TABLE view_dptype (
    d_type INT NOT NULL PRIMARY KEY,
    typename NVARCHAR(50)
);

CREATE TABLE b_employe (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(50),
    name NVARCHAR(50),
    depot_id BIGINT,
    st_phone VARCHAR(50),
    st_dut NVARCHAR(50),
    st_sex NVARCHAR(10),
    states INT,
    updatetime ROWVERSION
);

CREATE TABLE b_clothing (
    id BIGINT NOT NULL PRIMARY KEY,
    clothingid VARCHAR(50),
    oldclothing VARCHAR(50),
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    styleid VARCHAR(50),
    colorid VARCHAR(50),
    sizeid VARCHAR(50)
);

-- Besides these, the b_style columns that brilaro_V_GoodsAttribute names as attribute codes hold
-- the style's attribute values (the major and minor category: st_dl, st_xl here).
CREATE TABLE b_style (
    id BIGINT NOT NULL PRIMARY KEY,
    styleid VARCHAR(50),
    s_name NVARCHAR(100),
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    st_year VARCHAR(10),
    st_month VARCHAR(10),
    st_type NVARCHAR(50),
    st_dl NVARCHAR(50),
    st_xl NVARCHAR(50),
    comment NVARCHAR(500),
    cr_date DATETIME,
    states INT,
    style_label NVARCHAR(500),
    image_url NVARCHAR(500),
    updatetime ROWVERSION,
    ec_next_set INT
);

CREATE TABLE b_looksub (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(50),
    name NVARCHAR(100),
    lookid VARCHAR(50)
);

CREATE TABLE b_color (
    id BIGINT NOT NULL PRIMARY KEY,
    colorid VARCHAR(50),
    colorname NVARCHAR(50),
    states INT,
    updatetime ROWVERSION
);

CREATE TABLE b_size (
    id BIGINT NOT NULL PRIMARY KEY,
    sizeid VARCHAR(50),
    sizename NVARCHAR(50),
    states INT,
    updatetime ROWVERSION
);

CREATE TABLE view_b_stock (
    clothing_id BIGINT,
    depot_id BIGINT,
    k_num INT,
    p_num INT,
    updatetime ROWVERSION
);

CREATE TABLE brilaro_V_GoodsAttribute (
    AttributeCode VARCHAR(50),
    AttributeName NVARCHAR(100),
    Access INT,
    Selection INT,
    Indx INT
);

CREATE TABLE u_order (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(50),
    bill VARCHAR(100),
    states INT,
    selltype NVARCHAR(50),
    salestype NVARCHAR(50),
    d_type INT,
    depot_id BIGINT,
    setdepot_id BIGINT,
    vipuser_id BIGINT,
    viptype_id BIGINT,
    customer_id BIGINT,
    boxid INT,
    emp_id BIGINT,
    set_date DATETIME,
    deliver_date DATETIME,
    comment NVARCHAR(500),
    reserve INT,
    print_times INT,
    cr_date DATETIME,
    cr_name NVARCHAR(50),
    cr_merchant NVARCHAR(50),
    cr_id VARCHAR(50),
    ec_order_code VARCHAR(100),
    ec_sell_code VARCHAR(100),
    ec_order_crdate DATETIME,
    chk_sure INT,
    retail_code VARCHAR(100),
    get_date DATETIME,
    chk_states INT,
    stamp DATETIME,
    user_id NVARCHAR(50),
    user_ids VARCHAR(50),
    x_bill VARCHAR(100),
    arr_date DATETIME,
    arr_enddate DATETIME,
    znums INT,
    spsums DECIMAL(18,2),
    xpsums DECIMAL(18,2),
    jcsums DECIMAL(18,2),
    jpsums DECIMAL(18,2),
    ssums DECIMAL(18,2),
    cxsums DECIMAL(18,2),
    xjprice DECIMAL(18,2),
    zlsums DECIMAL(18,2),
    xssums DECIMAL(18,2),
    zt_sums DECIMAL(18,2),
    fcalcsums DECIMAL(18,2),
    yhsums DECIMAL(18,2),
    vip_balance DECIMAL(18,2),
    vip_waysums DECIMAL(18,2),
    retail_class NVARCHAR(50),
    retail_weather NVARCHAR(50),
    retail_temperature NVARCHAR(50),
    retail_receipt NVARCHAR(50),
    retail_card NVARCHAR(50),
    use_balance DECIMAL(18,2),
    use_waysums DECIMAL(18,2),
    use_centum DECIMAL(18,2),
    sums DECIMAL(18,2),
    waysums DECIMAL(18,2),
    check_states INT,
    chk_date DATETIME,
    chk_name VARCHAR(50),
    chk_merchant NVARCHAR(50),
    sure_date DATETIME,
    sure_name VARCHAR(50),
    sure_merchant NVARCHAR(50),
    cz_code VARCHAR(50)
);

CREATE TABLE u_ordersub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    states INT,
    boxid INT IDENTITY(1,1),
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    s_price DECIMAL(18,2),
    fcalcprice DECIMAL(18,2),
    fssums DECIMAL(18,2),
    fcalcsums DECIMAL(18,2),
    back INT,
    vipcentum DECIMAL(18,2),
    vipdiscount DECIMAL(18,4),
    vips_price DECIMAL(18,2),
    salex_price DECIMAL(18,2),
    salediscount DECIMAL(18,4),
    sales_price DECIMAL(18,2),
    comment NVARCHAR(500),
    cr_name NVARCHAR(50),
    cr_date DATETIME,
    emp_id BIGINT,
    t_dis DECIMAL(18,4),
    t_price DECIMAL(18,2),
    t_sums DECIMAL(18,2)
);

CREATE TABLE u_quota (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(50),
    bill VARCHAR(100),
    d_type INT,
    chk_sure INT,
    sure INT,
    ov_sure INT,
    chk_states INT,
    retail_code BIGINT,
    order_code VARCHAR(50),
    selltype NVARCHAR(50),
    salestype NVARCHAR(50),
    setmerchant_id BIGINT,
    setdepot_id BIGINT,
    depot_id BIGINT,
    merchant_id BIGINT,
    set_date DATETIME,
    get_date DATETIME,
    comment NVARCHAR(500),
    comment1 NVARCHAR(500),
    chk_check INT,
    [check] INT,
    stamp DATETIME,
    user_id VARCHAR(50),
    user_ids NVARCHAR(50),
    backrate DECIMAL(18,4),
    backdate DATETIME,
    djkj_rate DECIMAL(18,4),
    znums INT,
    spsums DECIMAL(18,2)
);

CREATE TABLE u_quotastyle (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    [index] VARCHAR(20),
    style_id BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    s_price DECIMAL(18,2)
);

CREATE TABLE u_quotasub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    u_style_id BIGINT,
    clothing_id BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    s_price DECIMAL(18,2),
    comment NVARCHAR(500)
);

CREATE TABLE u_sell (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(50),
    bill VARCHAR(100),
    d_type INT,
    chk_sure INT,
    sure INT DEFAULT 0,
    getchk_sure INT,
    get_sure INT,
    znums INT,
    spsums DECIMAL(18,2),
    cz_id BIGINT,
    byref INT,
    bypick BIT,
    autoprint BIT,
    retail_code VARCHAR(100),
    cz_code VARCHAR(50),
    setmerchant_id BIGINT,
    setdepot_id BIGINT,
    merchant_id BIGINT,
    depot_id BIGINT,
    set_date DATETIME,
    get_date DATETIME,
    print_date DATETIME,
    comment NVARCHAR(500),
    comment1 NVARCHAR(500),
    selltype NVARCHAR(50),
    salestype NVARCHAR(50),
    chk_states INT,
    states INT,
    print_stamp DATETIME,
    print_user_id VARCHAR(50),
    print_user_ids NVARCHAR(50),
    auto_pick INT,
    auto_check INT,
    chk_pick INT,
    [check] INT,
    backrate DECIMAL(18,4),
    backdate DATETIME,
    djkj_rate DECIMAL(18,4),
    chk_check INT,
    print_states INT,
    bill_type VARCHAR(100),
    jcsums DECIMAL(18,2),
    xpsums DECIMAL(18,2),
    jpsums DECIMAL(18,2),
    cr_date DATETIME,
    cr_user VARCHAR(50),
    cr_name NVARCHAR(50),
    ec_io_id INT,
    chk_date DATETIME,
    chk_user VARCHAR(50),
    chk_name NVARCHAR(50),
    chk_comment NVARCHAR(500),
    sure_date DATETIME,
    sure_user VARCHAR(50),
    sure_name NVARCHAR(50),
    sure_comment NVARCHAR(500)
);

CREATE TABLE u_sellsub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    u_style_id BIGINT,
    clothing_id BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    s_price DECIMAL(18,2),
    comment NVARCHAR(500)
);

CREATE TABLE u_sellstyle (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    [index] VARCHAR(20),
    style_id BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    s_price DECIMAL(18,2),
    comment NVARCHAR(500)
);

CREATE TABLE u_sellpick (
    code BIGINT,
    states INT,
    print_states INT,
    pick_states1 INT,
    print_user NVARCHAR(50),
    print_date DATETIME
);

CREATE TABLE u_form_ref (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    reftype INT,
    dtype INT,
    refcount INT,
    ref_type INT,
    ref_state INT
);

CREATE TABLE u_indent (
    id BIGINT NOT NULL PRIMARY KEY,
    states INT,
    x_bill BIGINT,
    code VARCHAR(50),
    bill VARCHAR(100),
    selltype NVARCHAR(50),
    dtype INT,
    merchant_id BIGINT,
    setdepot_id BIGINT,
    depot_id BIGINT,
    setmerchant_id BIGINT,
    begin_date DATETIME,
    end_date DATETIME,
    znums INT,
    spsums DECIMAL(18,2),
    xpsums DECIMAL(18,2),
    jcsums DECIMAL(18,2),
    jpsums DECIMAL(18,2),
    set_date DATETIME,
    comment NVARCHAR(500),
    print_num INT,
    validate_date DATETIME,
    arr_qty INT,
    arr_status INT,
    cr_date DATETIME,
    cr_name NVARCHAR(50),
    cr_id VARCHAR(50),
    chk_sure INT,
    sure INT
);

CREATE TABLE u_indentsub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    style_code BIGINT,
    clothing_id BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    s_price DECIMAL(18,2),
    comment NVARCHAR(500)
);

CREATE TABLE u_indentstyle (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    styleno VARCHAR(20),
    style_id BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    s_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    comment NVARCHAR(500)
);

CREATE TABLE u_retail (
    id BIGINT NOT NULL PRIMARY KEY,
    states INT,
    pid BIGINT,
    code VARCHAR(50),
    bill VARCHAR(100),
    selltype NVARCHAR(50),
    salestype NVARCHAR(50),
    d_type INT,
    depot_id BIGINT,
    vipuser_id BIGINT,
    viptype_id BIGINT,
    set_date DATETIME,
    znums INT,
    spsums DECIMAL(18,2),
    xpsums DECIMAL(18,2),
    jcsums DECIMAL(18,2),
    jpsums DECIMAL(18,2),
    ssums DECIMAL(18,2),
    cxsums DECIMAL(18,2),
    xjprice DECIMAL(18,2),
    zlsums DECIMAL(18,2),
    xssums DECIMAL(18,2),
    zt_sums DECIMAL(18,2),
    fcalcsums DECIMAL(18,2),
    yhsums DECIMAL(18,2),
    vip_balance DECIMAL(18,2),
    vip_waysums DECIMAL(18,2),
    act_date DATETIME,
    retail_class NVARCHAR(50),
    retail_weather NVARCHAR(50),
    retail_temperature NVARCHAR(50),
    retail_receipt NVARCHAR(50),
    retail_card NVARCHAR(50),
    comment NVARCHAR(500),
    sure INT,
    sure_date DATETIME,
    cr_date DATETIME,
    cr_name NVARCHAR(50),
    check_states INT,
    chk_name VARCHAR(50),
    chk_date DATETIME,
    sure_states INT,
    sure_name VARCHAR(50),
    reserve INT,
    print_times INT,
    cr_merchant NVARCHAR(50),
    use_balance DECIMAL(18,2),
    use_waysums DECIMAL(18,2),
    use_centum DECIMAL(18,2),
    ec_order_code VARCHAR(100),
    ec_sell_code VARCHAR(100),
    ec_order_crdate DATETIME,
    f_after INT,
    chk_merchant NVARCHAR(50),
    sure_merchant NVARCHAR(50),
    price_date DATETIME,
    share_bill NVARCHAR(50)
);

CREATE TABLE u_retailsub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    retailstyle_id BIGINT,
    clothing_id BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    s_price DECIMAL(18,2),
    fcalcprice DECIMAL(18,2),
    t_price DECIMAL(18,2),
    t_sums DECIMAL(18,2),
    comment NVARCHAR(500),
    fssums DECIMAL(18,2),
    fcalcsums DECIMAL(18,2),
    back INT,
    vipcentum DECIMAL(18,2),
    vips_price DECIMAL(18,2),
    cr_date DATETIME,
    cr_name NVARCHAR(50),
    emp_id BIGINT,
    t_dis DECIMAL(18,4),
    states INT
);

CREATE TABLE vip_type (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(50),
    name NVARCHAR(50),
    states INT,
    p1001 DECIMAL(18,4),
    p1002 DECIMAL(18,4),
    p1003 DECIMAL(18,4),
    p1004 DECIMAL(18,4),
    p1017 DECIMAL(18,4),
    p1019 DECIMAL(18,4),
    p1021 DECIMAL(18,4)
);

CREATE TABLE vip_user (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(50),
    vipcode VARCHAR(50),
    mobtel VARCHAR(50),
    name NVARCHAR(100),
    depot_id BIGINT,
    viptype_id BIGINT,
    vipcard_id BIGINT,
    employe_id BIGINT,
    expvip_id BIGINT,
    states INT,
    st_sex NVARCHAR(10),
    st_birthday DATETIME,
    st_lx_email NVARCHAR(100),
    st_address NVARCHAR(200),
    comment NVARCHAR(500),
    st_weixin NVARCHAR(50),
    st_lx_qq NVARCHAR(50),
    st_profession NVARCHAR(50),
    st_idencard VARCHAR(50),
    st_birth_year VARCHAR(10),
    st_birth_month VARCHAR(10),
    st_birth_day VARCHAR(10),
    st_byconcern INT,
    st_concernname NVARCHAR(50),
    st_first_invitename NVARCHAR(50),
    st_first_invitemobtel VARCHAR(50),
    st_second_invitename NVARCHAR(50),
    st_second_invitemobtel VARCHAR(50),
    st_chargename NVARCHAR(50),
    st_changemobtel VARCHAR(50),
    image_url NVARCHAR(500),
    centum DECIMAL(18,2),
    centumall DECIMAL(18,2),
    hbcount INT,
    hbconsume DECIMAL(18,2),
    password VARCHAR(64),
    register_depotid BIGINT,
    cr_date DATETIME,
    createuserid NVARCHAR(50),
    update_name NVARCHAR(50),
    update_date DATETIME,
    updatetime ROWVERSION
);

CREATE TABLE vip_cardvip (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(50),
    cardstate INT,
    cardtype INT,
    viptype_id BIGINT,
    vipuser_id BIGINT,
    p1001 DECIMAL(18,4),
    p1002 DECIMAL(18,4),
    p1003 DECIMAL(18,4),
    p1004 DECIMAL(18,4),
    createtime DATETIME,
    createuserid NVARCHAR(50),
    update_name NVARCHAR(50),
    update_date DATETIME
);

CREATE TABLE vip_account (
    vipuser_id BIGINT NOT NULL PRIMARY KEY,
    balance DECIMAL(18,2),
    waysums DECIMAL(18,2),
    centum DECIMAL(18,2),
    sssums DECIMAL(18,2)
);

CREATE TABLE vip_account_records (
    vipuser_id BIGINT,
    sure_date DATETIME,
    formtype INT,
    centum DECIMAL(18,2),
    balance DECIMAL(18,2),
    waysums DECIMAL(18,2),
    bill_id BIGINT
);

CREATE TABLE vip_jfchange (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(50),
    form_state INT,
    set_text VARCHAR(100),
    selltype NVARCHAR(50),
    comment NVARCHAR(500),
    chksure INT,
    chkman INT,
    chkdate DATETIME,
    chktime DATETIME,
    chkuserid VARCHAR(50),
    builddate DATETIME,
    builduserid NVARCHAR(50),
    createtime DATETIME,
    createuserid VARCHAR(50),
    username NVARCHAR(50),
    modifyuserid NVARCHAR(50),
    modifytime DATETIME,
    sureman NVARCHAR(50)
);

CREATE TABLE vip_jfchangesub (
    id BIGINT NOT NULL PRIMARY KEY,
    jfid BIGINT,
    vipid BIGINT,
    centum DECIMAL(18,2),
    createtime DATETIME,
    createuserid NVARCHAR(50)
);

CREATE TABLE vip_balance (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(50),
    states INT,
    typeid INT,
    depot_id BIGINT,
    set_date DATETIME,
    set_text VARCHAR(100),
    selltype NVARCHAR(50),
    bill_code VARCHAR(100),
    zsums DECIMAL(18,2),
    wsums DECIMAL(18,2),
    comment NVARCHAR(500),
    remark NVARCHAR(500),
    viptype INT,
    reserve INT,
    chksure INT,
    usesure INT,
    cr_date DATETIME,
    cr_name NVARCHAR(50)
);

CREATE TABLE vip_balancesub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    vipuser_id BIGINT,
    balance DECIMAL(18,2),
    waysums DECIMAL(18,2),
    comment NVARCHAR(500),
    cr_date DATETIME,
    cr_name NVARCHAR(50)
);

-- A coupon definition is made by hand (d_type 1), valid over a date range (set_type 1) and for
-- members only (usetype 0) unless it says otherwise.
CREATE TABLE vip_ticktype (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(50),
    name NVARCHAR(50),
    states INT,
    dtype INT,
    tick_shut NVARCHAR(50),
    bycentun INT,
    fxuetick INT,
    byxprice INT,
    cr_date DATETIME DEFAULT (GETDATE())
);

CREATE TABLE vip_ticket (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(50),
    ticktype_id BIGINT,
    name NVARCHAR(100),
    states INT,
    d_type INT DEFAULT 1,
    set_type INT DEFAULT 1,
    usetype INT DEFAULT 0,
    byprg INT,
    max_nums INT,
    ticket_value DECIMAL(18,2),
    ticket_nums INT,
    ticket_used INT,
    ticket_surplus INT,
    begdate DATETIME,
    enddate DATETIME,
    comment NVARCHAR(500),
    by_depot INT,
    by_style INT,
    min_spsums DECIMAL(18,2),
    get_nums INT,
    cr_date DATETIME DEFAULT (GETDATE()),
    upd_date DATETIME,
    upd_user NVARCHAR(50)
);

CREATE TABLE vip_ticketsub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    ticket_box VARCHAR(50),
    ticket_code VARCHAR(50),
    states INT,
    sure INT,
    byprg INT,
    value DECIMAL(18,2),
    ticktype_id BIGINT,
    vipuser_id BIGINT,
    begdate DATETIME,
    enddate DATETIME,
    ticket_used INT,
    valid INT,
    use_type INT,
    use_date DATETIME,
    use_depot_id BIGINT,
    use_retail_id BIGINT,
    cr_date DATETIME,
    cr_name NVARCHAR(100),
    upd_date DATETIME,
    upd_user NVARCHAR(50)
);

CREATE TABLE VIP_TICKET_DEPOT (
    CODE BIGINT,
    DEPOT_ID BIGINT
);

CREATE TABLE VIP_TICKET_STYLE (
    CODE BIGINT,
    style_ID BIGINT
);

CREATE TABLE b_stock_share_records (
    bill_code VARCHAR(100),
    itemname NVARCHAR(50),
    clothing_id BIGINT
);

CREATE TABLE c_next_stockshare_hjhistory (
    id BIGINT NOT NULL PRIMARY KEY,
    typeid INT,
    _type NVARCHAR(50),
    billcode VARCHAR(100),
    clothingid VARCHAR(50),
    nums INT,
    cr_date DATETIME
);

CREATE TABLE h_customer (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(50),
    name NVARCHAR(100),
    mobtel VARCHAR(50),
    discount DECIMAL(18,4) DEFAULT 1,
    vipuser_id BIGINT,
    states INT,
    fulladdress NVARCHAR(200),
    depotid BIGINT,
    emp_id BIGINT,
    cr_date DATETIME
);

CREATE TABLE h_customer_brand (
    customer_id BIGINT,
    brand_id BIGINT,
    selection INT
);

CREATE TABLE tm_formlist (
    id BIGINT NOT NULL PRIMARY KEY,
    menuid INT,
    code VARCHAR(50),
    tmid VARCHAR(100),
    clothingid VARCHAR(50),
    clothing_id BIGINT,
    nums INT,
    cr_date DATETIME,
    cr_name NVARCHAR(50)
);

CREATE TABLE view_skfs (
    id BIGINT NOT NULL PRIMARY KEY,
    name NVARCHAR(50),
    byfcalc INT,
    by_set3 INT
);

CREATE TABLE u_orderemp (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    emp_id BIGINT,
    sums DECIMAL(18,2),
    comment NVARCHAR(500),
    cr_name NVARCHAR(50),
    cr_date DATETIME
);

CREATE TABLE u_orderskfs (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    skfs_id BIGINT,
    sums DECIMAL(18,2),
    comment NVARCHAR(500),
    cr_name NVARCHAR(50),
    cr_date DATETIME,
    byfcalc INT,
    byfacc INT,
    card_sums DECIMAL(18,2),
    card_way NVARCHAR(50),
    bycard INT,
    card_balance DECIMAL(18,2)
);

CREATE TABLE u_order_online (
    id BIGINT NOT NULL PRIMARY KEY,
    states INT,
    d_type INT,
    code BIGINT,
    order_id BIGINT,
    outstockorder_id BIGINT,
    setdepot_id BIGINT,
    depot_id BIGINT,
    next_sell_code VARCHAR(100),
    cr_date DATETIME,
    cr_name NVARCHAR(50),
    chk_sure INT
);

CREATE TABLE u_ordersub_online (
    id BIGINT NOT NULL PRIMARY KEY,
    pid BIGINT,
    clothing_id BIGINT,
    nums INT
);

CREATE TABLE u_orderoutstock (
    id BIGINT NOT NULL PRIMARY KEY,
    order_id BIGINT,
    depot_id BIGINT
);

CREATE TABLE u_retailstyle (
    id BIGINT NOT NULL PRIMARY KEY,
    states INT,
    code VARCHAR(20),
    style_id BIGINT,
    pid BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    s_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    comment NVARCHAR(500)
);

CREATE TABLE u_retailskfs (
    id BIGINT NOT NULL PRIMARY KEY,
    pid BIGINT,
    skfs_id BIGINT,
    sums DECIMAL(18,2),
    bycard INT,
    card_sums DECIMAL(18,2),
    comment NVARCHAR(500),
    cr_name NVARCHAR(50),
    cr_date DATETIME,
    byfcalc INT,
    byfacc INT
);

CREATE TABLE u_retailemp (
    id BIGINT NOT NULL PRIMARY KEY,
    pid BIGINT,
    emp_id BIGINT,
    sums DECIMAL(18,2),
    comment NVARCHAR(500),
    cr_name NVARCHAR(50),
    cr_date DATETIME
);

CREATE TABLE u_move (
    id BIGINT NOT NULL PRIMARY KEY,
    states INT,
    pid BIGINT,
    code VARCHAR(50),
    bill VARCHAR(100),
    cz_id BIGINT,
    cz_code VARCHAR(50),
    selltype NVARCHAR(50),
    salestype NVARCHAR(50),
    source NVARCHAR(50),
    d_type INT,
    setmerchant_id BIGINT,
    setdepot_id BIGINT,
    depot_id BIGINT,
    merchant_id BIGINT,
    set_date DATETIME,
    act_date DATETIME,
    znums INT,
    spsums DECIMAL(18,2),
    xpsums DECIMAL(18,2),
    jcsums DECIMAL(18,2),
    jpsums DECIMAL(18,2),
    chk_sure INT,
    sure INT,
    getchk_sure INT,
    get_sure INT,
    cr_date DATETIME,
    comment NVARCHAR(500),
    zt_sums DECIMAL(18,2),
    reserve INT,
    print_times INT,
    sure_times INT,
    share_times INT,
    price_date DATETIME,
    cr_user VARCHAR(50),
    cr_name VARCHAR(50),
    cr_merchant NVARCHAR(50)
);

CREATE TABLE u_movesub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    movestyle_id BIGINT,
    clothing_id BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    s_price DECIMAL(18,2),
    comment NVARCHAR(500)
);

CREATE TABLE u_movestyle (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(20),
    style_id BIGINT,
    pid BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    s_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    comment NVARCHAR(500)
);

CREATE TABLE u_msell (
    id BIGINT NOT NULL PRIMARY KEY,
    states INT,
    pid BIGINT,
    code VARCHAR(50),
    bill VARCHAR(100),
    cz_id BIGINT,
    cz_code VARCHAR(50),
    selltype NVARCHAR(50),
    salestype NVARCHAR(50),
    source NVARCHAR(50),
    d_type INT,
    setmerchant_id BIGINT,
    setdepot_id BIGINT,
    depot_id BIGINT,
    merchant_id BIGINT,
    set_date DATETIME,
    act_date DATETIME,
    znums INT,
    spsums DECIMAL(18,2),
    xpsums DECIMAL(18,2),
    jcsums DECIMAL(18,2),
    jpsums DECIMAL(18,2),
    chk_sure INT,
    sure INT,
    getchk_sure INT,
    get_sure INT,
    cr_date DATETIME,
    comment NVARCHAR(500),
    zt_sums DECIMAL(18,2),
    reserve INT,
    print_times INT,
    sure_times INT,
    share_times INT,
    price_date DATETIME,
    cr_user VARCHAR(50),
    cr_name VARCHAR(50),
    cr_merchant NVARCHAR(50)
);

CREATE TABLE u_msellsub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    msellstyle_id BIGINT,
    clothing_id BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    s_price DECIMAL(18,2),
    comment NVARCHAR(500)
);

CREATE TABLE u_msellstyle (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(20),
    style_id BIGINT,
    pid BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    s_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    comment NVARCHAR(500)
);
GO
CREATE VIEW view_vip_ticktype AS SELECT * FROM vip_ticktype
GO
CREATE VIEW view_vip_ticket AS SELECT * FROM vip_ticket
GO
CREATE VIEW view_vip_ticketsub AS SELECT * FROM vip_ticketsub
GO
CREATE VIEW view_b_depot AS SELECT * FROM b_depot
GO
CREATE VIEW view_u_retail AS SELECT * FROM u_retail
GO

CREATE TABLE u_outindentset (
    id BIGINT NOT NULL PRIMARY KEY,
    bill VARCHAR(100),
    code VARCHAR(50),
    bill_type VARCHAR(100),
    selltype NVARCHAR(50),
    salestype NVARCHAR(50),
    d_type INT,
    setmerchant_id BIGINT,
    setdepot_id BIGINT,
    depot_id BIGINT,
    merchant_id BIGINT,
    set_date DATETIME,
    get_date DATETIME,
    back_date DATETIME,
    comment NVARCHAR(500),
    nulled INT,
    locked INT,
    approve INT,
    approve_date DATETIME,
    approve_user VARCHAR(50),
    approve_name NVARCHAR(50),
    znums INT,
    spsums DECIMAL(18,2),
    jcsums DECIMAL(18,2),
    xpsums DECIMAL(18,2),
    jpsums DECIMAL(18,2),
    chk_sure INT,
    sure INT
);

CREATE TABLE u_outindentsetstyle (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    [index] VARCHAR(20),
    style_id BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    s_price DECIMAL(18,2),
    comment NVARCHAR(500)
);

CREATE TABLE u_outindentsetsub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    u_style_id BIGINT,
    clothing_id BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    s_price DECIMAL(18,2),
    comment NVARCHAR(500)
);

CREATE TABLE u_outindent (
    id BIGINT NOT NULL PRIMARY KEY,
    bill VARCHAR(100),
    code VARCHAR(50),
    bill_type VARCHAR(100),
    outindentset_id BIGINT,
    outindentset_code VARCHAR(50),
    d_type INT,
    setmerchant_id BIGINT,
    setdepot_id BIGINT,
    merchant_id BIGINT,
    depot_id BIGINT,
    set_date DATETIME,
    get_date DATETIME,
    back_date DATETIME,
    comment NVARCHAR(500),
    selltype NVARCHAR(50),
    salestype NVARCHAR(50),
    nulled INT,
    locked INT,
    cr_date DATETIME,
    cr_userid VARCHAR(50),
    cr_user NVARCHAR(50),
    znums INT,
    spsums DECIMAL(18,2),
    jcsums DECIMAL(18,2),
    xpsums DECIMAL(18,2),
    jpsums DECIMAL(18,2),
    chk_sure INT,
    sure INT,
    ec_io_id INT
);

CREATE TABLE u_outindentstyle (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    [index] VARCHAR(20),
    style_id BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    s_price DECIMAL(18,2),
    comment NVARCHAR(500)
);

CREATE TABLE u_outindentsub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    u_style_id BIGINT,
    clothing_id BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    s_price DECIMAL(18,2),
    comment NVARCHAR(500)
);

CREATE TABLE u_moveplan (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(50),
    setmerchant_id BIGINT,
    setdepot_id BIGINT,
    depot_id BIGINT,
    merchant_id BIGINT,
    set_date DATETIME,
    comment NVARCHAR(500),
    ec_sync INT,
    ov_sure INT
);

CREATE TABLE u_moveplansub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    clothing_id BIGINT,
    nums INT,
    s_price DECIMAL(18,2)
);

CREATE TABLE u_logistics (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT
);

CREATE TABLE u_make (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(50),
    depot_id BIGINT,
    supplier_id INT,
    set_date DATETIME,
    comment NVARCHAR(500),
    sure_name NVARCHAR(50),
    sure_date DATETIME,
    ec_po_id INT
);

CREATE TABLE u_makesub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    clothing_id BIGINT,
    nums INT,
    s_price DECIMAL(18,2),
    plan_date DATETIME,
    comment NVARCHAR(500)
);

CREATE TABLE u_outdepotplan (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(50),
    depot_id BIGINT,
    supplier_id INT,
    cz_id BIGINT,
    comment NVARCHAR(500),
    ec_io_id INT
);

CREATE TABLE u_outdepotplansub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    clothing_id BIGINT,
    nums INT,
    s_price DECIMAL(18,2)
);

CREATE TABLE c_jst_sellout (
    order_key VARCHAR(100) NOT NULL,
    io_id VARCHAR(50) NOT NULL,
    bill VARCHAR(100),
    set_date DATETIME,
    setdepot_id BIGINT,
    depot_id BIGINT,
    comment NVARCHAR(500),
    cr_user VARCHAR(50),
    cr_name NVARCHAR(50),
    cr_date DATETIME,
    issell INT,
    sellid VARCHAR(50),
    isretail INT,
    retailid VARCHAR(50),
    PRIMARY KEY (order_key, io_id)
);

CREATE TABLE c_jst_selloutsub (
    order_key VARCHAR(100),
    io_id VARCHAR(50),
    clothingid VARCHAR(50),
    nums INT,
    s_price DECIMAL(18,2)
);

CREATE TABLE c_jst_refund (
    order_key VARCHAR(100) NOT NULL,
    io_id VARCHAR(50) NOT NULL,
    bill VARCHAR(100),
    set_date DATETIME,
    setdepot_id BIGINT,
    depot_id BIGINT,
    comment NVARCHAR(500),
    cr_user VARCHAR(50),
    cr_name NVARCHAR(50),
    cr_date DATETIME,
    isout INT,
    outsetid VARCHAR(50),
    outgetid VARCHAR(50),
    isretail INT,
    retailid VARCHAR(50),
    PRIMARY KEY (order_key, io_id)
);

CREATE TABLE c_jst_refundsub (
    order_key VARCHAR(100),
    io_id VARCHAR(50),
    clothingid VARCHAR(50),
    nums INT,
    s_price DECIMAL(18,2)
);

-- 聚水潭进出仓流水: so_id is the ERP code the movement was pushed with; issell 0 pending, 1 done,
-- below 0 failed (sellid then holds the reason)
CREATE TABLE c_jst_inout (
    order_key VARCHAR(100) NOT NULL,
    io_id VARCHAR(50) NOT NULL,
    so_id VARCHAR(100),
    type NVARCHAR(20),
    modified DATETIME,
    bill VARCHAR(100),
    set_date DATETIME,
    setdepot_id BIGINT,
    depot_id BIGINT,
    supplier_id BIGINT,
    freight DECIMAL(18,2),
    comment NVARCHAR(500),
    cr_user VARCHAR(50),
    cr_name NVARCHAR(50),
    cr_date DATETIME,
    issell INT,
    sellid NVARCHAR(500),
    PRIMARY KEY (order_key, io_id)
);

CREATE TABLE c_jst_inoutsub (
    order_key VARCHAR(100),
    io_id VARCHAR(50),
    clothingid VARCHAR(50),
    nums INT,
    s_price DECIMAL(18,2)
);

CREATE TABLE u_indepot (
    id BIGINT NOT NULL PRIMARY KEY,
    states INT,
    code VARCHAR(50),
    bill VARCHAR(100),
    cz_id BIGINT,
    cz_code VARCHAR(50),
    selltype NVARCHAR(50),
    d_type INT,
    depot_id BIGINT,
    merchant_id BIGINT,
    supplier_id BIGINT,
    set_date DATETIME,
    act_date DATETIME,
    price_date DATETIME,
    comment NVARCHAR(500),
    znums INT,
    spsums DECIMAL(18,2),
    jcsums DECIMAL(18,2),
    xpsums DECIMAL(18,2),
    jpsums DECIMAL(18,2),
    chk_sure INT,
    chk_date DATETIME,
    chk_user VARCHAR(50),
    chk_name NVARCHAR(50),
    chk_comment NVARCHAR(500),
    sure INT,
    sure_date DATETIME,
    sure_user VARCHAR(50),
    sure_name NVARCHAR(50),
    sure_comment NVARCHAR(500),
    cr_date DATETIME,
    cr_user VARCHAR(50),
    cr_name NVARCHAR(50)
);

CREATE TABLE u_indepotstyle (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    [index] VARCHAR(20),
    style_id BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    s_price DECIMAL(18,2),
    comment NVARCHAR(500)
);

CREATE TABLE u_indepotsub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    u_style_id BIGINT,
    clothing_id BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    s_price DECIMAL(18,2),
    comment NVARCHAR(500)
);

CREATE TABLE u_outdepot (
    id BIGINT NOT NULL PRIMARY KEY,
    states INT,
    code VARCHAR(50),
    bill VARCHAR(100),
    cz_id BIGINT,
    cz_code VARCHAR(50),
    selltype NVARCHAR(50),
    salestype NVARCHAR(50),
    d_type INT,
    depot_id BIGINT,
    merchant_id BIGINT,
    supplier_id BIGINT,
    set_date DATETIME,
    act_date DATETIME,
    price_date DATETIME,
    comment NVARCHAR(500),
    znums INT,
    spsums DECIMAL(18,2),
    jcsums DECIMAL(18,2),
    xpsums DECIMAL(18,2),
    jpsums DECIMAL(18,2),
    chk_sure INT,
    chk_date DATETIME,
    chk_user VARCHAR(50),
    chk_name NVARCHAR(50),
    chk_comment NVARCHAR(500),
    sure INT,
    sure_date DATETIME,
    sure_user VARCHAR(50),
    sure_name NVARCHAR(50),
    sure_comment NVARCHAR(500),
    cr_date DATETIME,
    cr_user VARCHAR(50),
    cr_name NVARCHAR(50)
);

CREATE TABLE u_outdepotstyle (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    [index] VARCHAR(20),
    style_id BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    s_price DECIMAL(18,2),
    comment NVARCHAR(500)
);

CREATE TABLE u_outdepotsub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    u_style_id BIGINT,
    clothing_id BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    s_price DECIMAL(18,2),
    comment NVARCHAR(500)
);

CREATE TABLE u_inventory (
    id BIGINT NOT NULL PRIMARY KEY,
    states INT,
    code VARCHAR(50),
    bill VARCHAR(100),
    selltype NVARCHAR(50),
    salestype NVARCHAR(50),
    d_type INT,
    cy_states INT,
    depot_id BIGINT,
    merchant_id BIGINT,
    set_date DATETIME,
    price_date DATETIME,
    comment NVARCHAR(500),
    znums INT,
    spsums DECIMAL(18,2),
    jcsums DECIMAL(18,2),
    xpsums DECIMAL(18,2),
    jpsums DECIMAL(18,2),
    chk_sure INT,
    sure INT,
    cr_date DATETIME,
    cr_user VARCHAR(50),
    cr_name NVARCHAR(50)
);

CREATE TABLE u_inventorystyle (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    [index] VARCHAR(20),
    style_id BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    s_price DECIMAL(18,2),
    comment NVARCHAR(500)
);

CREATE TABLE u_inventorysub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    u_style_id BIGINT,
    clothing_id BIGINT,
    nums INT,
    kc_nums INT,
    states INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    s_price DECIMAL(18,2),
    comment NVARCHAR(500)
);

CREATE TABLE log_task (
    logid NVARCHAR(100),
    progressid VARCHAR(50),
    taskname NVARCHAR(100),
    state INT,
    message NVARCHAR(500),
    workstate INT,
    workmessage NVARCHAR(500)
);

CREATE TABLE log_progress (
    progressid VARCHAR(50),
    taskname NVARCHAR(100),
    stepname NVARCHAR(100),
    total INT,
    nowindex INT,
    state INT,
    workinfo NVARCHAR(500),
    zhxorder VARCHAR(50),
    jstorder VARCHAR(50),
    nowstatus INT
);

CREATE TABLE log_api_invoke_system (
    type NVARCHAR(50),
    start_date DATETIME,
    end_date DATETIME,
    global_id BIGINT,
    remark NVARCHAR(500),
    api_code VARCHAR(50),
    status INT,
    api_param NVARCHAR(4000)
);
