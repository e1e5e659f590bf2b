-- StormCMS database (PostgreSQL). Names are unquoted, so PostgreSQL folds them to lower case, as it
-- does the code's own SQL. Keys are <prefix>_id integers written by the code; new ids come from the
-- single S001_generator row (PGSqlDataBinder); <prefix>_activity = 0 marks a deleted row.

-- SQL Server functions that the code's SQL calls.
CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp LANGUAGE sql AS 'SELECT localtimestamp';
CREATE OR REPLACE FUNCTION newid() RETURNS uuid LANGUAGE sql AS 'SELECT gen_random_uuid()';
CREATE OR REPLACE FUNCTION isnull(anyelement, anyelement) RETURNS anyelement LANGUAGE sql AS 'SELECT coalesce($1, $2)';
-- Case- and accent-insensitive LIKE (SQL Server's COLLATE Latin1_General_CI_AI) is ILIKE over unaccent().
CREATE EXTENSION IF NOT EXISTS unaccent;
-- SQL Server casts a difference of two datetimes to float as a number of days (CAST(getdate() - x as float)).
CREATE OR REPLACE FUNCTION interval_days(interval) RETURNS double precision LANGUAGE sql IMMUTABLE AS 'SELECT extract(epoch FROM $1) / 86400';
CREATE CAST (interval AS double precision) WITH FUNCTION interval_days(interval);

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
INSERT INTO S001_generator (S001_id, S001_server) VALUES (100000, 'StormCMS');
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
  WM13_Name varchar(255), WM13_Required integer, WM13_GroupName varchar(255), WM13_Index integer,
  WM13_Type integer, WM13_DefaultValue varchar(255), WM13_Editor integer, WM13_Title varchar(255),
  WM13_ComboValues varchar(4000), WM13_Params varchar(4000), WM13_LinkObject varchar(255),
  WM13_LinkKey varchar(255), WM13_LinkIndex integer, WM13_LinkTitle varchar(255),
  WM13_LinkTextFormat varchar(255));
CREATE TABLE WM16_Contact (WM16_id integer PRIMARY KEY, WM16_activity integer DEFAULT 1, WM16_Name varchar(255), WM16_Email varchar(255),
  WM16_Phone varchar(255), WM16_Enabled integer DEFAULT 1, WM16_ModuleKey varchar(255), WM16_SD21_id integer,
  WM16_Language varchar(255), WM16_RegDate timestamp, WM16_Basket text);
CREATE TABLE WM24_NiceUrl (WM24_id integer PRIMARY KEY, WM24_activity integer DEFAULT 1, WM24_L_id integer, WM24_Object varchar(255),
  WM24_NiceUrl varchar(255), WM24_PageTitle varchar(255), WM24_PageDescription varchar(4000),
  WM24_PageKeywords varchar(4000));
CREATE TABLE WM02_Article (WM02_id integer PRIMARY KEY, WM02_activity integer DEFAULT 1, WM02_ModuleKey varchar(255), WM02_Date timestamp,
  WM02_Visible integer DEFAULT 1, WM02_Title varchar(255), WM02_Perex varchar(4000), WM02_Text text,
  WM02_ImageURL varchar(255));
CREATE TABLE WM03_Gallery (WM03_id integer PRIMARY KEY, WM03_activity integer DEFAULT 1, WM03_ModuleKey varchar(255),
  WM03_WM04_id integer, WM03_Index integer, WM03_Image varchar(255), WM03_Title varchar(255),
  WM03_Text varchar(4000));
CREATE TABLE WM04_Tree (WM04_id integer PRIMARY KEY, WM04_activity integer DEFAULT 1, WM04_WM04_id integer,
  WM04_ModuleKey varchar(255), WM04_Title varchar(255), WM04_Text text, WM04_Position integer,
  WM04_Visibility integer DEFAULT 1, WM04_Left integer, WM04_Right integer, WM04_WM29_id integer,
  WM04_InheritFields integer);
CREATE TABLE WM05_Catalog (WM05_id integer PRIMARY KEY, WM05_activity integer DEFAULT 1, WM05_ModuleKey varchar(255),
  WM05_WM04_id integer, WM05_Name varchar(255), WM05_Code varchar(255), WM05_Description varchar(4000),
  WM05_Text text, WM05_Visibility integer DEFAULT 1, WM05_Clicks integer DEFAULT 0,
  WM05_Price double precision, WM05_PriceWithTax double precision, WM05_Amount double precision,
  WM05_Action varchar(255), WM05_Image varchar(255), WM05_Position integer, WM05_Variants varchar(4000),
  WM05_WM28_id integer, WM05_WM17_id integer, WM05_OpenHours text, WM05_Rating double precision,
  WM05_RatingCount double precision);
