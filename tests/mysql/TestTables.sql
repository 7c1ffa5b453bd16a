-- Tables for tests/DbSessionMySQLTests.cs (loaded by test.sh after schema/mysql/DbSessionMySQL.sql).
CREATE TABLE Item (
    ItemGUID varchar(40) NOT NULL PRIMARY KEY,
    Name nvarchar(100) NULL,
    Qty int NOT NULL,
    CreateTime datetime NULL
);
