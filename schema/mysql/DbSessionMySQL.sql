-- What a MySQL/MariaDB database needs for Sytetro.Database.DbSessionMySQL (027_Bll/src/sytetro-ws/Sytetro.Database/DataBaseMySQL.cs);
-- load it into the database once. DbSession writes GETDATE() for DbDateTime.SERVER_NOW and ServerTime (027_Bll/src/Bll/Database.cs),
-- which MySQL does not know. MariaDB 10.10 and later must run with NO_NULL_COLLATION_IDS in old_mode: MySql.Data reads SHOW COLLATION.
CREATE FUNCTION GETDATE() RETURNS DATETIME NOT DETERMINISTIC RETURN NOW();
