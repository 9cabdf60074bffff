-- One user of the data system by GUID. SqlLoodsmanService puts the GUID string (checked by
-- Guid.TryParse) in place of @guidId; the column names follow the fields of the server's user list.
SELECT
    u._ID       AS IntId,
    u._GUID     AS GuidId,
    u._NAME     AS Name,
    u._FULLNAME AS FullName,
    u._MAIL     AS Mail,
    u._PHONE    AS Phone
FROM dbo.USERS u
WHERE u._GUID = CONVERT(uniqueidentifier, '@guidId')
