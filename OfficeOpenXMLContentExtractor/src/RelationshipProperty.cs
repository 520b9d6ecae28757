using System;
using System.IO.Packaging;

namespace OfficeOpenXMLContentExtractor {
    /// <summary>
    /// A relationship property
    /// </summary>
    /// 
    public struct RelationshipProperty {
        /// <summary>
        /// Specifies the identifier of the relationship.
        /// </summary>
        public String Id;
        /// <summary>
        /// Specifies the type of the relationship (HTTP).
        /// </summary>
        public String RelationshipType;
        /// <summary>
        /// Specifies the target mode of the relationship.
        /// </summary>
        public TargetMode TargetMode;
        /// <summary>
        /// Specifies the target URI of the relationship.
        /// </summary>
        public Uri TargetUri;
    }
}
