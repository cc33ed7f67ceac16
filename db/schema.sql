-- The program's tables, with the columns that its code reads and writes.
CREATE TABLE dbo.tnv (MANV int NOT NULL PRIMARY KEY, TENNV nvarchar(100), NHOMTAIKHOAN nvarchar(50));
CREATE TABLE dbo.MONAN (ma int NOT NULL PRIMARY KEY, Name nvarchar(100));
CREATE TABLE dbo.TB_CNS (ID nvarchar(50), MaNhanVien int);
CREATE TABLE dbo.BioInfo (input_id int, FingerIndex int, IndexingValue int, FingerData varbinary(8000));
