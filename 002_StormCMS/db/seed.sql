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

-- J38, J39, J40 (issue 17): a contact whose phone number the SMS log links to (content/cz/sms.aspx),
-- products for the product sheet (content/cz/tisk.aspx) and the code completion of WebService.asmx
-- (content/cz/naseptavac.aspx), and an order with its lines for the Heureka review (content/cz/dekujeme.aspx).
INSERT INTO WM16_Contact (WM16_id, WM16_Name, WM16_Email, WM16_Phone, WM16_ModuleKey) VALUES
  (8000, 'Jana Nováková', 'jana@stormcms.test', '777111222', 'eshop');
INSERT INTO WM05_Catalog (WM05_id, WM05_ModuleKey, WM05_Name, WM05_Code, WM05_Price, WM05_PriceWithTax) VALUES
  (8010, 'eshop', 'Konvice Ledňáček', 'LED-100', 1074, 1299.5),
  (8011, 'eshop', 'Kávovar Ledovec', 'LED-200', 4124, 4990);
INSERT INTO WM34_Variant (WM34_id, WM34_WM05_id, WM34_Title, WM34_Position) VALUES (8012, 8011, 'Stříbrný', 1);
INSERT INTO WM07_Order (WM07_id, WM07_Number, WM07_ModuleKey, WM07_Date, WM07_Name, WM07_Email, WM07_WM16_id, WM07_PriceTotal) VALUES
  (8020, '2024-0815', 'eshop', '2024-05-02 10:00', 'Jana Nováková', 'jana@stormcms.test', 8000, 6289.5);
INSERT INTO WM08_OrderProduct (WM08_id, WM08_WM07_id, WM08_WM05_id, WM08_WM34_id, WM08_Amount, WM08_Code, WM08_Name, WM08_PriceWithTax) VALUES
  (8021, 8020, 8010, NULL, 1, 'LED-100', 'Konvice Ledňáček', 1299.5),
  (8022, 8020, 8011, 8012, 1, 'LED-200', 'Kávovar Ledovec', 4990);
