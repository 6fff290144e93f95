-- Schema of database SystemMonitor for the SQL Server stand-in: the table and columns that UpdateModelDescription names.
CREATE TABLE NetworkDevices (QueueName TEXT, Name TEXT, UniqueID BLOB);
