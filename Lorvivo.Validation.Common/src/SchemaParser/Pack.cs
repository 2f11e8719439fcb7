using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Lorvivo.Validation.Common.SchemaParser
{
    /// <summary>
    /// Handles pack and unpack of Schema collections to and from a single file
    /// </summary>
    public class Pack
    {
        /// <summary>
        /// Flags the presence of FlexibleRoot declaration in element in the SchemaSet element of the collection
        /// </summary>
        public bool FlexibleRoot;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="flexibleRoot">Includes a FlexibleRoot declaration in the SchemaSet element</param>
        public Pack(bool flexibleRoot = false)
        {
            FlexibleRoot = flexibleRoot;
        }

        /// <summary>
        /// Pack a set of schema files into one 
        /// </summary>
        /// <param name="path">Where the schema directory is on the disk</param>
        /// <param name="packedFile">Result file</param>
        public void PackFiles(string path, string packedFile)
        {
            // Create result
            using (var writer = new XmlTextWriter(packedFile, Encoding.UTF8))
            {
                writer.WriteStartDocument();
                // UnPackFiles relies on this root name and on the SchemaFile/fileName layout
                // written below, so both sides must change together.
                writer.WriteStartElement(@"SchemaSet");
                if (FlexibleRoot)
                {
                    writer.WriteElementString(@"FlexibleRootElement", null);
                }

                var schemasDirectoryInfo = new DirectoryInfo(path);
                // Every file in the folder is read as a schema, so a file that is not one makes
                // XmlSchema.Read fail and stops the pack. Subfolders are not included.
                var files = schemasDirectoryInfo.EnumerateFiles().ToList();
                foreach (var fileInfo in files)
                {
                    // Open a file for reading and read the schema in it
                    using (var schemaFile = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read))
                    {
                        var readSchema = XmlSchema.Read(schemaFile, null);

                        // Write the Schema File element and schema to the result file
                        writer.WriteStartElement("SchemaFile");
                        writer.WriteAttributeString("fileName", fileInfo.Name);
                        // The schema is written back through XmlSchema, so the packed form is a
                        // serialisation of the parsed schema and not a byte copy of the file.
                        readSchema.Write(writer);
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndDocument();
                writer.Flush();
            }
        }

        /// <summary>
        /// Unpack a packed file into schemas
        /// </summary>
        /// <param name="packedFile">The packed schemas, preferred extension is .schemaSet</param>
        /// <param name="outputPath">A folder to unpack into. If null or blank a folder will be created based on file name with Files appended</param>
        /// <returns>List of FileInfo</returns>
        public List<FileInfo> UnPackFiles(string packedFile, string outputPath = null)
        {
            // Any existing output folder is deleted with its contents before unpacking, so the
            // previous files there are lost. With no path given, "x.schemaSet" unpacks into
            // "x.schemaSetFiles".
            var outputPathName = string.IsNullOrWhiteSpace(outputPath) ? packedFile + "Files" : outputPath;
            if (Directory.Exists(outputPathName))
            {
                Directory.Delete(outputPathName, true);
            }
            Directory.CreateDirectory(outputPathName);
            var xDocument = XDocument.Load(packedFile);
            var set = xDocument.Element("SchemaSet");
            if (set == null)
            {
                throw new System.ArgumentException(packedFile + @" does not contain a SchemaSet root element");
            }
            this.FlexibleRoot = (set.Element(@"FlexibleRootElement") != null);
            // A trailing separator is added so the check below cannot accept a sibling folder that
            // only shares the prefix, such as "outFiles2" for "outFiles".
            var outputRoot = Path.GetFullPath(outputPathName).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var schemaFiles = set.Elements(@"SchemaFile");
            foreach (var schemaFile in schemaFiles)
            {
                // A SchemaFile without a fileName attribute throws NullReferenceException here.
                var fileName = schemaFile.Attribute("fileName").Value;
                var filePathAndName = Path.Combine(outputPathName, fileName);
                if (!Path.GetFullPath(filePathAndName).StartsWith(outputRoot, System.StringComparison.OrdinalIgnoreCase))
                {
                    throw new System.ArgumentException(packedFile + @" contains a SchemaFile node with a file name outside the output folder");
                }
                // Only the first child node is written. If it is whitespace or a comment rather
                // than the schema element, that is what gets written.
                var schemaNode = schemaFile.FirstNode;
                if (schemaNode == null)
                {
                    throw new System.ArgumentException(packedFile + @" contains a SchemaFile node with no schema element");
                }
                using (var writer = new XmlTextWriter(filePathAndName, Encoding.UTF8))
                {
                    schemaNode.WriteTo(writer);
                }
            }
            // The list covers everything in the folder after unpacking, not only the files written
            // by this call.
            return FileList(outputPathName);
        }

        private static List<FileInfo> FileList(string outputPathName)
        {
            var directoryInfo = new DirectoryInfo(outputPathName);
            return directoryInfo.EnumerateFiles().ToList();
        }
    }
}
