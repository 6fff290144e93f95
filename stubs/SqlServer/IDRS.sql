-- Schema of database IDRS for the SQL Server stand-in: the tables and columns that UpdateModelDescription names.
CREATE TABLE AssetHistory (HistoryID INTEGER PRIMARY KEY, UniqueID BLOB, ServerTimeStamp DATETIME, AssetMessage TEXT);
CREATE TABLE DeviceTypes (DeviceTypeID INTEGER PRIMARY KEY, DeviceType TEXT);
CREATE TABLE Family (FamilyID INTEGER PRIMARY KEY, Family TEXT, DeviceTypeID INTEGER);
CREATE TABLE Models (ModelID INTEGER PRIMARY KEY, Model TEXT, ModelName TEXT, FamilyID INTEGER);
CREATE TABLE Objects (ObjectID INTEGER PRIMARY KEY, ObjectName TEXT, ParentObjectID INTEGER, DeviceTypeID INTEGER, FamilyID INTEGER, ModelID INTEGER);
CREATE TABLE Attributes (AttributeID INTEGER PRIMARY KEY, AttributeName TEXT, ObjectID INTEGER);
CREATE TABLE AttributeValues (AttributeValueID INTEGER PRIMARY KEY, AttributeID INTEGER, DeviceID INTEGER, Instance INTEGER, AttributeValue TEXT);
