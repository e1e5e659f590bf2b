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

-- Search, images, files and uploads. A page (outside the main menu), an
-- article, a category with a product, a gallery of two pictures (site/images/galerie) and two files
-- (site/files/soubory) for the pages hledani.aspx and galerie.aspx to search and list.
INSERT INTO WM01_Menu (WM01_id, WM01_ModuleKey, WM01_Title, WM01_ContentTitle, WM01_Content, WM01_Position, WM01_Visible, WM01_URL) VALUES
  (4050, 'info', 'Péče o deštníky', 'Péče o deštníky', '<p>Mokrý deštník nikdy neskládejte.</p>', 1, 1, 'pece-o-destniky.html');
INSERT INTO WM24_NiceUrl (WM24_id, WM24_L_id, WM24_Object, WM24_NiceUrl) VALUES (4051, 4050, 'WM01_Menu', 'pece-o-destniky');
INSERT INTO WM02_Article (WM02_id, WM02_ModuleKey, WM02_Date, WM02_Visible, WM02_Title, WM02_Perex, WM02_Text) VALUES
  (4000, 'tipy', '2024-03-01', 1, 'Nová kolekce deštníků', 'Představujeme deštníky na jaro.', '<p>Každý deštník z kolekce je ručně šitý.</p>');
INSERT INTO WM04_Tree (WM04_id, WM04_ModuleKey, WM04_Title, WM04_Text, WM04_Position, WM04_Visibility, WM04_Left, WM04_Right) VALUES
  (4010, 'eshop', 'Doplňky do deště', '<p>Deštníky a pláštěnky.</p>', 1, 1, 1, 2);
INSERT INTO WM05_Catalog (WM05_id, WM05_ModuleKey, WM05_WM04_id, WM05_Name, WM05_Code, WM05_Description, WM05_Text, WM05_Visibility, WM05_Price) VALUES
  (4020, 'eshop', 4010, 'Skládací deštník Mini', 'DST-01', 'Malý deštník do kabelky.', '<p>Váží jen 200 g.</p>', 1, 390);
INSERT INTO WM03_Gallery (WM03_id, WM03_ModuleKey, WM03_Index, WM03_Image, WM03_Title, WM03_Text) VALUES
  (4030, 'galerie', 10, '/images/galerie/mesto.jpg', 'Město v dešti', 'Modrý deštník nad náměstím.'),
  (4031, 'galerie', 20, '/images/galerie/les.jpg', 'Les po dešti', 'Zelený les.');
INSERT INTO WM12_Files (WM12_id, WM12_ModuleKey, WM12_Title, WM12_FileUrl, WM12_SearchText) VALUES
  (4040, 'soubory', 'Ceník deštníků', '/files/soubory/cenik.txt#Ceník deštníků.txt', 'Ceník deštníků: skládací deštník Mini 390 Kč.'),
  (4041, 'soubory', 'Návod k údržbě', '/files/soubory/navod.txt#Návod.txt', 'Mokrý deštník nechte uschnout rozevřený.');

