SELECT name, database_id, create_date
FROM sys.databases
ORDER BY name
