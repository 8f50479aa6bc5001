/*
 * Reads a command given as XML, and for the one command it accepts opens the named XPS package and
 * returns an XML summary of its contents. The walk goes from the package's fixed-representation
 * relationships to each document sequence, then to its documents, then to their pages. Page size
 * and each glyph run's origin and text are copied into Document, Page and Text elements. The
 * package stays open until the whole result is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;

namespace Sap.HigherComponents.XPSAnalyserLib
{
    public static class XPSAnalyser
    {
        const string FixedRepresentation = "http://schemas.microsoft.com/xps/2005/06/fixedrepresentation";
        static readonly XNamespace Xps = "http://schemas.microsoft.com/xps/2005/06";

        // command: <Command><Name>Analyse</Name><Parameters><Filename>...</Filename></Parameters></Command>
        public static string ExecuteXPSCommand(string command)
        {
            // Only the Name and Parameters/Filename children are read, and any other content of
            // the command is ignored.
            XElement commandElement = XElement.Parse(command);
            string name = (string)commandElement.Element("Name");
            if (name != "Analyse")
                throw new NotSupportedException("Unknown command: " + name);
            // The returned text is the Analysis element serialized with indentation, as
            // XElement.ToString does.
            return Analyse((string)commandElement.Element("Parameters").Element("Filename")).ToString();
        }

        static XElement Analyse(string fileName)
        {
            using (Package package = Package.Open(fileName, FileMode.Open, FileAccess.Read))
            {
                // Documents from every sequence in the package go side by side under this one
                // root.
                XElement analysis = new XElement("Analysis", new XAttribute("Filename", fileName));
                foreach (PackageRelationship relationship in package.GetRelationshipsByType(FixedRepresentation))
                {
                    // The relationship target is resolved against the package root, so it becomes
                    // an absolute part name such as /FixedDocumentSequence.fdseq that GetPart can
                    // find.
                    Uri sequenceUri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), relationship.TargetUri);
                    foreach (Uri documentUri in Sources(package, sequenceUri, "DocumentReference"))
                    {
                        XElement document = new XElement("Document", new XAttribute("Source", documentUri));
                        foreach (Uri pageUri in Sources(package, documentUri, "PageContent"))
                        {
                            XElement page = Load(package, pageUri);
                            // Descendants also finds Glyphs nested in a Canvas. An attribute that
                            // is missing comes back as null and is left out, because XElement
                            // skips null content. The constructor enumerates the Select at once,
                            // so every page is read before the package is disposed.
                            document.Add(new XElement("Page", new XAttribute("Source", pageUri), page.Attribute("Width"), page.Attribute("Height"),
                                page.Descendants(Xps + "Glyphs").Select(glyphs => new XElement("Text", glyphs.Attribute("OriginX"), glyphs.Attribute("OriginY"), (string)glyphs.Attribute("UnicodeString")))));
                        }
                        analysis.Add(document);
                    }
                }
                return analysis;
            }
        }

        // The part names that the Source of each such element in the part refers to, relative or absolute.
        static IEnumerable<Uri> Sources(Package package, Uri partUri, string elementName)
        {
            // For example, with a partUri of /Documents/1/FixedDocument.fdoc, a Source of
            // Pages/1.fpage resolves to /Documents/1/Pages/1.fpage, and /Documents/1/Pages/2.fpage
            // stays as it is.
            return Load(package, partUri).Elements(Xps + elementName)
                .Select(reference => PackUriHelper.ResolvePartUri(partUri, new Uri((string)reference.Attribute("Source"), UriKind.Relative)));
        }

        /// <summary>
        /// Reads the whole part into memory so that its stream can be closed before the caller
        /// walks the tree.
        /// </summary>
        static XElement Load(Package package, Uri partUri)
        {
            using (Stream stream = package.GetPart(partUri).GetStream(FileMode.Open, FileAccess.Read))
                return XElement.Load(stream);
        }
    }
}
