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

CREATE TABLE b_clothing (
    id BIGINT NOT NULL PRIMARY KEY,
    clothingid VARCHAR(50),
    style_id BIGINT
);

CREATE TABLE b_style (
    id BIGINT NOT NULL PRIMARY KEY,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2)
);

CREATE TABLE u_sell (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(50),
    bill VARCHAR(100),
    bill_type VARCHAR(100),
    type INT,
    selltype NVARCHAR(50),
    salestype NVARCHAR(50),
    setmerchant_id BIGINT,
    setdepot_id BIGINT,
    merchant_id BIGINT,
    depot_id BIGINT,
    set_date DATETIME,
    get_date DATETIME,
    backdate DATETIME,
    comment NVARCHAR(500),
    chk_sure INT,
    sure INT,
    getchk_sure INT,
    get_sure INT,
    znums INT,
    spsums DECIMAL(18,2),
    jcsums DECIMAL(18,2),
    xpsums DECIMAL(18,2),
    jpsums DECIMAL(18,2),
    cr_date DATETIME,
    cr_user VARCHAR(50),
    cr_name NVARCHAR(50),
    ec_io_id INT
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

-- 退货发货单 (return dispatch) and 退货收货单 (return receipt)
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

CREATE TABLE u_retail (
    id BIGINT NOT NULL PRIMARY KEY,
    states INT,
    code VARCHAR(50),
    bill VARCHAR(100),
    selltype NVARCHAR(50),
    salestype NVARCHAR(50),
    d_type INT,
    depot_id BIGINT,
    set_date DATETIME,
    znums INT,
    spsums DECIMAL(18,2),
    jcsums DECIMAL(18,2),
    xpsums DECIMAL(18,2),
    jpsums DECIMAL(18,2),
    zt_sums DECIMAL(18,2),
    comment NVARCHAR(500),
    cr_date DATETIME,
    cr_name NVARCHAR(50),
    check_states INT,
    chk_name VARCHAR(50),
    chk_date DATETIME,
    sure_states INT,
    sure_name VARCHAR(50),
    sure_date DATETIME,
    sure INT
);

CREATE TABLE u_retailstyle (
    id BIGINT NOT NULL PRIMARY KEY,
    pid BIGINT,
    code VARCHAR(20),
    style_id BIGINT,
    nums INT,
    j_cost DECIMAL(18,2),
    j_price DECIMAL(18,2),
    x_price DECIMAL(18,2),
    discount DECIMAL(18,4),
    s_price DECIMAL(18,2),
    comment NVARCHAR(500)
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
    t_price DECIMAL(18,2),
    t_sums DECIMAL(18,2),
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
    ec_sync INT
);

CREATE TABLE u_moveplansub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    clothing_id BIGINT,
    nums INT
);

-- 生产制造单 (production order) and 退厂通知单 (return-to-supplier notice): their JST ids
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
    nums INT
);

-- JST records waiting to become ERP documents: sales outbound (→ delivery, then retail sale) and
-- shop returns (→ return dispatch and receipt, then negative retail sale); state 0 pending, 1 done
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

-- on the log database: a batch job's log and progress rows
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

-- on the log database: one row per call to an outside API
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