-- Templates, content blocks and navigation. Pages of the main menu that
-- hold the controls in their content, a sub-page, articles, a category tree, a text in the
-- dictionary, panels, and English texts of the first pages (ids 1000-1999).
INSERT INTO WM01_Menu (WM01_id, WM01_WM01_id, WM01_ModuleKey, WM01_Title, WM01_ContentTitle, WM01_Content, WM01_Position, WM01_Visible, WM01_URL) VALUES
  (1001, NULL, 'main', 'Aktuality', 'Aktuality',
   '<cms:CMArticleControl ID="news" ModuleKey="news" PageSize="2" runat="server" />', 3, 1, 'aktuality.html'),
  (1002, 21, 'main', 'Kontakt', 'Kontakt', '<p>Napište nám na redakce@example.cz.</p>', 1, 1, 'kontakt.html'),
  (1003, NULL, 'main', 'Kategorie', 'Kategorie',
   '<cms:CMTreeControl ID="categories" ModuleKey="kategorie" TreePathType="Tree" runat="server" />
<cms:CMTreeControl ID="subcategories" ModuleKey="kategorie" TreePathType="List" runat="server" />
<cms:AnthemTreeLevels ID="levels" ModuleKey="kategorie" NullText="-- vyberte --" runat="server" />
<cms:CMObjectListControl ID="topCategories" ObjectName="WM04_Tree" ModuleKey="kategorie" DataFilter="WM04_WM04_id IS NULL" DataSort="WM04_Position" TemplateFile="kategorie.html" runat="server" />', 4, 1, 'kategorie.html'),
  (1004, NULL, 'main', 'Mapa webu', 'Mapa webu',
   '<ul class="sitemap"><cms:CMSiteMapControl ID="sitemap" CatalogUrl="kategorie.html" runat="server">
  <cms:CMSearchContent SearchType="Content" ModuleKey="main" />
  <cms:CMSearchContent SearchType="Category" TargetUrlFormat="/cz/kategorie.html?treeParent={id}" />
</cms:CMSiteMapControl></ul>', 5, 1, 'mapa-webu.html'),
  (1005, NULL, 'main', 'Šablony', 'Šablony',
   '<cms:CMTemplateControl ID="templates" TemplateFile="sablony.html" runat="server" />
<p class="format"><cms:EvalControl ID="evalFormat" EvalType="FormatTemplate" Source="{#dict#Welcome#} ({#lang#})" runat="server" /></p>
<cms:CMObjectControl ID="aboutPreview" ObjectName="WM01_Menu" ObjectId="21" TemplateFile="nahled.html" runat="server" />', 6, 1, 'sablony.html'),
  (1006, NULL, 'main', 'NVelocity', 'NVelocity',
   '<cms:NVDataListControl ID="pages" ObjectName="WM01_Menu" DataFilter="WM01_ModuleKey=''main'' AND WM01_WM01_id IS NULL" DataSort="WM01_Position" TemplateFile="/content/cz/templates/stranky.nv.html" runat="server" />
<cms:CMObjectControl ID="aboutNV" ObjectName="WM01_Menu" ObjectId="21" TemplateFile="stranka.nv.html" runat="server" />
<cms:NVArticle ID="nvNews" ModuleKey="news" TemplateFile="/content/cz/templates/clanky.nv.html" runat="server" />', 7, 1, 'nvelocity.html'),
  (1007, NULL, 'main', 'Panely', 'Panely',
   '<cms:CMUniBoxControl ID="panels" ModuleKey="panely" ReferenceId="1007"
  XmlDefinition=''<UniBoxes><UniBox TemplateName="text" Caption="Textový panel" ObjectName="WM01_Menu" ObjectModuleKey="panel" /></UniBoxes>'' runat="server" />', 8, 1, 'panely.html'),
  (1010, NULL, 'panel', 'Otevírací doba', NULL, '<p>Po–Pá 9–17 h</p>', 1, 1, NULL),
  (1011, NULL, 'panel', 'Kde nás najdete', NULL, '<p>Náměstí 1, Praha</p>', 2, 1, NULL);
INSERT INTO WM24_NiceUrl (WM24_id, WM24_L_id, WM24_Object, WM24_NiceUrl) VALUES
  (1021, 1001, 'WM01_Menu', 'aktuality'),
  (1022, 1002, 'WM01_Menu', 'kontakt'),
  (1023, 1003, 'WM01_Menu', 'kategorie'),
  (1024, 1004, 'WM01_Menu', 'mapa-webu'),
  (1025, 1005, 'WM01_Menu', 'sablony'),
  (1026, 1006, 'WM01_Menu', 'nvelocity'),
  (1027, 1007, 'WM01_Menu', 'panely');
INSERT INTO WM40_UniBox (WM40_id, WM40_L_id, WM40_ModuleKey, WM40_Position, WM40_Visible, WM40_Template, WM40_ObjectName, WM40_Slave_id, WM40_Name) VALUES
  (1031, 1007, 'panely', 10, 1, 'text', 'WM01_Menu', 1010, 'Unibox (text) index 10'),
  (1032, 1007, 'panely', 20, 1, 'text', 'WM01_Menu', 1011, 'Unibox (text) index 20');
INSERT INTO WM02_Article (WM02_id, WM02_ModuleKey, WM02_Date, WM02_Visible, WM02_Title, WM02_Perex, WM02_Text, WM02_ImageURL) VALUES
  (1101, 'news', '2024-01-10 10:00', 1, 'Nový web', '<p>Spustili jsme nový web.</p>', '<p>Celý text o novém webu.</p>', ''),
  (1102, 'news', '2024-02-12 10:00', 1, 'Otevírací doba', '<p>Mění se otevírací doba.</p>', '<p>Od března otevíráme v 9 hodin.</p>', ''),
  (1103, 'news', '2024-03-14 10:00', 1, 'Nové kategorie', '<p>Přibyly kategorie.</p>', '<p>V katalogu najdete knihy a hudbu.</p>', ''),
  (1104, 'news', '2024-04-16 10:00', 0, 'Připravovaný článek', '<p>Zatím skrytý.</p>', '<p>Text se ještě píše.</p>', ''),
  (1105, 'news', '2024-05-18 10:00', 1, 'Letní provoz', '<p>V létě zavíráme dříve.</p>', '<p>V červenci a srpnu do 15 hodin.</p>', '');
INSERT INTO WM04_Tree (WM04_id, WM04_WM04_id, WM04_ModuleKey, WM04_Title, WM04_Text, WM04_Position, WM04_Visibility) VALUES
  (1201, NULL, 'kategorie', 'Knihy', '<p>Knihy všech žánrů.</p>', 1, 1),
  (1202, NULL, 'kategorie', 'Hudba', '<p>Hudba na CD a deskách.</p>', 2, 1),
  (1203, 1201, 'kategorie', 'Romány', NULL, 1, 1),
  (1204, 1201, 'kategorie', 'Poezie', NULL, 2, 1),
  (1205, 1203, 'kategorie', 'Historické romány', NULL, 1, 1);
INSERT INTO WM11_Dictionary (WM11_id, WM11_ModuleKey, WM11_Localization, WM11_Text) VALUES
  (1301, 'footer', 'cz', '© StormCMS, všechna práva vyhrazena'),
  (1302, 'footer', 'en', '© StormCMS, all rights reserved');
-- English texts (WM09_Object and WM09_Property in lower case, as the CMS stores them)
INSERT INTO WM09_Localization (WM09_id, WM09_L_id, WM09_Localization, WM09_Object, WM09_Property, WM09_Text) VALUES
  (1401, 20, 'en', 'wm01_menu', 'wm01_title', 'Home'),
  (1402, 20, 'en', 'wm01_menu', 'wm01_contenttitle', 'Welcome'),
  (1403, 20, 'en', 'wm01_menu', 'wm01_content', '<p>The home page of the site.</p>'),
  (1404, 21, 'en', 'wm01_menu', 'wm01_title', 'About us'),
  (1405, 21, 'en', 'wm01_menu', 'wm01_contenttitle', 'About us'),
  (1406, 21, 'en', 'wm01_menu', 'wm01_content', '<p>Who we are and what we do.</p>'),
  (1407, 1001, 'en', 'wm01_menu', 'wm01_title', 'News');
-- Banners and tag cloud (content/cz/reklama.aspx), poll, discussion, newsletter, visits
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
-- AJAX, handler utilities, web services: a category with three products for the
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
-- Log in, accounts: a visitor with her contact (jana / jana), ids 2000-2999.
INSERT INTO SD21_User (SD21_id, SD21_UserName, SD21_Password, SD21_FullName, SD21_IsGroup) VALUES
  (2000, 'jana', '0RQeJhwodY0=', 'Jana Nováková', 0);
INSERT INTO WM16_Contact (WM16_id, WM16_Name, WM16_Email, WM16_Phone, WM16_Enabled, WM16_ModuleKey, WM16_SD21_id) VALUES
  (2001, 'Jana Nováková', 'jana@stormcms.test', '+420 601 000 001', 1, 'users', 2000);
-- SMS, print, remote helpers: a contact whose phone number the SMS log links to (content/cz/sms.aspx),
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
-- Administration. Orders of one customer for the admin lists (DSystem.aspx task and list,
-- Admin.aspx?action=orders), two of them with their lines; a hidden article with its nice URL for the copy
-- (cm_action=objectcopy); and two field settings of the site (WM13_Property rows that give an existing field
-- its editor's parameters): the product of an order line is chosen by auto-complete, a gallery picture is
-- uploaded by AjaxUpload. Ids 6000-6999.
INSERT INTO WM07_Order (WM07_id, WM07_Number, WM07_ModuleKey, WM07_Date, WM07_Name, WM07_Email, WM07_Phone, WM07_OrderState,
  WM07_Price, WM07_PriceWithTax, WM07_PriceTotal) VALUES
  (6001, '2025-6001', 'eshop', '2025-01-01 09:00', 'Petr Svoboda', 'petr.svoboda@stormcms.test', '602000001', 1, 1000, 1210, 1210),
  (6002, '2025-6002', 'eshop', '2025-01-02 09:00', 'Petr Svoboda', 'petr.svoboda@stormcms.test', '602000001', 1, 2000, 2420, 2420),
  (6003, '2025-6003', 'eshop', '2025-01-03 09:00', 'Petr Svoboda', 'petr.svoboda@stormcms.test', '602000001', 1, 1000, 1210, 1210),
  (6004, '2025-6004', 'eshop', '2025-01-04 09:00', 'Petr Svoboda', 'petr.svoboda@stormcms.test', '602000001', 1, 1000, 1210, 1210),
  (6005, '2025-6005', 'eshop', '2025-01-05 09:00', 'Petr Svoboda', 'petr.svoboda@stormcms.test', '602000001', 1, 1000, 1210, 1210),
  (6006, '2025-6006', 'eshop', '2025-01-06 09:00', 'Petr Svoboda', 'petr.svoboda@stormcms.test', '602000001', 1, 1000, 1210, 1210),
  (6007, '2025-6007', 'eshop', '2025-01-07 09:00', 'Petr Svoboda', 'petr.svoboda@stormcms.test', '602000001', 1, 1000, 1210, 1210),
  (6008, '2025-6008', 'eshop', '2025-01-08 09:00', 'Petr Svoboda', 'petr.svoboda@stormcms.test', '602000001', 1, 1000, 1210, 1210),
  (6009, '2025-6009', 'eshop', '2025-01-09 09:00', 'Petr Svoboda', 'petr.svoboda@stormcms.test', '602000001', 1, 1000, 1210, 1210),
  (6010, '2025-6010', 'eshop', '2025-01-10 09:00', 'Petr Svoboda', 'petr.svoboda@stormcms.test', '602000001', 1, 1000, 1210, 1210),
  (6011, '2025-6011', 'eshop', '2025-01-11 09:00', 'Petr Svoboda', 'petr.svoboda@stormcms.test', '602000001', 1, 1000, 1210, 1210),
  (6012, '2025-6012', 'eshop', '2025-01-12 09:00', 'Petr Svoboda', 'petr.svoboda@stormcms.test', '602000001', 1, 3000, 3630, 3630);
INSERT INTO WM08_OrderProduct (WM08_id, WM08_WM07_id, WM08_WM05_id, WM08_Amount, WM08_Price, WM08_PriceWithTax,
  WM08_TotalPrice, WM08_Code, WM08_Name) VALUES
  (6101, 6002, 7011, 2, 1000, 1210, 2420, 'PRILBA-01', 'Horská přilba Skála'),
  (6102, 6012, 7011, 3, 1000, 1210, 3630, 'PRILBA-01', 'Horská přilba Skála');
INSERT INTO WM13_Property (WM13_id, WM13_ObjectName, WM13_Name, WM13_Params, WM13_LinkObject, WM13_LinkIndex, WM13_LinkTextFormat) VALUES
  (6901, 'WM08_OrderProduct', 'WM05_id', E'LookupType=ajaxautocomplete\nLookupAutoCompleteField=WM05_Name', 'WM05_Catalog', 1, '{Name}'),
  (6902, 'WM03_Gallery', 'Image', 'AjaxUpload=1', NULL, NULL, NULL);
INSERT INTO WM02_Article (WM02_id, WM02_ModuleKey, WM02_Date, WM02_Visible, WM02_Title, WM02_Perex, WM02_Text) VALUES
  (6201, 'archiv', '2023-06-01 10:00', 0, 'Archivní článek', '<p>Starší zpráva.</p>', '<p>Text starší zprávy.</p>');
INSERT INTO WM24_NiceUrl (WM24_id, WM24_L_id, WM24_Object, WM24_NiceUrl) VALUES (6202, 6201, 'WM02_Article', 'archivni-clanek');
-- Catalog, basket, orders, payments and reservations (content/cz/katalog.aspx, kosik.aspx,
-- objednavka.aspx, rezervace.aspx), ids 3000-3999. Categories with nice URLs (niceurl.xml: /cz/katalog/<nice url>.html),
-- products of the module "catalog" with prices, VAT, stock, variants, a related product, an action, a product
-- parameter with its filter, price categories, a hall of seats for a concert; the order's contact fields that must
-- be filled (WM13: e-mail and name of WM07_Order).
INSERT INTO WM28_Vat (WM28_id, WM28_Name, WM28_Rate) VALUES (3090, '12 %', 12);
INSERT INTO WM29_FieldsGroup (WM29_id, WM29_Name) VALUES (3040, 'Lahve');
INSERT INTO WM04_Tree (WM04_id, WM04_WM04_id, WM04_ModuleKey, WM04_Title, WM04_Text, WM04_Position, WM04_Visibility,
  WM04_Left, WM04_Right, WM04_WM29_id, WM04_InheritFields) VALUES
  (3000, NULL, 'catalog', 'Cyklistické doplňky', '<p>Vše, co se vejde na kolo.</p>', 2, 1, 101, 104, NULL, 0),
  (3001, 3000, 'catalog', 'Lahve', '<p>Lahve na pití.</p>', 1, 1, 102, 103, 3040, 1),
  (3002, NULL, 'catalog', 'Vstupenky', '<p>Koncerty a divadlo.</p>', 3, 1, 105, 106, NULL, 0);
INSERT INTO WM05_Catalog (WM05_id, WM05_ModuleKey, WM05_WM04_id, WM05_Name, WM05_Code, WM05_Description, WM05_Text,
  WM05_Visibility, WM05_Clicks, WM05_Price, WM05_PriceWithTax, WM05_Amount, WM05_Action, WM05_Position, WM05_WM28_id, WM05_WM17_id) VALUES
  (3010, 'catalog', 3001, 'Cyklolahev Proud', 'LAH-01', 'Lahev 0,5 l s ventilem.', '<p>Nezávadný plast bez BPA.</p>',
   1, 0, 200, 242, 20, 'novinka', 1, 7000, NULL),
  (3011, 'catalog', 3001, 'Cyklolahev Tok', 'LAH-02', 'Lahev 0,75 l.', '<p>Vejde se do každého košíku.</p>',
   1, 0, 250, 302.5, 10, NULL, 2, 7000, NULL),
  (3012, 'catalog', 3000, 'Košík na lahev', 'KOS-01', 'Hliníkový košík.', '<p>Dvě barvy.</p>',
   1, 0, 100, 121, 5, 'novinka', 3, 7000, NULL),
  (3013, 'catalog', 3001, 'Cyklolahev Vodopád', 'LAH-03', 'Připravujeme.', NULL, 0, 0, 300, 363, 0, NULL, 4, 7000, NULL),
  (3020, 'catalog', 3002, 'Koncert Jaro', 'VST-01', 'Jarní koncert v malém sále.', '<p>Místa k sezení.</p>',
   1, 0, 300, 336, NULL, NULL, 1, 3090, 3050);
INSERT INTO WM34_Variant (WM34_id, WM34_WM05_id, WM34_Title, WM34_Position, WM34_Visibility, WM34_Price, WM34_PriceWithTax, WM34_Amount) VALUES
  (3014, 3012, 'Černý', 1, 1, 100, 121, 3),
  (3015, 3012, 'Stříbrný', 2, 1, 100, 121, 2);
INSERT INTO WM06_RelatedProducts (WM06_id, WM06_WM05_parent, WM06_WM05_related) VALUES (3016, 3010, 3011);
INSERT INTO WM24_NiceUrl (WM24_id, WM24_L_id, WM24_Object, WM24_NiceUrl) VALUES
  (3030, 3000, 'WM04_Tree', 'cyklisticke-doplnky'),
  (3031, 3001, 'WM04_Tree', 'lahve'),
  (3032, 3010, 'WM05_Catalog', 'cyklolahev-proud'),
  (3033, 3011, 'WM05_Catalog', 'cyklolahev-tok'),
  (3034, 3012, 'WM05_Catalog', 'kosik-na-lahev');
INSERT INTO WM30_UserField (WM30_id, WM30_Name, WM30_Title, WM30_Type, WM30_Values, WM30_WM29_id, WM30_Filter) VALUES
  (3041, 'Objem', 'Objem', 3, E'500 ml\n750 ml', 3040, 1);
INSERT INTO WM31_FieldData (WM31_id, WM31_WM30_id, WM31_WM05_id, WM31_ValueText, WM31_Visibility) VALUES
  (3042, 3041, 3010, '500 ml', 1),
  (3043, 3041, 3011, '750 ml', 1);
INSERT INTO WM38_FieldsGroupTree (WM38_id, WM38_WM04_id, WM38_WM29_id) VALUES (3044, 3001, 3040);
INSERT INTO WM18_PriceCategory (WM18_id, WM18_Name, WM18_Discount, WM18_UseAllways) VALUES
  (3060, 'Plné vstupné', 0, 1),
  (3061, 'Student', 20, 1);
INSERT INTO WM17_Rezervation (WM17_id, WM17_WM17_id, WM17_Title, WM17_Left, WM17_Top, WM17_Width, WM17_Height) VALUES
  (3050, NULL, 'Malý sál', 0, 0, 200, 80),
  (3051, 3050, 'A1', 10, 20, 40, 40),
  (3052, 3050, 'A2', 60, 20, 40, 40),
  (3053, 3050, 'A3', 110, 20, 40, 40);
INSERT INTO WM13_Property (WM13_id, WM13_ObjectName, WM13_Name, WM13_Required) VALUES
  (3070, 'WM07_Order', 'Name', 1),
  (3071, 'WM07_Order', 'Email', 1);
-- The nice URLs that the site makes at the first view of the pages, articles, galleries, categories and
-- products above (StormCMSSystem.GetCoolUrl), made ahead, so that two first views at once don't both make one.
INSERT INTO WM24_NiceUrl (WM24_id, WM24_L_id, WM24_Object, WM24_NiceUrl) VALUES
  (9100, 1010, 'WM01_Menu', 'oteviraci-doba'),
  (9101, 1011, 'WM01_Menu', 'kde-nas-najdete'),
  (9102, 1101, 'WM02_Article', 'novy-web'),
  (9103, 1102, 'WM02_Article', 'oteviraci-doba'),
  (9104, 1103, 'WM02_Article', 'nove-kategorie'),
  (9105, 1104, 'WM02_Article', 'pripravovany-clanek'),
  (9106, 1105, 'WM02_Article', 'letni-provoz'),
  (9107, 4000, 'WM02_Article', 'nova-kolekce-destniku'),
  (9108, 4030, 'WM03_Gallery', 'mesto-v-desti'),
  (9109, 4031, 'WM03_Gallery', 'les-po-desti'),
  (9110, 1201, 'WM04_Tree', 'knihy'),
  (9111, 1202, 'WM04_Tree', 'hudba'),
  (9112, 1203, 'WM04_Tree', 'romany'),
  (9113, 1204, 'WM04_Tree', 'poezie'),
  (9114, 1205, 'WM04_Tree', 'historicke-romany'),
  (9115, 3002, 'WM04_Tree', 'vstupenky'),
  (9116, 4010, 'WM04_Tree', 'doplnky-do-deste'),
  (9117, 7001, 'WM04_Tree', 'jizdni-kola'),
  (9118, 3013, 'WM05_Catalog', 'cyklolahev-vodopad'),
  (9119, 3020, 'WM05_Catalog', 'koncert-jaro'),
  (9120, 4020, 'WM05_Catalog', 'skladaci-destnik-mini'),
  (9121, 8010, 'WM05_Catalog', 'konvice-lednacek'),
  (9122, 8011, 'WM05_Catalog', 'kavovar-ledovec');
