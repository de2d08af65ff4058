-- Procedures of MegaServ and of the programs that queue its jobs.
CREATE OR ALTER PROCEDURE dbo.DropTable @name nvarchar(255)
AS
BEGIN
    IF OBJECT_ID(@name, N'U') IS NOT NULL
        EXEC (N'DROP TABLE [' + @name + N']')
END
GO
-- Work tables of jobs that are done, or that no job names any more.
CREATE OR ALTER PROCEDURE dbo.DropTmpwTables
AS
BEGIN
    DECLARE @name nvarchar(255)
    SELECT TOP 1 @name = name FROM sys.tables
        WHERE name LIKE N'tmpw%' AND name NOT IN (SELECT NAME FROM LTP WHERE STATE < 2 AND NAME IS NOT NULL) ORDER BY name
    WHILE @name IS NOT NULL
    BEGIN
        EXEC dbo.DropTable @name
        SET @name = NULL
        SELECT TOP 1 @name = name FROM sys.tables
            WHERE name LIKE N'tmpw%' AND name NOT IN (SELECT NAME FROM LTP WHERE STATE < 2 AND NAME IS NOT NULL) ORDER BY name
    END
END
GO
CREATE OR ALTER PROCEDURE dbo.DeleteDocContext
AS
BEGIN
    DELETE FROM IDXX WHERE DOC_ID IN (SELECT DOC_ID FROM work_del)
    DELETE FROM DOCREF WHERE DOC_ID IN (SELECT DOC_ID FROM work_del)
    DELETE FROM INV WHERE DOC_ID IN (SELECT DOC_ID FROM work_del)
    DELETE FROM DOCRES WHERE DOC_ID IN (SELECT DOC_ID FROM work_del)
    DELETE FROM work_del
END
GO
-- Every subfield of the documents in tmp_docs into work_terms: DOC.ITEM holds each field as
-- CHAR(30) + tag + indicators, and each subfield as CHAR(31) + code + value.
CREATE OR ALTER PROCEDURE dbo.ParseDocs
AS
BEGIN
    DECLARE @id int, @next int, @item nvarchar(max), @tag nvarchar(3), @len int, @p int, @e int, @s int, @se int
    DELETE FROM work_terms
    SET @id = 0
    WHILE 1 = 1
    BEGIN
        SET @next = NULL
        SELECT TOP 1 @next = d.DOC_ID, @item = d.ITEM FROM DOC d JOIN tmp_docs t ON t.DOC_ID = d.DOC_ID WHERE d.DOC_ID > @id ORDER BY d.DOC_ID
        IF @next IS NULL BREAK
        SET @id = @next
        SET @len = ISNULL(LEN(@item), 0)
        SET @p = CHARINDEX(CHAR(30), ISNULL(@item, N''))
        WHILE @p > 0
        BEGIN
            SET @tag = SUBSTRING(@item, @p + 1, 3)
            SET @e = CHARINDEX(CHAR(30), @item, @p + 1)
            IF @e = 0 SET @e = @len + 1
            SET @s = CHARINDEX(CHAR(31), @item, @p + 1)
            WHILE @s > 0 AND @s < @e
            BEGIN
                SET @se = CHARINDEX(CHAR(31), @item, @s + 1)
                IF @se = 0 OR @se > @e SET @se = @e
                INSERT INTO work_terms(DOC_ID, CODE, TERM)
                    VALUES(@id, @tag + SUBSTRING(@item, @s + 1, 1), LEFT(LTRIM(RTRIM(SUBSTRING(@item, @s + 2, @se - @s - 2))), 450))
                SET @s = CHARINDEX(CHAR(31), @item, @s + 1)
            END
            SET @p = CHARINDEX(CHAR(30), @item, @p + 1)
        END
    END
END
GO
-- The terms of work_terms into the dictionary @name, or into every dictionary of DICT when @name is empty.
CREATE OR ALTER PROCEDURE dbo.InsertDictTerms @name nvarchar(50)
AS
BEGIN
    INSERT INTO IDX(DICT, TERM, CNT)
        SELECT DISTINCT d.NAME, w.TERM, 0 FROM work_terms w JOIN DICT d ON d.TAG = w.CODE
        WHERE (@name = N'' OR d.NAME = @name) AND w.TERM <> N''
            AND NOT EXISTS (SELECT i.IDX_ID FROM IDX i WHERE i.DICT = d.NAME AND i.TERM = w.TERM)
    INSERT INTO IDXX(IDX_ID, DOC_ID)
        SELECT DISTINCT i.IDX_ID, w.DOC_ID FROM work_terms w JOIN DICT d ON d.TAG = w.CODE JOIN IDX i ON i.DICT = d.NAME AND i.TERM = w.TERM
        WHERE @name = N'' OR d.NAME = @name
END
GO
CREATE OR ALTER PROCEDURE dbo.RefreshAllDicts
AS
BEGIN
    EXEC dbo.ParseDocs
    DELETE FROM IDXX WHERE DOC_ID IN (SELECT DOC_ID FROM tmp_docs) AND IDX_ID IN (SELECT IDX_ID FROM IDX WHERE DICT <> N'ALL')
    EXEC dbo.InsertDictTerms N''
