# Writes a design resource: DataSet XML with inline schema (the layout DatasetBinder.Read reads) holding the
# SD01/SD02/SD10/SD11 rows that StormDBDataBinder.AddDefinitions turns into object definitions.
from xml.sax.saxutils import escape
I,S='xs:int','xs:string'
TABLES = {
 'SD01_Object': [('SD01_id',I),('SD01_activity',I),('SD01_Prefix',S),('SD01_Name',S),('SD01_Title',S)],
 'SD02_Property': [('SD02_id',I),('SD02_activity',I),('SD02_SD01_id',I),('SD02_Index',I),('SD02_Name',S),('SD02_Required',I),
   ('SD02_Type',I),('SD02_DefaultValue',S),('SD02_Editor',I),('SD02_Title',S),('SD02_GroupName',S),('SD02_LinkObject',S),
   ('SD02_LinkKey',S),('SD02_LinkIndex',I),('SD02_LinkTitle',S),('SD02_LinkTextFormat',S)],
 'SD10_Parameter': [('SD10_id',I),('SD10_activity',I),('SD10_SD01_id',I),('SD10_SD02_id',I),('SD10_SD11_id',I),('SD10_Name',S),('SD10_Value',S)],
 'SD11_Tree': [('SD11_id',I),('SD11_activity',I),('SD11_SD11_id',I),('SD11_Typ',I),('SD11_Title',S),('SD11_Index',I),('SD11_SD01_id',I),('SD11_Object',S)],
}
TYPES = dict(String=1,Integer=2,Boolean=3,Float=4,Double=5,DateTime=6,LongString=7,Text=8,BinaryData=9,LongInt=10)
EDITORS = dict(Text=0,Default=1,ComboBox=2,ComboBoxWithValues=3,CheckBox=4,Memo=5,ComboMemo=6,Lookup=7,MRUEdit=8,Currency=9,Bitmap=10,
  FileName=11,DataFromFile=12,Color=13,Password=14,Date=15,Time=16,DateTime=17,Integer=18,Double=19,HTML=20,ImageURL=21,OpenHours=22)

SQLTYPES = dict(String='varchar(255)', Integer='integer', Boolean='integer', Float='double precision', Double='double precision',
  DateTime='timestamp', LongString='varchar(4000)', Text='text', BinaryData='bytea', LongInt='bigint')

def ddl(objects):
    """CREATE TABLE statements (PostgreSQL, unquoted names) for the objects of a spec."""
    out = []
    for prefix, name, title, fields, params in objects:
        cols = ['%s_id integer PRIMARY KEY' % prefix, '%s_activity integer DEFAULT 1' % prefix]
        for f in fields:
            fname = f.get('Name') or (f['LinkObject'][:4] + '_id')
            t = SQLTYPES[f.get('Type', 'Integer' if 'LinkObject' in f else 'String')]
            default = ' DEFAULT %s' % f['DefaultValue'] if f.get('DefaultValue') not in (None, '') and t == 'integer' else ''
            cols.append('%s_%s %s%s' % (prefix, fname, t, default))
        line, lines = '', []
        for c in cols:
            if len(line) + len(c) > 110: lines.append(line.rstrip()); line = '  '
            line += c + ', '
        lines.append(line.rstrip(', '))
        out.append('CREATE TABLE %s_%s (' % (prefix, name) + '\n'.join(lines) + ');')
    return '\n'.join(out) + '\n'

