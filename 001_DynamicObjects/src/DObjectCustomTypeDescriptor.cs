/*
 * Extends a type descriptor so that, besides the properties the parent descriptor reports, a
 * DObject instance also exposes one PropertyDescriptor for each entry in its Properties, taken
 * from that property's Field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace DynamicObjects {
	public class DObjectCustomTypeDescriptor : CustomTypeDescriptor {
		private List<PropertyDescriptor> customFields = new List<PropertyDescriptor>();
		
    /// <summary>
    /// The instance must be a DObject and each Field must cast to PropertyDescriptor, or the casts
    /// throw; the descriptors are collected once here.
    /// </summary>
    public DObjectCustomTypeDescriptor(ICustomTypeDescriptor parent, object instance): base(parent) {
            DObject dobject = (DObject)instance;
            customFields.AddRange(dobject.Properties.Select(p => (PropertyDescriptor)p.Field));
    }

    public override PropertyDescriptorCollection GetProperties() {
			List<PropertyDescriptor> props = new List<PropertyDescriptor>();
			foreach (PropertyDescriptor prop in base.GetProperties()) {
				props.Add(prop);
			}
			// Base properties come first and the dynamic ones are appended after, with no check
			// for duplicate names.
			props.AddRange(customFields);
			return new PropertyDescriptorCollection(props.ToArray());
		}


		public override PropertyDescriptorCollection GetProperties(Attribute[] attributes) {
			List<PropertyDescriptor> props = new List<PropertyDescriptor>();
      foreach (PropertyDescriptor prop in base.GetProperties(attributes)) {
				props.Add(prop);
			} 
			// The attribute filter reaches only the base properties; the dynamic ones are always
			// appended.
			props.AddRange(customFields);
			return new PropertyDescriptorCollection(props.ToArray());
		}

  
  }
}
