# The opening hours that CMOpenHoursControl edits in DObjectDetail (editor OpenHours) need a field.
FIRST_ID = 1600
from spec_start import f
OBJECTS = []
MENU = []
EXTRA = {'WM05_Catalog': [f('OpenHours', 'Text', 'Otevírací doba', Editor='OpenHours')]}
