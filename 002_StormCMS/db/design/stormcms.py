# Writes, in the repository given as the first argument (default: the one this script is in):
#   002_StormCMS/resources/System/StormCMSDesign.xml   the CMS objects and the admin menu tree 100001
#   002_StormCMS/db/schema.sql, between "-- BEGIN CMS objects" and "-- END CMS objects": their tables
# from every spec_*.py module in this folder and in the folders given after the repository (each with FIRST_ID,
# OBJECTS, MENU, optionally EXTRA and EXTRA_PARAMS), in FIRST_ID order.
import sys, os, glob, importlib
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
from design import write, ddl
repo = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(os.path.abspath(__file__)), '../../..')
# spec folders: this one, then any named after the repository (a developer's own specs)
dirs = [os.path.dirname(os.path.abspath(__file__))] + sys.argv[2:]
for d in dirs[1:]: sys.path.insert(0, d)
specs = sorted((importlib.import_module(os.path.basename(p)[:-3]) for d in dirs for p in glob.glob(os.path.join(d, 'spec_*.py'))), key=lambda m: m.FIRST_ID)
import copy
objects = [o for m in specs for o in m.OBJECTS]
# a spec may add fields to objects of another (EXTRA = {object name: [fields]}) and object parameters (EXTRA_PARAMS)
for m in specs:
    for name, fields in getattr(m, 'EXTRA', {}).items():
        o = next(o for o in objects if o[0] + '_' + o[1] == name)
        o[3].extend(fields)
    for name, params in getattr(m, 'EXTRA_PARAMS', {}).items():
        o = next(o for o in objects if o[0] + '_' + o[1] == name)
        i = objects.index(o)
        objects[i] = o[:4] + (dict(o[4] or {}, **params),)
        for mm in specs:
            if o in mm.OBJECTS: mm.OBJECTS[mm.OBJECTS.index(o)] = objects[i]
tree = [(100001, None, 'Správa webu', 0, None)]
i = 0
for m in specs:
    for title, obj in m.MENU:
        tree.append((100002 + i, 100001, title, i, obj)); i += 1
write(os.path.join(repo, '002_StormCMS/resources/System/StormCMSDesign.xml'), 'StormCMSDesign', objects, tree,
      modules=[(m.FIRST_ID, m.OBJECTS) for m in specs])
p = os.path.join(repo, '002_StormCMS/db/schema.sql')
s = open(p, encoding='utf-8').read()
a, b = s.index('-- BEGIN CMS objects'), s.index('-- END CMS objects')
s = s[:a] + '-- BEGIN CMS objects (their definitions are in StormCMS.System.StormCMSDesign.xml)\n' + ddl(objects) + s[b:]
open(p, 'w', encoding='utf-8', newline='\n').write(s)
print('%d objects from %s' % (len(objects), ', '.join(m.__name__ for m in specs)))
