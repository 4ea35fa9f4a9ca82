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
