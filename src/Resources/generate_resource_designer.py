#!/usr/bin/env python3
"""Writes Resource.designer.cs from the resource files beside it: ids per type in name order, public.xml pins kept."""
import os
import re
import xml.etree.ElementTree as ET

HERE = os.path.dirname(os.path.abspath(__file__))
A = '{http://schemas.android.com/apk/res/android}'
TYPES = {'attr': (0x01, 'Attribute'), 'array': (0x02, 'Array'), 'color': (0x03, 'Color'), 'dimen': (0x04, 'Dimension'),
         'drawable': (0x08, 'Drawable'), 'id': (0x09, 'Id'), 'integer': (0x0a, 'Integer'), 'layout': (0x0c, 'Layout'),
         'menu': (0x0d, 'Menu'), 'raw': (0x0e, 'Raw'), 'string': (0x0f, 'String'), 'style': (0x10, 'Style')}
VALUE_TAGS = {'string': 'string', 'string-array': 'array', 'integer-array': 'array', 'array': 'array', 'integer': 'integer',
              'color': 'color', 'dimen': 'dimen', 'style': 'style'}


def field(name):
    return name.replace('.', '_')


names = {t: set() for t in TYPES}
styleables = {}
pins = {}
for folder, typ in (('layout', 'layout'), ('menu', 'menu'), ('drawable', 'drawable'), ('raw', 'raw')):
    for f in sorted(os.listdir(os.path.join(HERE, folder))):
        names[typ].add(os.path.splitext(f)[0])
        if typ in ('layout', 'menu'):
            for e in ET.parse(os.path.join(HERE, folder, f)).iter():
                m = re.match(r'@\+id/(\w+)$', e.get(A + 'id', ''))
                if m:
                    names['id'].add(m.group(1))
values = os.path.join(HERE, 'values')
for f in sorted(os.listdir(values)):
    for e in ET.parse(os.path.join(values, f)).getroot():
        if e.tag == 'public':
            pins[(e.get('type'), e.get('name'))] = int(e.get('id'), 16)
        elif e.tag == 'item':
            names[e.get('type')].add(e.get('name'))
        elif e.tag == 'attr':
            names['attr'].add(e.get('name'))
        elif e.tag == 'declare-styleable':
            styleables[e.get('name')] = [a.get('name') for a in e.findall('attr')]
            names['attr'].update(styleables[e.get('name')])
        elif e.tag in VALUE_TAGS:
            names[VALUE_TAGS[e.tag]].add(e.get('name'))

ids = {}
for (typ, name), value in pins.items():
    if name not in names.get(typ, ()):
        raise SystemExit('public.xml pins %s/%s, which no resource declares' % (typ, name))
    ids[(typ, name)] = value
for typ, (byte, _) in TYPES.items():
    used = {v & 0xffff for (t, _), v in ids.items() if t == typ and v >> 16 == 0x7f00 | byte}
    entry = 0
    for name in sorted(names[typ]):
        if (typ, name) in ids:
            continue
        while entry in used:
            entry += 1
        ids[(typ, name)] = 0x7f000000 | byte << 16 | entry
        entry += 1

out = ['[assembly: global::Android.Runtime.ResourceDesignerAttribute("CalveVia.Client.Resource", IsApplication=true)]', '',
       'namespace CalveVia.Client', '{', '\tpublic partial class Resource', '\t{']
classes = {cls: [(field(n), '0x%08x' % ids[(t, n)]) for n in sorted(names[t], key=field)] for t, (_, cls) in TYPES.items()}
classes['Styleable'] = []
for s in sorted(styleables):
    attrs = sorted(styleables[s], key=lambda a: ids[('attr', a)])
    classes['Styleable'].append((field(s), None, ', '.join('0x%08x' % ids[('attr', a)] for a in attrs)))
    classes['Styleable'] += [('%s_%s' % (field(s), field(a)), str(i)) for i, a in enumerate(attrs)]
for cls in sorted(classes):
    if not classes[cls]:
        continue
    out += ['\t\tpublic partial class %s' % cls, '\t\t{']
    for item in classes[cls]:
        if len(item) == 3:
            out.append('\t\t\tpublic static int[] %s = new int[] { %s };' % (item[0], item[2]))
        else:
            out.append('\t\t\tpublic const int %s = %s;' % item)
    out.append('\t\t}')
out += ['\t}', '}', '']
for ns in ('CalveVia.Client.Views.Order', 'ua.com.calvevia.client', 'ua.com.calvevia.online'):
    out += ['namespace %s' % ns, '{', '\tpublic partial class Resource : global::CalveVia.Client.Resource', '\t{', '\t}', '}', '']
with open(os.path.join(HERE, 'Resource.designer.cs'), 'w') as f:
    f.write('\n'.join(out[:-1]) + '\n')
