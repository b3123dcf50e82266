-- Esquema de la base sustituta de ZKAccess 3.5 (SQLite en lugar del archivo Access), solo con las
-- columnas que DraleNor lee y escribe. Crear el archivo que nombra "BDAccess":
--   sqlite3 zkaccess.db < stubs/access.sql
CREATE TABLE USERINFO (
    Badgenumber VARCHAR(24),
    name VARCHAR(40),
    lastname VARCHAR(40),
    OPHONE VARCHAR(20),
    email VARCHAR(50),
    Education VARCHAR(50),
    acc_startdate DATETIME,
    acc_enddate DATETIME
);

CREATE TABLE acc_monitor_log (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    time DATETIME,
    pin VARCHAR(24),
    card_no VARCHAR(20),
    device_name VARCHAR(50),
    event_type INTEGER,
    description VARCHAR(200)
);
