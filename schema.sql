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
    ec_token VARCHAR(100)
);

CREATE TABLE view_dptype (
    d_type INT NOT NULL PRIMARY KEY,
    typename NVARCHAR(50)
);

CREATE TABLE b_clothing (
    id BIGINT NOT NULL PRIMARY KEY,
    clothingid VARCHAR(50)
);

CREATE TABLE u_sell (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(50),
    setdepot_id BIGINT,
    depot_id BIGINT,
    comment NVARCHAR(500),
    ec_io_id INT
);

CREATE TABLE u_sellsub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    clothing_id BIGINT,
    nums INT
);

CREATE TABLE u_outindent (
    id BIGINT NOT NULL PRIMARY KEY,
    code VARCHAR(50),
    setdepot_id BIGINT,
    depot_id BIGINT,
    comment NVARCHAR(500),
    ec_io_id INT
);

CREATE TABLE u_outindentsub (
    id BIGINT NOT NULL PRIMARY KEY,
    code BIGINT,
    clothing_id BIGINT,
    nums INT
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
