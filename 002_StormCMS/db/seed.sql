-- StormCMS starting data: the administrator, the editors' groups and their rights, settings and a
-- small site (two pages in the main menu, each with its nice URL).
-- The password is stored as GlobalLib.SecurityCrypt.EncryptText stores it: admin / admin.
INSERT INTO SD21_User (SD21_id, SD21_UserName, SD21_Password, SD21_FullName, SD21_IsGroup) VALUES
  (1, 'Administrators', NULL, 'Administrátoři', 1),
  (2, 'Managers', NULL, 'Správci obsahu', 1),
  (3, 'admin', 'Y3NrPquM+BY=', 'Administrátor', 0);
INSERT INTO SD22_Membership (SD22_id, SD22_SD21_id, SD22_SD21_Group) VALUES (4, 3, 1), (5, 3, 2);
-- Rights: 1 = Allow (RightsType)
INSERT INTO SD23_Right (SD23_id, SD23_SD21_id, SD23_RightTarget, SD23_Read, SD23_Write, SD23_New, SD23_Delete, SD23_Special) VALUES
  (6, 1, '*', 1, 1, 1, 1, 1),
  (7, 2, '*', 1, 1, 1, 1, 0);

INSERT INTO WM10_Settings (WM10_id, WM10_Name, WM10_Value) VALUES (10, 'PageTitle', 'StormCMS');

INSERT INTO WM01_Menu (WM01_id, WM01_ModuleKey, WM01_Title, WM01_ContentTitle, WM01_Content, WM01_Position, WM01_Visible, WM01_URL) VALUES
  (20, 'main', 'Úvod', 'Vítejte', '<p>Úvodní stránka webu.</p>', 1, 1, 'uvod.html'),
  (21, 'main', 'O nás', 'O nás', '<p>Kdo jsme a co děláme.</p>', 2, 1, 'o-nas.html');
INSERT INTO WM24_NiceUrl (WM24_id, WM24_L_id, WM24_Object, WM24_NiceUrl) VALUES
  (30, 20, 'WM01_Menu', 'uvod'),
  (31, 21, 'WM01_Menu', 'o-nas');

-- The outside servers are played by the stand-ins (stubs/servers), for the site on 8080: SMTP (port in
-- web.config) with the test account of StubServers.xml, and the GP webpay gateway with the keys that
-- scripts/stub-keys.sh makes. scripts/services.sh (servers_for) rewrites the ports and paths for other runs.
INSERT INTO WM10_Settings (WM10_id, WM10_Name, WM10_Value) VALUES
  (950, 'SMTPHost', '127.0.0.1'),
  (951, 'SMTPUser', 'cms@stormcms.test'),
  (952, 'SMTPPassword', 'smtp-test'),
  (953, 'MUZOUrl', 'http://127.0.0.1:21605/rb/order.do'),
  (954, 'MUZOMerchantId', '9999999999'),
  (955, 'MUZOClientCert', '/tmp/stormcms-run/servers-8080/keys/client.pfx'),
  (956, 'MUZOCertPassword', 'webpay-test'),
  (957, 'MUZOPublicCert', '/tmp/stormcms-run/servers-8080/keys/muzo.signing_test.cer');

-- Issue 14 (J29, J30, J31): banners and tag cloud (content/cz/reklama.aspx), poll, discussion, newsletter, visits
-- (content/cz/moduly.aspx); the weather (content/cz/pocasi.aspx) comes from the stand-in's station 1.
INSERT INTO WM21_Campaign (WM21_id, WM21_Name, WM21_Start, WM21_End, WM21_PPC, WM21_Credit) VALUES
  (5001, 'Jarní kampaň', '2020-01-01', NULL, 1, 100),
  (5002, 'Loňská kampaň', '2020-01-01', '2021-01-01', 0, NULL);
INSERT INTO WM22_Banner (WM22_id, WM22_WM21_id, WM22_Type, WM22_Priority, WM22_Banner, WM22_Url) VALUES
  (5010, 5001, 'top', 1, '/files/banner-jaro.png', 'http://www.example.com/jaro'),
  (5011, 5002, 'top', 5, '/files/banner-loni.png', 'http://www.example.com/loni');
INSERT INTO WM20_Cloud (WM20_id, WM20_Title, WM20_Clicks, WM20_Url, WM20_ModuleKey) VALUES
  (5020, 'Zahrada', 4, '/cz/o-nas.html', 'tagy'),
  (5021, 'Květiny', 0, '/cz/uvod.html', 'tagy'),
  (5022, 'Stromy', 2, '/cz/uvod.html', 'tagy');
INSERT INTO WM15_Inquiry (WM15_id, WM15_ModuleKey, WM15_Name, WM15_Active, WM15_Variants) VALUES
  (5030, 'anketa', 'Líbí se vám náš web?', 1, E'0=Ano\n0=Ne\n0=Nevím\n');
