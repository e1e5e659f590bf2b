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

-- J26, J27, J28 (issue 13): search, images, files and uploads. A page (outside the main menu), an
-- article, a category with a product, a gallery of two pictures (site/images/galerie) and two files
-- (site/soubory) for the pages hledani.aspx and galerie.aspx to search and list.
INSERT INTO WM01_Menu (WM01_id, WM01_ModuleKey, WM01_Title, WM01_ContentTitle, WM01_Content, WM01_Position, WM01_Visible, WM01_URL) VALUES
  (4050, 'info', 'Péče o deštníky', 'Péče o deštníky', '<p>Mokrý deštník nikdy neskládejte.</p>', 1, 1, 'pece-o-destniky.html');
INSERT INTO WM24_NiceUrl (WM24_id, WM24_L_id, WM24_Object, WM24_NiceUrl) VALUES (4051, 4050, 'WM01_Menu', 'pece-o-destniky');
INSERT INTO WM02_Article (WM02_id, WM02_ModuleKey, WM02_Date, WM02_Visible, WM02_Title, WM02_Perex, WM02_Text) VALUES
  (4000, 'news', '2024-03-01', 1, 'Nová kolekce deštníků', 'Představujeme deštníky na jaro.', '<p>Každý deštník z kolekce je ručně šitý.</p>');
INSERT INTO WM04_Tree (WM04_id, WM04_ModuleKey, WM04_Title, WM04_Text, WM04_Position, WM04_Visibility, WM04_Left, WM04_Right) VALUES
  (4010, 'eshop', 'Doplňky do deště', '<p>Deštníky a pláštěnky.</p>', 1, 1, 1, 2);
INSERT INTO WM05_Catalog (WM05_id, WM05_ModuleKey, WM05_WM04_id, WM05_Name, WM05_Code, WM05_Description, WM05_Text, WM05_Visibility, WM05_Price) VALUES
  (4020, 'eshop', 4010, 'Skládací deštník Mini', 'DST-01', 'Malý deštník do kabelky.', '<p>Váží jen 200 g.</p>', 1, 390);
INSERT INTO WM03_Gallery (WM03_id, WM03_ModuleKey, WM03_Index, WM03_Image, WM03_Title, WM03_Text) VALUES
  (4030, 'galerie', 10, '/images/galerie/mesto.jpg', 'Město v dešti', 'Modrý deštník nad náměstím.'),
  (4031, 'galerie', 20, '/images/galerie/les.jpg', 'Les po dešti', 'Zelený les.');
INSERT INTO WM12_Files (WM12_id, WM12_ModuleKey, WM12_Title, WM12_FileUrl, WM12_SearchText) VALUES
  (4040, 'soubory', 'Ceník deštníků', '/soubory/cenik.txt#Ceník deštníků.txt', 'Ceník deštníků: skládací deštník Mini 390 Kč.'),
  (4041, 'soubory', 'Návod k údržbě', '/soubory/navod.txt#Návod.txt', 'Mokrý deštník nechte uschnout rozevřený.');
