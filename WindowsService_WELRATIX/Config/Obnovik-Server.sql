-- The Obnovik database of the WELRATIX services (SQLite); the build makes Obnovik-Server.dll from this file with sqlite3.
-- The objects of each ObnovikWeb.Obnovik_Type are kept in the table of its name in lower case.

-- Alert types: the address their alerts are mailed to
CREATE TABLE alert_type (
    code        TEXT PRIMARY KEY,
    description TEXT,
    email       TEXT
);

-- Import frames: the sheet a file's import reads and the table and key column it fills
CREATE TABLE import_frame (
    code       TEXT PRIMARY KEY,
    sheet_name TEXT NOT NULL,
    table_name TEXT NOT NULL,
    key_column TEXT NOT NULL
);

CREATE TABLE file (
    code TEXT PRIMARY KEY,
    name TEXT
);

-- sent_date is set when the alert has been mailed
CREATE TABLE alert (
    code          TEXT PRIMARY KEY,
    description   TEXT,
    alert_type    TEXT REFERENCES alert_type (code),
    person        TEXT,
    object_code   TEXT,
    creation_date TEXT,
    sent_date     TEXT
);

-- Filled by the import frame Import_Product
CREATE TABLE product (
    code  TEXT PRIMARY KEY,
    name  TEXT,
    price REAL
);

INSERT INTO alert_type (code, description, email) VALUES ('Import_Error', 'Import error: a file could not be imported', 'alerts@localhost');

-- One import frame per IMPORT_NAME of WELRATIX_Import-Config.xml
INSERT INTO import_frame (code, sheet_name, table_name, key_column) VALUES ('Import_Product', 'Product', 'product', 'code');
