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
