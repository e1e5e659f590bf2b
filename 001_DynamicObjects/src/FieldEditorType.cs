/*
 * Enumerates editor kinds for a field; members are numbered from zero in declaration order (Text
 * is 0).
 */
using System;

namespace DynamicObjects
{
    public enum FieldEditorType
    {
	    Text, Default, ComboBox, ComboBoxWithValues, CheckBox, Memo, ComboMemo, Lookup, MRUEdit, Currency, Bitmap, FileName,
	    DataFromFile, Color, Password, Date, Time, DateTime, Integer, Double, HTML, ImageURL, OpenHours, ListBox, RadioButtons
    }
}
