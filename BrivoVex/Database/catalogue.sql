-- Catalogue of cable trays, mounts and fittings read by BrivoVex.DAL.
-- Make the database beside this script: sqlite3 SYNONIX_Products.db < catalogue.sql
-- Columns are snake_case: Dapper maps them to the DTO properties (MatchNamesWithUnderscores).

-- Small pages keep the shipped file small.
PRAGMA page_size = 512;

CREATE TABLE manufacturers (
    id    INTEGER PRIMARY KEY,
    name  TEXT NOT NULL,
    suite TEXT
);

-- Ids 1-4 pick the matrix columns: 1 esca, 2 lesta, 3 nesta, 4 nesta (fittings only).
CREATE TABLE marks (
    id   INTEGER PRIMARY KEY,
    name TEXT NOT NULL
);

-- Names are lower case: the host type name takes them with the first letter upper-cased.
CREATE TABLE construction_types (
    id   INTEGER PRIMARY KEY,
    name TEXT NOT NULL
);

-- 'не задано' is left out of the composed names.
CREATE TABLE perforation_types (
    id   INTEGER PRIMARY KEY,
    name TEXT NOT NULL
);

CREATE TABLE coating_types (
    id          INTEGER PRIMARY KEY,
    short_name  TEXT NOT NULL,
    description TEXT
);

CREATE TABLE cable_trays (
    id                        INTEGER PRIMARY KEY,
    article                   TEXT,
    construction_type_id      INTEGER NOT NULL REFERENCES construction_types(id),
    perforation_type_id       INTEGER NOT NULL REFERENCES perforation_types(id),
    coating_type_id           INTEGER NOT NULL REFERENCES coating_types(id),
    is_anti_corrosion_coating INTEGER NOT NULL DEFAULT 0,
    manufacturer_id           INTEGER NOT NULL REFERENCES manufacturers(id),
    mark_id                   INTEGER NOT NULL REFERENCES marks(id),
    weight                    REAL NOT NULL,
    height                    REAL NOT NULL,
    width                     REAL NOT NULL,
    length                    REAL NOT NULL,
    thickness                 REAL NOT NULL,
    note                      TEXT,
    is_use_on_bim             INTEGER NOT NULL DEFAULT 1,
    is_favorite               INTEGER NOT NULL DEFAULT 0
);

-- Ids are the MountLocation values: 1 Ceiling, 2 Wall, 3 Floor, 4 Vertical.
CREATE TABLE mounting_locations (
    id   INTEGER PRIMARY KEY,
    name TEXT NOT NULL
);

CREATE TABLE mounting_families (
    id                   INTEGER PRIMARY KEY,
    name                 TEXT NOT NULL,
    mounting_location_id INTEGER REFERENCES mounting_locations(id),
    manufacturer_id      INTEGER REFERENCES manufacturers(id)
);

-- Per mark column, a CSV list of coating_types ids the family fits.
CREATE TABLE mounting_matrix (
    family_id         INTEGER PRIMARY KEY REFERENCES mounting_families(id),
    esca_coating_ids  TEXT,
    lesta_coating_ids TEXT,
    nesta_coating_ids TEXT
);

CREATE TABLE fitting_families (
    id              INTEGER PRIMARY KEY,
    manufacturer_id INTEGER REFERENCES manufacturers(id),
    name            TEXT NOT NULL,
    group_name      TEXT NOT NULL DEFAULT ''
);

-- Per mark column, a CSV list of the family's type names; a type fits a coating when it
-- ends with '_' and the coating's short name, or is 'Неспецифицируемый'.
CREATE TABLE fitting_matrix (
    family_id   INTEGER PRIMARY KEY REFERENCES fitting_families(id),
    esca_types  TEXT,
    lesta_types TEXT,
    nesta_types TEXT
);

INSERT INTO manufacturers (id, name, suite) VALUES
    (1, 'SYNONIX', 'Кабеленесущие системы');

INSERT INTO marks (id, name) VALUES
    (1, 'ESCA'),
    (2, 'LESTA'),
    (3, 'NESTA'),
    (4, 'INOX');

INSERT INTO construction_types (id, name) VALUES
    (1, 'листовой'),
    (2, 'лестничный'),
    (3, 'проволочный');

INSERT INTO perforation_types (id, name) VALUES
    (1, 'перфорированный'),
    (2, 'неперфорированный'),
    (3, 'не задано');

INSERT INTO coating_types (id, short_name, description) VALUES
    (1, 'HDZ', 'горячее цинкование'),
    (2, 'SZ',  'цинкование по Сендзимиру'),
    (3, 'RAL', 'порошковая окраска'),
    (4, 'EZ',  'цинкование гальваническое');

-- Tray 5 is not used on the model (is_use_on_bim = 0).
INSERT INTO cable_trays (id, article, construction_type_id, perforation_type_id, coating_type_id,
    is_anti_corrosion_coating, manufacturer_id, mark_id, weight, height, width, length, thickness,
    note, is_use_on_bim, is_favorite) VALUES
    (1, 'ESCA-100x50-P-HDZ', 1, 1, 1, 0, 1, 1, 3.2, 50, 100, 3000, 1.0, NULL, 1, 0),
    (2, 'ESCA-200x50-RAL',   1, 2, 3, 0, 1, 1, 6.1, 50, 200, 3000, 1.2, NULL, 1, 0),
    (3, 'LESTA-200x80-HDZ',  2, 3, 1, 1, 1, 2, 7.5, 80, 200, 3000, 1.5, NULL, 1, 1),
    (4, 'NESTA-100x50-EZ',   3, 3, 4, 0, 1, 3, 1.4, 50, 100, 3000, 4.0, NULL, 1, 0),
    (5, 'ESCA-100x50-P-SZ',  1, 1, 2, 0, 1, 1, 3.0, 50, 100, 3000, 1.0, NULL, 0, 0);

INSERT INTO mounting_locations (id, name) VALUES
    (1, 'Потолок'),
    (2, 'Стена'),
    (3, 'Пол'),
    (4, 'Вертикаль');

INSERT INTO mounting_families (id, name, mounting_location_id, manufacturer_id) VALUES
    (1, 'SYNONIX_Потолок_ATR-RF-01', 1, 1),
    (2, 'SYNONIX_Стена_ATR-WL-06', 2, 1),
    (3, 'SYNONIX_СтенаВертикально_ATR-WL-07', 3, 1),
    (4, 'SYNONIX_СтенаВертикально_ATR-WL-07', 4, 1);

INSERT INTO mounting_matrix (family_id, esca_coating_ids, lesta_coating_ids, nesta_coating_ids) VALUES
    (1, '1,3', '1', '4'),
    (2, '1,3', '1', ''),
    (3, '1',   '1', '4'),
    (4, '1',   '1', '4');

INSERT INTO fitting_families (id, manufacturer_id, name, group_name) VALUES
    (1, 1, 'SYNONIX_Листовой_Соединитель', 'Соединитель'),
    (2, 1, 'SYNONIX_Листовой_Поворот_90', 'Поворот'),
    (3, 1, 'SYNONIX_Лестничный_Соединитель', 'Соединитель'),
    (4, 1, 'SYNONIX_Проволочный_Соединитель', 'Соединитель');

INSERT INTO fitting_matrix (family_id, esca_types, lesta_types, nesta_types) VALUES
    (1, 'ESCA_HDZ,ESCA_RAL', '', ''),
    (2, 'ESCA_HDZ', '', ''),
    (3, '', 'LESTA_HDZ', ''),
    (4, '', '', 'Неспецифицируемый');
