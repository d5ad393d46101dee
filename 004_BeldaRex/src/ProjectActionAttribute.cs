using System;

namespace BeldaRex {
    /// <summary>
    /// Applies to properties, fields and events. Only the flag is stored; how IsRequired is acted
    /// on is decided by whatever reads the attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public class ProjectActionAttribute : Attribute {
        bool isRequired = true;
        /// <summary>
        /// <para>
        /// Marks a property or field as requiring a sync action
        /// </para>
        /// </summary>
        public ProjectActionAttribute(bool required) { isRequired = required; }
        ///<summary>
        /// True if the property requires a project sync
        ///</summary>
        public bool IsRequired {
            get { return isRequired; }
        }
    }
}
