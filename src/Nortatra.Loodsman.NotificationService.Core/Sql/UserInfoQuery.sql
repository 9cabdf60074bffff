-- One user of the data system by GUID. SqlLoodsmanService puts the GUID string (checked by
-- Guid.TryParse) in place of the placeholder in the WHERE clause; the table and column names follow
-- the fields of the application server's user list (_ID, _GUID, _NAME, ...).
SELECT
    u._ID       AS IntId,
    u._GUID     AS GuidId,
    u._NAME     AS Name,
    u._FULLNAME AS FullName,
    u._MAIL     AS Mail,
    u._PHONE    AS Phone
FROM dbo.USERS u
WHERE u._GUID = CONVERT(uniqueidentifier, '@guidId')