CREATE TABLE WM06_RelatedProducts (WM06_id integer PRIMARY KEY, WM06_activity integer DEFAULT 1, WM06_WM05_parent integer,
  WM06_WM05_related integer);
CREATE TABLE WM07_Order (WM07_id integer PRIMARY KEY, WM07_activity integer DEFAULT 1, WM07_Number varchar(255),
  WM07_ModuleKey varchar(255), WM07_Date timestamp, WM07_Name varchar(255), WM07_Email varchar(255),
  WM07_Phone varchar(255), WM07_Street varchar(255), WM07_City varchar(255), WM07_Zip varchar(255),
  WM07_Note varchar(4000), WM07_WM16_id integer, WM07_OrderState integer, WM07_Price double precision,
  WM07_PriceWithTax double precision, WM07_PriceTotal double precision, WM07_DeliveryPrice double precision,
  WM07_Delivery varchar(255), WM07_Payment varchar(255), WM07_PayNumber integer, WM07_PayState integer,
  WM07_ContactEnabled integer);
CREATE TABLE WM08_OrderProduct (WM08_id integer PRIMARY KEY, WM08_activity integer DEFAULT 1, WM08_WM07_id integer, WM08_WM05_id integer,
  WM08_Amount double precision, WM08_Price double precision, WM08_PriceWithTax double precision,
  WM08_TotalPrice double precision, WM08_Code varchar(255), WM08_Name varchar(255), WM08_Variant varchar(255),
  WM08_WM34_id integer, WM08_WM18_id integer, WM08_StoreAmount double precision);
CREATE TABLE WM11_Dictionary (WM11_id integer PRIMARY KEY, WM11_activity integer DEFAULT 1, WM11_ModuleKey varchar(255),
  WM11_Localization varchar(255), WM11_Text text);
CREATE TABLE WM12_Files (WM12_id integer PRIMARY KEY, WM12_activity integer DEFAULT 1, WM12_ModuleKey varchar(255),
  WM12_Title varchar(255), WM12_FileUrl varchar(255), WM12_SearchText text);
CREATE TABLE WM14_Stats (WM14_id integer PRIMARY KEY, WM14_activity integer DEFAULT 1, WM14_Date timestamp, WM14_LastDate timestamp,
  WM14_ModuleKey varchar(255), WM14_Hits integer, WM14_Url varchar(255), WM14_LastUrl varchar(255),
  WM14_Client varchar(255), WM14_Referrer varchar(255), WM14_Data text);
CREATE TABLE WM15_Inquiry (WM15_id integer PRIMARY KEY, WM15_activity integer DEFAULT 1, WM15_ModuleKey varchar(255),
  WM15_Name varchar(255), WM15_Active integer DEFAULT 1, WM15_Variants varchar(4000));
CREATE TABLE WM17_Rezervation (WM17_id integer PRIMARY KEY, WM17_activity integer DEFAULT 1, WM17_WM17_id integer, WM17_Title varchar(255),
  WM17_Left integer, WM17_Top integer, WM17_Width integer, WM17_Height integer, WM17_Background varchar(255));
CREATE TABLE WM18_PriceCategory (WM18_id integer PRIMARY KEY, WM18_activity integer DEFAULT 1, WM18_Name varchar(255),
  WM18_Discount double precision, WM18_UseAllways integer);
CREATE TABLE WM19_CatalogPrice (WM19_id integer PRIMARY KEY, WM19_activity integer DEFAULT 1, WM19_WM18_id integer, WM19_WM05_id integer,
  WM19_Name varchar(255), WM19_Price double precision, WM19_Discount double precision);
CREATE TABLE WM20_Cloud (WM20_id integer PRIMARY KEY, WM20_activity integer DEFAULT 1, WM20_Title varchar(255), WM20_Clicks integer,
  WM20_Url varchar(255), WM20_ModuleKey varchar(255));
CREATE TABLE WM21_Campaign (WM21_id integer PRIMARY KEY, WM21_activity integer DEFAULT 1, WM21_Name varchar(255), WM21_Start timestamp,
  WM21_End timestamp, WM21_PPC integer, WM21_Credit integer);
CREATE TABLE WM22_Banner (WM22_id integer PRIMARY KEY, WM22_activity integer DEFAULT 1, WM22_WM21_id integer, WM22_Type varchar(255),
  WM22_Priority integer, WM22_Banner varchar(255), WM22_Url varchar(255));
CREATE TABLE WM23_BannerClicks (WM23_id integer PRIMARY KEY, WM23_activity integer DEFAULT 1, WM23_WM22_id integer, WM23_WM21_id integer,
  WM23_Date timestamp, WM23_IP varchar(255), WM23_Credit integer);
