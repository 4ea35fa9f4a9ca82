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
    ec_vs_scale DECIMAL(18,4)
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
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT
);

CREATE TABLE b_style (
    id BIGINT NOT NULL PRIMARY KEY,
    styleid VARCHAR(50)
);

CREATE TABLE b_color (
    id BIGINT NOT NULL PRIMARY KEY,
    colorid VARCHAR(50)
);

CREATE TABLE b_size (
    id BIGINT NOT NULL PRIMARY KEY,
    sizeid VARCHAR(50)
);

CREATE TABLE u_retail (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(50),
    d_type INT,
    depot_id BIGINT,
    vipuser_id BIGINT,
    comment NVARCHAR(500),
    sure INT,
    sure_date DATETIME
);

CREATE TABLE u_retailsub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    clothing_id BIGINT,
    nums INT,
    s_price DECIMAL(18,2),
    fcalcprice DECIMAL(18,2)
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
