-- PririDex server: the tables the server reads, in their plainest form, for PostgreSQL.
-- Idempotent: run it as often as you like (psql -f schema.sql, or through the server's ODBC connection).
-- Columns: those the server's SQL names and those its code needs to take a row; columns the code reads
-- only when they are there may be added to a table as needed.
-- Names as the server's SQL writes them: quoted upper case; a table the SQL also names unquoted gets a
-- lower-case view over it (see the end); a table the SQL names only unquoted is created unquoted.
SET client_min_messages = warning;

-- Start-up: database stamp and class model
CREATE TABLE IF NOT EXISTS "GO_DB_VERSION" ("DB_GUID" varchar, "DB_VERSION" varchar, "LAST_UPDATE" timestamp);
CREATE TABLE IF NOT EXISTS "TDM_CLASS" ("CLASS_ID" int, "CLASS_NAME" varchar, "CLASS_TYPE" int, "SUPER_CLASS_ID" int, "TABLE_NAME" varchar);
CREATE TABLE IF NOT EXISTS "TDM_CLASS_DESCRIPTION" ("CLASS_ID" int, "COL_NAME" varchar, "COL_TYPE" int);
CREATE TABLE IF NOT EXISTS "GO_CLASS_SCRIPTS" ("CLASS_ID" int, "EVENT" varchar, "FILENAME" varchar, "METHOD" varchar);
CREATE TABLE IF NOT EXISTS "GO_COLUMN_SETTINGS" ("CLASS_ID" int, "COL_NAME" varchar);
CREATE TABLE IF NOT EXISTS "TDM_CLASS_HIERARCHY" ("SUPER_CLASS_ID" int, "PAR_CLASS_ID" int, "SON_CLASS_ID" int);
CREATE TABLE IF NOT EXISTS "TDM_PROJECTION" ("PROJECTION_ID" int, "CLASS_ID" int, "QUERY_ID" int, "PROJECTION_NAME" varchar, "SEPARATOR" varchar);
CREATE TABLE IF NOT EXISTS "TDM_PROJECTION_DESCR" ("PROJECTION_ID" int, "COL_NAME" varchar, "COL_ORDER" int);
CREATE TABLE IF NOT EXISTS "TDM_CLASS_COMPOSITION" ("CLASS_ID" int, "LNK1_CLASS_ID" int, "LNK2_CLASS_ID" int);
CREATE TABLE IF NOT EXISTS "TDM_LANGUAGE" ("LANG_OBJECT_ID" int, "LANGUAGE_NAME" varchar, "ICON" varchar);
CREATE TABLE IF NOT EXISTS "TDM_LANGUAGE_DATA" ("LANG_OBJECT_ID" int);
CREATE TABLE IF NOT EXISTS "GO_ICON_TABLE" ("GO_KEY" varchar, "GO_ORDER" int, "GO_ICON" varchar);

-- Start-up: profile cards
CREATE TABLE IF NOT EXISTS "GO_PC_DATA" ("CONTROL_ID" int, "CLASS_ID" int, "SCREEN_NAME" varchar, "MULTI_TAB" int, "COL_NAME" varchar);
CREATE TABLE IF NOT EXISTS "GO_PC_OPTIONS" ("CLASS_ID" int, "LAST_SAVE" timestamp);
CREATE TABLE IF NOT EXISTS "GO_PC_TABS" ("CLASS_ID" int, "PAR_TAB" int, "TAB_ORDER" int);
CREATE TABLE IF NOT EXISTS "GO_PC_MODES" ("ID" int, "NAME" varchar);
CREATE TABLE IF NOT EXISTS "GO_PC_RIGHTS" ("CONTROL_ID" int, "CLASS_ID" int, "UG_OBJECT_ID" int, "RIGHT_TYPE" int);

-- Settings
CREATE TABLE IF NOT EXISTS "TN_SYSTEM_SETTINGS" ("OBJECT_ID" int, "CLASS_ID" int, "GO_ID" varchar, "GO_APPLICATION" varchar, "GO_SECTION" varchar, "GO_KEY" varchar, "GO_VALUE" varchar);
CREATE TABLE IF NOT EXISTS "TN_S_PARAMETER" ("OBJECT_ID" int);
CREATE TABLE IF NOT EXISTS "TN_GENERIK" ("OBJECT_ID" int);
CREATE TABLE IF NOT EXISTS "TN_USER_SETTINGS" ("OBJECT_ID" int, "CLASS_ID" int, "GO_APPLICATION" varchar, "GO_SECTION" varchar, "GO_KEY" varchar, "GO_VALUE" varchar, "GO_USERID" int);
CREATE TABLE IF NOT EXISTS TN_U_PARAMETER (OBJECT_ID int);
CREATE TABLE IF NOT EXISTS "GO_COMMON_SETTINGS" ("APPLICATION" varchar, "SECTION" varchar, "KEY" varchar, "VALUE" varchar);
CREATE TABLE IF NOT EXISTS "GO_USER_SETTINGS" ("USER_ID" int, "APPLICATION" varchar, "SECTION" varchar, "KEY" varchar, "VALUE" varchar);
CREATE TABLE IF NOT EXISTS "TN_DB_SETTINGS" ("OBJECT_ID" int, "CLASS_ID" int, "CN_VIEW_NAME" varchar, "GO_KEY" varchar,
  "GO_LANGUAGE_1" varchar, "GO_LANGUAGE_2" varchar, "GO_LANGUAGE_3" varchar, "GO_LANGUAGE_4" varchar, "GO_LANGUAGE_5" varchar,
  "GO_LANGUAGE_6" varchar, "GO_LANGUAGE_7" varchar, "GO_LANGUAGE_8" varchar, "GO_LANGUAGE_9" varchar,
  "CREATION_DATE" timestamp, "MODIFICATION_DATE" timestamp, "ADMIN_MOD_DATE" timestamp,
  "CN_ID" int, "CN_CHAR_255_1" varchar, "CN_MEMO_1" varchar, "CN_MEMO_2" varchar);
CREATE TABLE IF NOT EXISTS "TN_BACOPMAPPING" ("OBJECT_ID" int);
CREATE TABLE IF NOT EXISTS TN_DATABASESHARE (OBJECT_ID int, GO_DBNAME varchar, GO_CONNECTIONSTRING varchar);

-- Menus (the built-in main menu query names its tables unquoted)
CREATE TABLE IF NOT EXISTS "TN_MENUDEFINITION" ("OBJECT_ID" int, "CLASS_ID" int, "CN_PROFILENAME" varchar, "CN_TDM_NAME" varchar, "CN_ICON_1" varchar);
CREATE TABLE IF NOT EXISTS TN_MENUITEMS (OBJECT_ID int);
CREATE TABLE IF NOT EXISTS TDM_LINKS_01475 (OBJECT_ID1 int, OBJECT_ID2 int, GO_ORDER int);
CREATE TABLE IF NOT EXISTS "GO_CENTER_TOOLBAR_SETTINGS" ("USER_ID" int, "MENU_OBJECT" int, "GROUP" int, "INDEX" int);

-- Sign-in and rights
CREATE TABLE IF NOT EXISTS "USERS" ("OBJECT_ID" int, "LOGIN" varchar, "USER_EMAIL" varchar, "USER_LOCKED" int, "USER_PASSWORD" varchar);
CREATE TABLE IF NOT EXISTS "USER_GROUP" ("USR_OBJECT_ID" int, "GRP_OBJECT_ID" int);
CREATE TABLE IF NOT EXISTS "AUTH_GROUPS" ("OBJECT_ID" int, "GROUP_NAME" varchar);
CREATE TABLE IF NOT EXISTS "GO_CLASS_GROUP_RIGHTS" ("UG_OBJECT_ID" int, "CLASS_ID" int);
CREATE TABLE IF NOT EXISTS "GO_CLASS_ADD_RESTRICTIONS" ("CLASS_ID" int, "FORBID_ADD_AS_COPY" int, "FORBID_NEW_MENU" int);

-- Scheduler
CREATE TABLE IF NOT EXISTS GO_PLANVIEW_SETTINGS (GO_USER_ID int, GO_VIEWNAME varchar);

-- Rows without which the start-up cannot finish: the database stamp and one class.
INSERT INTO "GO_DB_VERSION" ("DB_GUID", "DB_VERSION", "LAST_UPDATE")
  SELECT gen_random_uuid()::varchar, '1', localtimestamp(0) WHERE NOT EXISTS (SELECT 1 FROM "GO_DB_VERSION");
INSERT INTO "TDM_CLASS" ("CLASS_ID", "CLASS_NAME", "CLASS_TYPE", "SUPER_CLASS_ID", "TABLE_NAME")
  SELECT 1, 'USERS', 0, 0, 'USERS' WHERE NOT EXISTS (SELECT 1 FROM "TDM_CLASS" WHERE "CLASS_ID" = 1);

-- Lower-case views with lower-case columns for the tables the SQL names both quoted and unquoted.
DO $$
DECLARE t text;
BEGIN
  FOREACH t IN ARRAY ARRAY['TDM_CLASS', 'GO_ICON_TABLE', 'TN_SYSTEM_SETTINGS', 'TN_S_PARAMETER', 'TN_USER_SETTINGS',
      'TN_DB_SETTINGS', 'TN_MENUDEFINITION', 'USERS', 'USER_GROUP', 'AUTH_GROUPS'] LOOP
    EXECUTE format('DROP VIEW IF EXISTS %I', lower(t));
    EXECUTE (SELECT format('CREATE VIEW %I AS SELECT %s FROM %I', lower(t),
        string_agg(format('%I AS %I', column_name, lower(column_name)), ', ' ORDER BY ordinal_position), t)
      FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = t);
  END LOOP;
END $$;