CREATE TABLE WM25_CatalogRezervations (WM25_id integer PRIMARY KEY, WM25_activity integer DEFAULT 1, WM25_WM05_id integer, WM25_WM17_id integer,
  WM25_Price double precision, WM25_DiscountInPlace double precision, WM25_StandingPrice double precision,
  WM25_StandingDiscountInPlace double precision, WM25_Standings integer);
CREATE TABLE WM26_Discussion (WM26_id integer PRIMARY KEY, WM26_activity integer DEFAULT 1, WM26_ModuleKey varchar(255), WM26_Date timestamp,
  WM26_WM26_parent integer, WM26_WM04_id integer, WM26_SD21_id integer, WM26_WM16_id integer,
  WM26_Name varchar(255), WM26_Title varchar(255), WM26_Text text);
CREATE TABLE WM27_OrderProductRezervation (WM27_id integer PRIMARY KEY, WM27_activity integer DEFAULT 1, WM27_WM08_id integer, WM27_WM17_id integer,
  WM27_PriceWithTax double precision, WM27_Count integer);
CREATE TABLE WM28_Vat (WM28_id integer PRIMARY KEY, WM28_activity integer DEFAULT 1, WM28_Name varchar(255),
  WM28_Rate double precision);
CREATE TABLE WM29_FieldsGroup (WM29_id integer PRIMARY KEY, WM29_activity integer DEFAULT 1, WM29_Name varchar(255));
CREATE TABLE WM30_UserField (WM30_id integer PRIMARY KEY, WM30_activity integer DEFAULT 1, WM30_Name varchar(255), WM30_Title varchar(255),
  WM30_Type integer, WM30_Values varchar(4000), WM30_WM29_id integer, WM30_WM05_id integer,
  WM30_Filter integer);
CREATE TABLE WM31_FieldData (WM31_id integer PRIMARY KEY, WM31_activity integer DEFAULT 1, WM31_WM30_id integer, WM31_WM05_id integer,
  WM31_ValueText text, WM31_Visibility integer DEFAULT 1);
CREATE TABLE WM32_CatalogTree (WM32_id integer PRIMARY KEY, WM32_activity integer DEFAULT 1, WM32_WM05_id integer, WM32_WM04_id integer);
CREATE TABLE WM33_Message (WM33_id integer PRIMARY KEY, WM33_activity integer DEFAULT 1, WM33_Date timestamp, WM33_Type integer,
  WM33_Subject varchar(255), WM33_Message text, WM33_L_id integer, WM33_Status varchar(255),
  WM33_LastRetry timestamp, WM33_RetryCount integer, WM33_Error text, WM33_Sended timestamp,
  WM33_WM16_id integer);
CREATE TABLE WM34_Variant (WM34_id integer PRIMARY KEY, WM34_activity integer DEFAULT 1, WM34_WM05_id integer, WM34_Title varchar(255),
  WM34_Position integer, WM34_Visibility integer DEFAULT 1, WM34_Price double precision,
  WM34_PriceWithTax double precision, WM34_Amount double precision);
CREATE TABLE WM35_RezervationPrice (WM35_id integer PRIMARY KEY, WM35_activity integer DEFAULT 1, WM35_WM17_id integer, WM35_WM25_id integer,
  WM35_Discount double precision);
CREATE TABLE WM37_ContactMessages (WM37_id integer PRIMARY KEY, WM37_activity integer DEFAULT 1, WM37_WM33_id integer, WM37_WM16_id integer);
CREATE TABLE WM38_FieldsGroupTree (WM38_id integer PRIMARY KEY, WM38_activity integer DEFAULT 1, WM38_WM04_id integer, WM38_WM29_id integer);
CREATE TABLE WM39_FieldsGroupProduct (WM39_id integer PRIMARY KEY, WM39_activity integer DEFAULT 1, WM39_WM05_id integer, WM39_WM29_id integer);
CREATE TABLE WM40_UniBox (WM40_id integer PRIMARY KEY, WM40_activity integer DEFAULT 1, WM40_L_id integer, WM40_ModuleKey varchar(255),
  WM40_Position integer, WM40_Visible integer DEFAULT 1, WM40_Template varchar(255),
  WM40_ObjectName varchar(255), WM40_Slave_id integer, WM40_Name varchar(255));
CREATE TABLE WM41_EmailConfirm (WM41_id integer PRIMARY KEY, WM41_activity integer DEFAULT 1, WM41_Email varchar(255),
  WM41_ModuleKey varchar(255), WM41_Date timestamp, WM41_Url varchar(255), WM41_Name varchar(255),
  WM41_IP varchar(255));
CREATE TABLE WM41_BannerInCategory (WM41_id integer PRIMARY KEY, WM41_activity integer DEFAULT 1, WM41_WM22_id integer, WM41_WM04_id integer);
-- END CMS objects