def write(path, root, objects, tree=(), first_id=1, tree_params=(), modules=None):
    """objects: list of (prefix, name, title, fields, params); a field is a dict: Name, Type (name), Title, and optionally
    Editor (name), Required, DefaultValue, GroupName, LinkObject, LinkKey, LinkIndex, LinkTitle, LinkTextFormat,
    Params (dict of field parameters). params: dict of object parameters.
    tree: list of (id, parent id or None, title, index, object name or None); tree_params: (tree id, name, value)."""
    rows = {t: [] for t in TABLES}
    ids = {}
    # modules: [(first_id, objects)], each numbered from its own first id so that specs stay apart
    numbered = [(m_first + n, m_first, o) for m_first, objs in (modules or [(first_id, objects)]) for n, o in enumerate(objs)]
    counters = {}
    for oid, m_first, (prefix, name, title, fields, params) in numbered:
        pid, par = counters.get(m_first, (m_first * 10, m_first * 10))
        ids[prefix + '_' + name] = oid
        rows['SD01_Object'].append(dict(SD01_id=oid, SD01_activity=1, SD01_Prefix=prefix, SD01_Name=name, SD01_Title=title))
        for k, v in (params or {}).items():
            par += 1
            rows['SD10_Parameter'].append(dict(SD10_id=par, SD10_activity=1, SD10_SD01_id=oid, SD10_Name=k, SD10_Value=v))
        for i, f in enumerate(fields):
            pid += 1
            f = dict(f)
            r = dict(SD02_id=pid, SD02_activity=1, SD02_SD01_id=oid, SD02_Index=f.pop('Index', i))
            r['SD02_Type'] = TYPES[f.pop('Type', 'Integer' if 'LinkObject' in f else 'String')]
            if 'Editor' in f: r['SD02_Editor'] = EDITORS[f.pop('Editor')]
            elif 'LinkObject' in f: r['SD02_Editor'] = EDITORS['Lookup']
            for k, v in f.pop('Params', {}).items():
                par += 1
                rows['SD10_Parameter'].append(dict(SD10_id=par, SD10_activity=1, SD10_SD02_id=pid, SD10_Name=k, SD10_Value=v))
            for k, v in f.items(): r['SD02_' + k] = v
            r.setdefault('SD02_Name', '')
            rows['SD02_Property'].append(r)
        counters[m_first] = (pid, par)
    par = max([p for _, p in counters.values()] + [first_id * 10]) + 1000
    for (tid, parent, title, index, obj) in tree:
        r = dict(SD11_id=tid, SD11_activity=1, SD11_Typ=1, SD11_Title=title, SD11_Index=index)
        if parent: r['SD11_SD11_id'] = parent
        if obj: r['SD11_SD01_id'] = ids[obj]
        rows['SD11_Tree'].append(r)
    for (tid, name, value) in tree_params:
        par += 1
        rows['SD10_Parameter'].append(dict(SD10_id=par, SD10_activity=1, SD10_SD11_id=tid, SD10_Name=name, SD10_Value=value))
    out = ['<?xml version="1.0" standalone="yes"?>', '<%s>' % root,
     '  <xs:schema id="%s" xmlns="" xmlns:xs="http://www.w3.org/2001/XMLSchema" xmlns:msdata="urn:schemas-microsoft-com:xml-msdata">' % root,
     '    <xs:element name="%s" msdata:IsDataSet="true" msdata:UseCurrentLocale="true">' % root, '      <xs:complexType>',
     '        <xs:choice minOccurs="0" maxOccurs="unbounded">']
    for t, cols in TABLES.items():
        out += ['          <xs:element name="%s">' % t, '            <xs:complexType>', '              <xs:sequence>']
        out += ['                <xs:element name="%s" type="%s" minOccurs="0" />' % c for c in cols]
        out += ['              </xs:sequence>', '            </xs:complexType>', '          </xs:element>']
    out += ['        </xs:choice>', '      </xs:complexType>', '    </xs:element>', '  </xs:schema>']
    for t, cols in TABLES.items():
        for r in rows[t]:
            out.append('  <%s>' % t)
            for c, _ in cols:
                if c in r and r[c] not in ('', None): out.append('    <%s>%s</%s>' % (c, escape(str(r[c])), c))
            out.append('  </%s>' % t)
    out.append('</%s>' % root)
    open(path, 'w', encoding='utf-8', newline='\n').write('\n'.join(out) + '\n')
