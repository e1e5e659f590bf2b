-- StormCMS database (PostgreSQL). Names are unquoted, so PostgreSQL folds them to lower case, as it
-- does the code's own SQL. Keys are <prefix>_id integers written by the code; new ids come from the
-- single S001_generator row (PGSqlDataBinder); <prefix>_activity = 0 marks a deleted row.

-- SQL Server functions that the code's SQL calls.
CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp LANGUAGE sql AS 'SELECT localtimestamp';
CREATE OR REPLACE FUNCTION newid() RETURNS uuid LANGUAGE sql AS 'SELECT gen_random_uuid()';
CREATE OR REPLACE FUNCTION isnull(anyelement, anyelement) RETURNS anyelement LANGUAGE sql AS 'SELECT coalesce($1, $2)';

-- System objects (their definitions are in DynamicObjects.EvnoTia.xml)
CREATE TABLE SD01_Object (SD01_id integer PRIMARY KEY, SD01_activity integer DEFAULT 1, SD01_Prefix varchar(10),
  SD01_Name varchar(50), SD01_Title varchar(255));
CREATE TABLE SD02_Property (SD02_id integer PRIMARY KEY, SD02_activity integer DEFAULT 1, SD02_SD01_id integer,
  SD02_Index integer, SD02_Name varchar(50), SD02_Required integer, SD02_Type integer, SD02_DefaultValue varchar(255),
  SD02_Editor integer, SD02_Title varchar(255), SD02_GroupName varchar(100), SD02_LinkObject varchar(50),
  SD02_LinkKey varchar(50), SD02_LinkIndex integer, SD02_LinkTitle varchar(255), SD02_LinkTextFormat varchar(255));
CREATE TABLE SD10_Parameter (SD10_id integer PRIMARY KEY, SD10_activity integer DEFAULT 1, SD10_SD01_id integer,
  SD10_SD02_id integer, SD10_SD11_id integer, SD10_Name varchar(100), SD10_Value varchar(2000));
CREATE TABLE SD11_Tree (SD11_id integer PRIMARY KEY, SD11_activity integer DEFAULT 1, SD11_SD11_id integer,
  SD11_Typ integer, SD11_Title varchar(255), SD11_Index integer, SD11_SD01_id integer, SD11_Object varchar(50));
CREATE TABLE SD21_User (SD21_id integer PRIMARY KEY, SD21_activity integer DEFAULT 1, SD21_UserName varchar(100),
  SD21_Password varchar(255), SD21_FullName varchar(255), SD21_IsGroup integer, SD21_LoginDisabled integer,
  SD21_LastLogin timestamp);
CREATE TABLE SD22_Membership (SD22_id integer PRIMARY KEY, SD22_activity integer DEFAULT 1, SD22_SD21_id integer,
  SD22_SD21_Group integer);
CREATE TABLE SD23_Right (SD23_id integer PRIMARY KEY, SD23_activity integer DEFAULT 1, SD23_SD21_id integer,
  SD23_RightTarget varchar(255), SD23_Read integer, SD23_Write integer, SD23_New integer, SD23_Delete integer,
  SD23_Special integer);
CREATE TABLE S000_ChangeLog (S000_id integer PRIMARY KEY, S000_activity integer DEFAULT 1, S000_ChangeType integer,
  S000_ObjectName varchar(50), S000_Date timestamp, S000_RecId integer, S000_UserId integer, S000_Data text);
CREATE TABLE S001_generator (S001_id integer NOT NULL, S001_server varchar(128));
INSERT INTO S001_generator (S001_id, S001_server) VALUES (1000, 'StormCMS');
CREATE TABLE S002_EventLog (S002_id integer PRIMARY KEY, S002_activity integer DEFAULT 1, S002_Date timestamp,
  S002_Type integer, S002_Message varchar(2000), S002_Detail text);

-- BEGIN CMS objects (their definitions are in StormCMS.System.StormCMSDesign.xml)
CREATE TABLE WM01_Menu (WM01_id integer PRIMARY KEY, WM01_activity integer DEFAULT 1, WM01_WM01_id integer,
  WM01_ModuleKey varchar(255), WM01_Title varchar(255), WM01_ContentTitle varchar(255), WM01_Content text,
  WM01_Position integer, WM01_Visible integer DEFAULT 1, WM01_URL varchar(255));
CREATE TABLE WM09_Localization (WM09_id integer PRIMARY KEY, WM09_activity integer DEFAULT 1, WM09_L_id integer,
  WM09_Localization varchar(255), WM09_Object varchar(255), WM09_Property varchar(255), WM09_Text text);
CREATE TABLE WM10_Settings (WM10_id integer PRIMARY KEY, WM10_activity integer DEFAULT 1, WM10_Name varchar(255), WM10_Value varchar(4000),
  WM10_SD21_id integer);
CREATE TABLE WM13_Property (WM13_id integer PRIMARY KEY, WM13_activity integer DEFAULT 1, WM13_ObjectName varchar(255),
  WM13_Name varchar(255), WM13_Required integer, WM13_Type integer, WM13_DefaultValue varchar(255),
  WM13_Editor integer, WM13_Title varchar(255), WM13_ComboValues varchar(4000), WM13_Params varchar(4000),
  WM13_LinkObject varchar(255), WM13_LinkKey varchar(255), WM13_LinkIndex integer, WM13_LinkTitle varchar(255),
  WM13_LinkTextFormat varchar(255));
CREATE TABLE WM16_Contact (WM16_id integer PRIMARY KEY, WM16_activity integer DEFAULT 1, WM16_Name varchar(255), WM16_Email varchar(255),
  WM16_Phone varchar(255), WM16_Enabled integer DEFAULT 1, WM16_ModuleKey varchar(255), WM16_SD21_id integer,
  WM16_Language varchar(255), WM16_RegDate timestamp, WM16_Basket text);
CREATE TABLE WM24_NiceUrl (WM24_id integer PRIMARY KEY, WM24_activity integer DEFAULT 1, WM24_L_id integer, WM24_Object varchar(255),
  WM24_NiceUrl varchar(255), WM24_PageTitle varchar(255), WM24_PageDescription varchar(4000),
  WM24_PageKeywords varchar(4000));
-- END CMS objects
