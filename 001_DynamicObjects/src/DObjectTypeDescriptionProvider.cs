/*
 * Builds type descriptors for DObject: each request for a specific instance gets the default
 * descriptor wrapped in DObjectCustomTypeDescriptor, while type-only requests get the default
 * descriptor unchanged.
 */
using System;
using System.ComponentModel;

namespace DynamicObjects
{
    public class DObjectTypeDescriptionProvider : TypeDescriptionProvider
    {
        static TypeDescriptionProvider defaultTypeProvider =
            TypeDescriptor.GetProvider(typeof(DObject));

        public DObjectTypeDescriptionProvider() : base(defaultTypeProvider) { }

        public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
        {
            ICustomTypeDescriptor baseDescriptor = base.GetTypeDescriptor(objectType, instance);

            // Type-level queries pass no instance, so there is nothing to wrap.
            if (instance != null)
            {
                return new DObjectCustomTypeDescriptor(baseDescriptor, instance);
            }

            return baseDescriptor;
        }
    }
}
