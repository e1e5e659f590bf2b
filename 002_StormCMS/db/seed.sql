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

-- J34-J36 (issue 16: AJAX, handler utilities, web services): a category with three products for the
-- product feeds (cm_action=zbozi_cz|heureka_cz|xmlfeed), the ratings and the code completion of
-- WebService.asmx, one of them hidden from the feeds, one with two variants; an order with two items for the module calls.
INSERT INTO WM28_Vat (WM28_id, WM28_Name, WM28_Rate) VALUES (7000, '21 %', 21);
INSERT INTO WM04_Tree (WM04_id, WM04_ModuleKey, WM04_Title, WM04_Position, WM04_Visibility) VALUES
  (7001, 'catalog', 'Jízdní kola', 1, 1);
INSERT INTO WM05_Catalog (WM05_id, WM05_ModuleKey, WM05_WM04_id, WM05_Name, WM05_Code, WM05_Description, WM05_Text,
  WM05_Visibility, WM05_Price, WM05_PriceWithTax, WM05_Amount, WM05_Image, WM05_Position, WM05_WM28_id, WM05_Rating, WM05_RatingCount) VALUES
  (7010, 'catalog', 7001, 'Horské kolo Bystřina', 'KOLO-01', 'Horské kolo s hliníkovým rámem.', '<p>Rám 19", 27 převodů.</p>',
   1, 10000, 12100, 5, '/files/kolo-bystrina.jpg', 1, 7000, 4, 2),
  (7011, 'catalog', 7001, 'Horská přilba Skála', 'PRILBA-01', 'Přilba pro horská kola.', '<p>Velikost M a L.</p>',
   1, 1000, 1210, 12, NULL, 2, 7000, NULL, NULL),
  (7012, 'catalog', 7001, 'Silniční kolo Vítr', 'KOLO-02', 'Lehké silniční kolo.', '<p>Karbonový rám.</p>',
   0, 30000, 36300, 1, NULL, 3, 7000, NULL, NULL);
INSERT INTO WM34_Variant (WM34_id, WM34_WM05_id, WM34_Title, WM34_Position, WM34_Visibility, WM34_Price, WM34_PriceWithTax, WM34_Amount) VALUES
  (7015, 7010, 'Rám 17"', 1, 1, 10000, 12100, 2),
  (7016, 7010, 'Rám 19"', 2, 1, 10000, 12100, 3);
INSERT INTO WM24_NiceUrl (WM24_id, WM24_L_id, WM24_Object, WM24_NiceUrl) VALUES
  (7020, 7010, 'WM05_Catalog', 'horske-kolo-bystrina'),
  (7021, 7011, 'WM05_Catalog', 'horska-prilba-skala'),
  (7022, 7012, 'WM05_Catalog', 'silnicni-kolo-vitr');
INSERT INTO WM07_Order (WM07_id, WM07_Number, WM07_ModuleKey, WM07_Date, WM07_Name, WM07_Email, WM07_OrderState,
  WM07_Price, WM07_PriceWithTax, WM07_PriceTotal) VALUES
  (7030, '2024-7030', 'catalog', '2024-05-02 10:00', 'Jan Novák', 'jan.novak@stormcms.test', 1, 11000, 13310, 13310);
INSERT INTO WM08_OrderProduct (WM08_id, WM08_WM07_id, WM08_WM05_id, WM08_Amount, WM08_Price, WM08_PriceWithTax,
  WM08_TotalPrice, WM08_Code, WM08_Name) VALUES
  (7031, 7030, 7010, 1, 10000, 12100, 12100, 'KOLO-01', 'Horské kolo Bystřina'),
  (7032, 7030, 7011, 1, 1000, 1210, 1210, 'PRILBA-01', 'Horská přilba Skála');
