SELECT name
FROM sys.tables
ORDER BY name
