# The CMS objects of the start: pages and menus, localization, settings, added fields, contacts, nice URLs.
FIRST_ID = 1001
def f(name, type='String', title=None, **kw):
    d = dict(Name=name, Type=type, Title=title or name); d.update(kw); return d
def link(obj, title, name='', fmt='{Title}', **kw):
    d = dict(Name=name, Type='Integer', Title=title, LinkObject=obj, LinkTextFormat=fmt); d.update(kw); return d
flag = dict(Type='Integer', Editor='CheckBox')
OBJECTS = [
 ('WM01', 'Menu', 'Obsah a menu', [
    link('WM01_Menu', 'Nadřazená položka'), f('ModuleKey', title='Modul', Required=1), f('Title', title='Titulek', Required=1),
    f('ContentTitle', title='Nadpis obsahu'), f('Content', 'Text', 'Obsah', Editor='HTML'), f('Position', 'Integer', 'Pořadí'),
    f('Visible', title='Viditelné', DefaultValue='1', **flag), f('URL', title='Odkaz')],
  {'DataSort': 'WM01_ModuleKey, WM01_Position'}),
 ('WM09', 'Localization', 'Lokalizace', [
    f('L_id', 'Integer', 'Záznam'), f('Localization', title='Jazyk'), f('Object', title='Objekt'), f('Property', title='Vlastnost'),
    f('Text', 'Text', 'Text')], None),
 ('WM10', 'Settings', 'Nastavení', [
    f('Name', title='Název', Required=1), f('Value', 'LongString', 'Hodnota'), link('SD21_User', 'Uživatel', fmt='{UserName}')], None),
 ('WM13', 'Property', 'Přidané vlastnosti objektů', [
    f('ObjectName', title='Objekt', Required=1), f('Name', title='Název'), f('Required', title='Povinné', **flag),
    f('GroupName', title='Skupina'), f('Index', 'Integer', 'Pořadí'),
    f('Type', 'Integer', 'Typ'), f('DefaultValue', title='Výchozí hodnota'), f('Editor', 'Integer', 'Editor'), f('Title', title='Titulek'),
    f('ComboValues', 'LongString', 'Hodnoty'), f('Params', 'LongString', 'Parametry', Editor='Memo'), f('LinkObject', title='Odkaz na objekt'),
    f('LinkKey', title='Klíč odkazu'), f('LinkIndex', 'Integer', 'Pořadí odkazu'), f('LinkTitle', title='Titulek odkazu'),
    f('LinkTextFormat', title='Formát textu odkazu')], None),
 ('WM16', 'Contact', 'Kontakty', [
    f('Name', title='Jméno'), f('Email', title='E-mail'), f('Phone', title='Telefon'), f('Enabled', title='Aktivní', DefaultValue='1', **flag),
    f('ModuleKey', title='Modul'), link('SD21_User', 'Uživatel', fmt='{UserName}'), f('Language', title='Jazyk'),
    f('RegDate', 'DateTime', 'Registrace'), f('Basket', 'Text', 'Košík', Index=-1)], None),
 ('WM24', 'NiceUrl', 'Pěkné URL', [
    f('L_id', 'Integer', 'Záznam'), f('Object', title='Objekt'), f('NiceUrl', title='URL', Required=1), f('PageTitle', title='Titulek stránky'),
    f('PageDescription', 'LongString', 'Popis stránky'), f('PageKeywords', 'LongString', 'Klíčová slova')], None),
]
# items of the CMS admin menu (tree 100001): (title, object name)
MENU = [('Obsah a menu', 'WM01_Menu'), ('Pěkné URL', 'WM24_NiceUrl'), ('Lokalizace', 'WM09_Localization'),
        ('Nastavení', 'WM10_Settings'), ('Přidané vlastnosti', 'WM13_Property'), ('Kontakty', 'WM16_Contact')]
