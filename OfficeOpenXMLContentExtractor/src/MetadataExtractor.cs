/*
 * Flattens the metadata of an Open XML package into one string-to-string dictionary.
 * ExtractMetadata creates the dictionary and fills it in a fixed order: extended (application)
 * properties, core properties, custom properties, then custom XML parts. Each step writes through
 * the indexer, so a key written by a later step replaces one written by an earlier step. Derived
 * classes supply the package and the four property sources, and this base class closes the package
 * on Dispose. The custom-property step makes sure an ICT_METADATA entry is present, using
 * NOT_TAGGED when no such property is found.
 */
using DocumentFormat.OpenXml.ExtendedProperties;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace OfficeOpenXMLContentExtractor
{
    /// <summary>
    /// Derived classes assign package and implement the four abstract getters; a null result from a
    /// getter means that section is absent and is skipped.
    /// </summary>
    public abstract class MetadataExtractor : IDisposable
    {
        /// <summary>
        /// Set once by Dispose(bool) so that a second call does nothing.
        /// </summary>
        private bool mDisposed = false;
        private const string ICT_METADATA = "ICT_METADATA";
        private const string NOT_TAGGED = "NOT_TAGGED";
        private const string RIGHTSWATCHMARK = "RightsWATCHMark";

        protected long mElapsedTimePackageOpen;

        protected PluginContext pluginContext;

        protected MetadataExtractor(PluginContext pluginContext)
        {
            this.pluginContext = pluginContext;
        }

        protected OpenXmlPackage package;

        protected abstract DocumentFormat.OpenXml.ExtendedProperties.Properties GetExtendedProperties();

        protected abstract DocumentFormat.OpenXml.CustomProperties.Properties GetCustomProperties();

        protected abstract PackageProperties GetCoreProperties();

        protected abstract IEnumerable<CustomXmlPart> GetCustomXMLParts();

        /// <summary>
        /// The call order decides which source wins on a shared key: a custom property named
        /// "Title" replaces the core Title, and a custom XML element named "Author" replaces the
        /// core Author.
        /// </summary>
        public void ExtractMetadata( out Dictionary<string, string> metadata)
        {
            metadata = new Dictionary<string, string>();
            GetApplicationProperties(ref metadata);
            GetCoreProperties(ref metadata);
            GetCustomProperties(ref metadata);
            GetCustomXMLProperties(ref metadata);
        }

        private void GetCustomXMLProperties(ref Dictionary<string, string> props)
        {
            foreach (CustomXmlPart customXmlPart in GetCustomXMLParts())
            {
                // The part stream is opened read-only; CloseInput = true makes disposing the
                // reader also close that stream, once per part.
                using (XmlReader metaReader = XmlReader.Create(customXmlPart.GetStream(System.IO.FileMode.Open, System.IO.FileAccess.Read), new XmlReaderSettings { CloseInput = true }))
                {
                    var customXmlDocument = XDocument.Load(metaReader);
                    // The string converts to an XName with no namespace, so only
                    // documentManagement elements without a namespace are matched, at any depth.
                    foreach (XElement topElement in customXmlDocument.Descendants("documentManagement"))
                    {
                        // Only direct children are visited, and non-element nodes such as text or
                        // comments are skipped.
                        for (var node = topElement.FirstNode; node != null; node = node.NextNode)
                        {
                            if (node is XElement)
                            {
                                XElement e = (XElement)node;
                                // The key is the local name with the namespace dropped, and the
                                // value is the concatenated text of the element and its
                                // descendants. A repeated name keeps the last value read across
                                // all parts.
                                props[e.Name.LocalName] = e.Value;
                            }
                        }
                    }
                }
            }
        }

        private void GetApplicationProperties(ref Dictionary<string, string> metadata)
        {
            // When this returns null, the step logs at FINEST and adds no keys.
            var extendedProperties = GetExtendedProperties();
            if(extendedProperties == null)
            {
                pluginContext.Logger.LogMessage(ManagedSPI.LogLevel.FINEST, "No Application properties found");
                return;
            }
            // Each present element contributes its raw text under a fixed key; absent elements add
            // no key, so callers must not expect every key to exist.
            if(extendedProperties.Application != null)
            {
                metadata["AppName"]= extendedProperties.Application.Text;
            }

            if (extendedProperties.ApplicationVersion != null)
            {
                metadata["AppVersion"] = extendedProperties.ApplicationVersion.Text;
            }
            if (extendedProperties.Characters != null)
            {
                metadata["CharCount"] = extendedProperties.Characters.Text;
            }
            if (extendedProperties.CharactersWithSpaces != null)
            {
                metadata["CharactersWithSpaces"] = extendedProperties.CharactersWithSpaces.Text;
            }
            if (extendedProperties.Company != null)
            {
                metadata["Company"] = extendedProperties.Company.Text;
            }
            if (extendedProperties.DocumentSecurity != null)
            {
                metadata["Security"] = extendedProperties.DocumentSecurity.Text;
            }
            if (extendedProperties.HyperlinksChanged != null)
            {
                metadata["HyperlinksChanged"] = extendedProperties.HyperlinksChanged.Text;
            }
            if (extendedProperties.HyperlinkBase != null)
            {
                metadata["HyperlinkBase"] = extendedProperties.HyperlinkBase.Text;
            }
            if (extendedProperties.Lines != null)
            {
                metadata["LineCount"] = extendedProperties.Lines.Text;
            }
            if (extendedProperties.LinksUpToDate != null)
            {
                metadata["LinksDirty"] = extendedProperties.LinksUpToDate.Text;
            }
            if(extendedProperties.Manager != null)
            {
                metadata["Manager"] = extendedProperties.Manager.Text;
            }
            if (extendedProperties.Pages != null)
            {
                metadata["PageCount"] = extendedProperties.Pages.Text;
            }
            if (extendedProperties.Paragraphs != null)
            {
                metadata["Parcount"] = extendedProperties.Paragraphs.Text;
            }
            if (extendedProperties.ScaleCrop != null)
            {
                metadata["ScaleCrop"] = extendedProperties.ScaleCrop.Text;
            }
            if(extendedProperties.SharedDocument != null)
            {
                metadata["SharedDoc"] = extendedProperties.SharedDocument.Text;
            }
            if (extendedProperties.Template != null)
            {
                metadata["Template"] = extendedProperties.Template.Text;
            }
            // Joins the text of each vector child with ";" and no trailing separator, so "Sheet1"
            // and "Sheet2" become "Sheet1;Sheet2", and an empty vector gives "".
            if(extendedProperties.TitlesOfParts != null)
            {
                StringBuilder titlesOfParts = new StringBuilder();
                // The flag puts a separator before every item except the first.
                bool first = true;
                foreach (var title in extendedProperties.TitlesOfParts.VTVector.ChildElements)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        titlesOfParts.Append(";");
                    }
                    titlesOfParts.Append(title.InnerText);
                }
                metadata["TitlesOfParts"] = titlesOfParts.ToString();
            }
            if (extendedProperties.TotalTime != null)
            {
                metadata["EditTime"] = extendedProperties.TotalTime.Text;
            }
            if (extendedProperties.Words != null)
            {
                metadata["WordCount"] = extendedProperties.Words.Text;
            }
        }

        private void GetCoreProperties(ref Dictionary<string, string> metadata)
        {
            var coreProperties = GetCoreProperties();
            if(coreProperties == null)
            {
                pluginContext.Logger.LogMessage(ManagedSPI.LogLevel.FINEST, "No Application properties found");
                return;
            }
            if(coreProperties.Category != null)
            {
                metadata["Category"] = coreProperties.Category;
            }
            if (coreProperties.ContentStatus != null)
            {
                metadata["ContentStatus"] = coreProperties.ContentStatus;
            }
            if (coreProperties.ContentType != null)
            {
                metadata["ContentType"] = coreProperties.ContentType;
            }
            // Date values are stored as the decimal string of ToFileTimeUtc, which counts
            // 100-nanosecond intervals since the Windows file-time epoch; a date before that epoch
            // makes the conversion throw.
            if (coreProperties.Created != null)
            {
                metadata["Create_DTM"] = coreProperties.Created.Value.ToFileTimeUtc().ToString();
            }
            if (coreProperties.Creator != null)
            {
                metadata["Author"] = coreProperties.Creator;
            }
            if (coreProperties.Description != null)
            {
                metadata["Description"] = coreProperties.Description;
            }
            if (coreProperties.Identifier != null)
            {
                metadata["Identifier"] = coreProperties.Identifier;
            }
            if (coreProperties.Keywords != null)
            {
                metadata["Keywords"] = coreProperties.Keywords;
            }
            if (coreProperties.Language != null)
            {
                metadata["Language"] = coreProperties.Language;
            }
            if (coreProperties.LastModifiedBy != null)
            {
                metadata["LastAuthor"] = coreProperties.LastModifiedBy;
            }
            if (coreProperties.LastPrinted != null)
            {
                metadata["LastPrinted"] = coreProperties.LastPrinted.Value.ToFileTimeUtc().ToString();
            }
            if (coreProperties.Modified != null)
            {
                metadata["LastSave_DTM"] = coreProperties.Modified.Value.ToFileTimeUtc().ToString();
            }
            if (coreProperties.Revision != null)
            {
                metadata["RevNumber"] = coreProperties.Revision;
            }
            if (coreProperties.Subject != null)
            {
                metadata["Subject"] = coreProperties.Subject;
            }
            if (coreProperties.Title != null)
            {
                metadata["Title"] = coreProperties.Title;
            }
            if (coreProperties.Version != null)
            {
                metadata["Version"] = coreProperties.Version;
            }
        }

        private void GetCustomProperties(ref Dictionary<string, string> metadata)
        {
            // The finally block runs on the null return, on normal completion and when enumeration
            // throws. Any exception still propagates, but the ICT_METADATA default is already in
            // the dictionary.
            try
            {
                var props = GetCustomProperties();
                if(props == null)
                {
                    pluginContext.Logger.LogMessage(ManagedSPI.LogLevel.FINEST, "No Application properties found");
                    return;
                }
                // Each custom property is keyed by its name attribute; a repeated name keeps the
                // last value.
                foreach (CustomDocumentProperty property in props)
                {
                    // Check to see if this custom document properties was
                    // generated by RightsWATCH
                    string propName = property.Name.Value;
                    // A property named like RIGHTSWATCHMARK, compared ordinal and ignoring case,
                    // is stored under ICT_METADATA instead of its own name.
                    if (propName.Equals(RIGHTSWATCHMARK, StringComparison.OrdinalIgnoreCase))
                    {
                        propName = ICT_METADATA;
                    }
                    // InnerText joins all text inside the property element, which is its typed
                    // value child, regardless of that child's type.
                    metadata[propName] = property.InnerText;
                }
            }
            finally
            {
                // The application and core keys never equal ICT_METADATA, so the key can only come
                // from this loop, either as the renamed mark or as a property literally named
                // ICT_METADATA.
                if (!metadata.ContainsKey(ICT_METADATA))
                {
                    metadata[ICT_METADATA] = NOT_TAGGED;
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Cleanup runs through Dispose(true), and SuppressFinalize stops any derived finalizer
        /// from running it again.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// When disposing is false, only the flag is set and package is left alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (mDisposed)
            {
                // Do not dispose more than once
                return;
            }
            if (disposing)
            {
                // Clearing the field after Close means later code sees no package rather than a
                // closed one.
                if (package != null)
                {
                    package.Close();
                    package = null;
                }
            }

            mDisposed = true;
        }

        #endregion
    }
}
