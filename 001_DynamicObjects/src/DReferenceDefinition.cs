using System;
using System.Collections.Generic;

namespace DynamicObjects
{
    #region DReferenceDefinitions
    /// <summary>
    /// Definition of reference
    /// </summary>
    [Serializable]
    public class DReferenceDefinition : IComparable
    {
        /// <summary>
        /// Reference name
        /// </summary>
        public string Name;

        /// <summary>
        /// owner Key field
        /// </summary>
        public string KeyFieldName;

        private DObjectDefinition referencedObjectDefinition = null;

        /// <summary>
        /// Referenced Object definition
        /// </summary>
        public DObjectDefinition ReferencedObjectDefinition
        {
            // Resolved lazily from the owner's binder on first read, then cached; needs
            // ObjectDefinition set.
            get
            {
                if (referencedObjectDefinition == null)
                    referencedObjectDefinition = ObjectDefinition.binder.GetDefinition(ReferencedObjectName);
                return referencedObjectDefinition;
            }
        }

        /// <summary>
        /// Referenced Object name
        /// </summary>
        public string ReferencedObjectName;

        /// <summary>
        /// Referenced Field name
        /// </summary>
        public string ReferencedFieldName;

        /// <summary>
        /// Owner ObjectDefinition
        /// </summary>
        public DObjectDefinition ObjectDefinition;

        private string referenceTitle = "";

        /// <summary>
        /// Human readable reference title
        /// </summary>
        public string ReferenceTitle
        {
            get
            {
                // An explicit title wins, then the owner definition's display name, then the
                // referenced object name.
                if (referenceTitle != "")
                    return referenceTitle;
                if (ObjectDefinition != null)
                    return ObjectDefinition.DisplayName;
                return ReferencedObjectName;
            }
            set
            {
                referenceTitle = value;
            }
        }

        /// <summary>
        /// Format of referenced object text
        /// </summary>
        public string ReferenceTextFormat = "";

        /// <summary>
        /// index for ordering references
        /// </summary>
        public int ReferenceIndex = 0;
        #region IComparable Members

        /// <summary>
        /// Comparer
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int CompareTo(object obj)
        {
            // Orders by Name; SlavesList keys on this, so two references with the same name
            // collide there.
            if (obj == this)
                return 0;
            DReferenceDefinition other = obj as DReferenceDefinition;
            return Name.CompareTo(other.Name);
        }

        #endregion
    }

    #endregion

}
