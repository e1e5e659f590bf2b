# The rating that cm_action=ajax_rating keeps on a product
# (RatingProperty, RatingCountProperty; averaged as doubles).
FIRST_ID = 1800
from spec_start import f
OBJECTS = []
MENU = []
EXTRA = {'WM05_Catalog': [f('Rating', 'Double', 'Hodnocení'), f('RatingCount', 'Double', 'Počet hodnocení')]}
