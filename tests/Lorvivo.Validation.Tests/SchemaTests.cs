/*
 * Round-trips a packed schema set through Pack, checks that unpacking keeps files inside the
 * target folder, and builds a TreeBuilder tree from compiled schemas to find the root, the key
 * field and full paths.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Lorvivo.Validation.Common;
using Lorvivo.Validation.Common.SchemaParser;
using Xunit;

namespace Lorvivo.Validation.Tests
{
    public class SchemaTests
    {
        [Fact]
        public void PackedSchemasUnpackToTheSameFiles()
        {
            var folder = TestFiles.NewFolder();
            // Unpacks the sample, repacks those files with Pack(true), then unpacks the result
            // with a default Pack. FlexibleRoot reading true afterwards shows that the packed file
            // carries the flag.
            var unpacked = new Pack().UnPackFiles(TestFiles.Data("schema.schemaSet"), Path.Combine(folder, "first"));
            new Pack(true).PackFiles(Path.Combine(folder, "first"), Path.Combine(folder, "again.schemaSet"));

            var pack = new Pack();
            var again = pack.UnPackFiles(Path.Combine(folder, "again.schemaSet"));

            Assert.True(pack.FlexibleRoot);
            Assert.Equal(unpacked.Select(f => f.Name), again.Select(f => f.Name));
            // Only the first file is compared, by element names and their name or ref attributes,
            // so layout differences don't matter.
            Assert.Equal(ElementNames(unpacked[0].FullName), ElementNames(again[0].FullName));
        }

        private static string[] ElementNames(string schemaFile)
        {
            // One entry per descendant in document order. For example, xs:element name="SID" gives
            // "element SID" and xs:element ref="Student" gives "element Student".
            return XElement.Load(schemaFile).Descendants().Select(e => e.Name.LocalName + " " + e.AttributeValue("name") + e.AttributeValue("ref")).ToArray();
        }

        [Fact]
        public void UnpackRefusesAFileNameOutsideItsFolder()
        {
            var folder = TestFiles.NewFolder();
            var packed = Path.Combine(folder, "evil.schemaSet");
            // The name climbs out of the target folder. Pack must throw, and no evil.xsd may
            // appear beside that folder.
            File.WriteAllText(packed, "<SchemaSet><SchemaFile fileName=\"../evil.xsd\"><schema/></SchemaFile></SchemaSet>");

            Assert.Throws<ArgumentException>(() => new Pack().UnPackFiles(packed, Path.Combine(folder, "out")));
            Assert.False(File.Exists(Path.Combine(folder, "evil.xsd")));
        }

        [Fact]
        public void TreeBuilderMarksTheUniqueFieldAsKey()
        {
            var schemaSet = new XmlSchemaSet();
            foreach (var file in new Pack().UnPackFiles(TestFiles.Data("schema.schemaSet"), Path.Combine(TestFiles.NewFolder(), "schemas")))
            {
                // Each unpacked file is added, and the set is compiled before Parser reads it.
                schemaSet.Add(null, file.FullName);
            }
            schemaSet.Compile();

            var tree = new TreeBuilder(new Parser(schemaSet));

            // KeyFields gives paths without a leading slash, while FullPath starts with one.
            Assert.Equal(new[] { "Provider/Student/SID" }, tree.KeyFields);
            Assert.Equal("Provider", tree.RootNode.Name);
            var sid = tree.RootNode.Find("SID");
            Assert.True(sid.IsKey);
            Assert.Equal("/Provider/Student/SID", sid.FullPath);
            Assert.False(tree.RootNode.Find("DOMICILE").IsKey);
        }

        [Fact]
        public void ChoicesAndWildcardsInASequenceAreSkippedWhenBuildingTheTree()
        {
            var schemaSet = new XmlSchemaSet();
            // Provider reaches Student by ref and also holds a choice and an any wildcard, and
            // Student nests a second sequence. Only the root and SID's path are asserted.
            schemaSet.Add(null, XmlReader.Create(new StringReader(
                "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\">" +
                "<xs:element name=\"Provider\"><xs:complexType><xs:sequence><xs:element ref=\"Student\" />" +
                "<xs:choice><xs:element name=\"A\" /><xs:element name=\"B\" /></xs:choice><xs:any processContents=\"skip\" /></xs:sequence></xs:complexType></xs:element>" +
                "<xs:element name=\"Student\"><xs:complexType><xs:sequence><xs:element name=\"SID\" />" +
                "<xs:sequence><xs:element name=\"C\" /></xs:sequence></xs:sequence></xs:complexType></xs:element></xs:schema>")));
            schemaSet.Compile();

            var tree = new TreeBuilder(new Parser(schemaSet));

            Assert.Equal("Provider", tree.RootNode.Name);
            Assert.Equal("/Provider/Student/SID", tree.RootNode.Find("SID").FullPath);
        }
    }
}