END
GO
-- Dictionary ALL: the terms of every other dictionary, for the documents in tmp_docs.
CREATE OR ALTER PROCEDURE dbo.RefreshDictAll
AS
BEGIN
    DELETE FROM IDXX WHERE DOC_ID IN (SELECT DOC_ID FROM tmp_docs) AND IDX_ID IN (SELECT IDX_ID FROM IDX WHERE DICT = N'ALL')
    INSERT INTO IDX(DICT, TERM, CNT)
        SELECT DISTINCT N'ALL', i.TERM, 0 FROM IDX i JOIN IDXX x ON x.IDX_ID = i.IDX_ID JOIN tmp_docs t ON t.DOC_ID = x.DOC_ID
        WHERE i.DICT <> N'ALL' AND NOT EXISTS (SELECT a.IDX_ID FROM IDX a WHERE a.DICT = N'ALL' AND a.TERM = i.TERM)
    INSERT INTO IDXX(IDX_ID, DOC_ID)
        SELECT DISTINCT a.IDX_ID, x.DOC_ID FROM IDX i JOIN IDXX x ON x.IDX_ID = i.IDX_ID JOIN tmp_docs t ON t.DOC_ID = x.DOC_ID
            JOIN IDX a ON a.DICT = N'ALL' AND a.TERM = i.TERM
        WHERE i.DICT <> N'ALL'
END
GO
-- CNT of each term is the number of its documents; terms with none go.
CREATE OR ALTER PROCEDURE dbo.RefreshDictCnt
AS
BEGIN
    UPDATE IDX SET CNT = (SELECT COUNT(*) FROM IDXX x WHERE x.IDX_ID = IDX.IDX_ID)
    DELETE FROM IDX WHERE CNT = 0
END
GO
CREATE OR ALTER PROCEDURE dbo.RebuildDict @name nvarchar(50)
AS
BEGIN
    IF NOT EXISTS (SELECT NAME FROM DICT WHERE NAME = @name)
        SELECT -1 AS RES, N'Unknown dictionary ' + @name AS ERR
    ELSE
    BEGIN
        EXEC dbo.DropTable N'tmp_docs'
        SELECT DOC_ID INTO tmp_docs FROM DOC
        EXEC dbo.ParseDocs
        DELETE FROM IDXX WHERE IDX_ID IN (SELECT IDX_ID FROM IDX WHERE DICT = @name)
        DELETE FROM IDX WHERE DICT = @name
        EXEC dbo.InsertDictTerms @name
        EXEC dbo.RefreshDictCnt
        SELECT COUNT(*) AS RES, N'' AS ERR FROM IDX WHERE DICT = @name
    END
END
GO
CREATE OR ALTER PROCEDURE dbo.RebuildAllDicts
AS
BEGIN
    EXEC dbo.DropTable N'tmp_docs'
    SELECT DOC_ID INTO tmp_docs FROM DOC
    EXEC dbo.ParseDocs
    DELETE FROM IDXX
    DELETE FROM IDX
    EXEC dbo.InsertDictTerms N''
    EXEC dbo.RefreshDictAll
    EXEC dbo.RefreshDictCnt
    SELECT COUNT(*) AS RES, N'' AS ERR FROM IDX
END
GO
-- The words of work_res into IDXFULL when new, and their IDXFULLX links for @idmo.
CREATE OR ALTER PROCEDURE dbo.InsertDictRes @idmo int
AS
BEGIN
    INSERT INTO IDXFULL(TERM)
        SELECT DISTINCT w.TERM FROM work_res w WHERE NOT EXISTS (SELECT f.IDX_ID FROM IDXFULL f WHERE f.TERM = w.TERM)
    INSERT INTO IDXFULLX(IDX_ID, ID_MO)
        SELECT DISTINCT f.IDX_ID, @idmo FROM IDXFULL f JOIN work_res w ON w.TERM = f.TERM
END
GO
-- The dictionary definitions of the database's own format, when DICT has none.
IF NOT EXISTS (SELECT NAME FROM DICT)
BEGIN
    IF EXISTS (SELECT NAME FROM DBRES WHERE NAME = N'MarcFormat' AND TRES = N'rusmarc')
        INSERT INTO DICT(NAME, TAG) VALUES(N'AUTHOR', N'700a'), (N'AUTHOR', N'701a'), (N'TITLE', N'200a'),
            (N'SUBJECT', N'606a'), (N'PUBLISHER', N'210c'), (N'SERIES', N'225a')
    ELSE
        INSERT INTO DICT(NAME, TAG) VALUES(N'AUTHOR', N'100a'), (N'AUTHOR', N'700a'), (N'TITLE', N'245a'),
            (N'SUBJECT', N'650a'), (N'PUBLISHER', N'260b'), (N'SERIES', N'490a')
END
GO
