/*
 * Covers several unrelated utility helpers: file serialisation, hashing, translation lookup
 * through parent cultures, and merging CSS into an XSL stylesheet. Each test builds its own
 * inputs. The translation and XSL tests go through process-wide managers:
 * TranslationManager.Current and the merge manager, which keeps what it generates.
 */
using System;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Xml;
using System.Xml.Xsl;
using Sage.Common.Xsl;
using Sage.Utilities;
using Sage.Utilities.Globalization;
using Xunit;

namespace Foundation.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void FileSerializeRoundTrips_AndAMissingFileLoadsAsDefault()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var serializer = new FileSerialize<string[]>();
            // A missing file loads as null, the default for string[], rather than throwing.
            Assert.Null(serializer.Load(file));
            serializer.Save(new[] { "a", "b" }, file);
            Assert.Equal(new[] { "a", "b" }, serializer.Load(file));
        }

        [Fact]
        public void FileSerializeSaveIntoAMissingFolderThrows()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "f");
            // Save runs on a task so that Wait can bound the test at ten seconds. Wait rethrows
            // the failure wrapped in an AggregateException whose inner exception is the
            // DirectoryNotFoundException.
            var save = System.Threading.Tasks.Task.Run(() => new FileSerialize<string[]>().Save(new[] { "a" }, file));
            var e = Assert.Throws<AggregateException>(() => save.Wait(10000));
            Assert.IsType<DirectoryNotFoundException>(e.InnerException);
        }

        [Fact]
        public void ComputeHashIsLowercaseMD5Hex()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", HashHelper.ComputeHash("abc"));
        }

        class FrenchTexts : ResourceManager
        {
            public static ResourceManager ResourceManager => new FrenchTexts();
            /// <summary>
            /// Only fr.txt has text. Each line is a source string and its translation separated by
            /// a semicolon, and the middle line has no semicolon.
            /// </summary>
            public override string GetString(string name) => name == "fr.txt" ? "Hello;Bonjour\nBad line\nBye;Au revoir" : null;
        }

        [DefaultCulture("en")]
        [TranslationResources(typeof(FrenchTexts))]
        [TranslationFile("fr.txt", "fr")]
        class Application { }

        [Fact]
        public void TranslatesThroughTheParentCulture_AndNotTheDefaultOne()
        {
            // Translations are registered under the key "app". fr-CA has no file of its own and is
            // served by its parent culture fr, while the default culture en gives no translation.
            Assert.Empty(TranslationManager.Current.LoadFromType("app", typeof(Application)));
            Assert.Equal("Bonjour", TranslationManager.Current.GetTranslationProvider("app", new CultureInfo("fr-CA")).TranslateString("Hello"));
            Assert.Null(TranslationManager.Current.GetLocalizedString("app", "Hello", new CultureInfo("en")));
        }

        [Fact]
        public void MergedXslWritesTheCssIntoTheHead_AndNoXslGivesNull()
        {
            const string xsl = "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>" +
                "<xsl:output method='xml' omit-xml-declaration='yes'/><xsl:template match='/'><html><head><title>t</title></head><body/></html></xsl:template></xsl:stylesheet>";
            var merged = XSLCSSMergeManager.GenerateOutput("t.xsl", xsl, "t.css", "body{color:red}");
            // GenerateOutput keeps the merged text, so GetOutput for the same pair of names
            // returns the very same string instance.
            Assert.Same(merged, XSLCSSMergeManager.GetOutput("t.xsl", "t.css"));

            var transform = new XslCompiledTransform();
            transform.Load(XmlReader.Create(new StringReader(merged)));
            var html = new StringWriter();
            transform.Transform(XmlReader.Create(new StringReader("<a/>")), null, html);
            // The CSS lands inside head as a style element after the title. A null stylesheet
            // gives a null result.
            Assert.Equal("<html><head><title>t</title><style type=\"text/css\">body{color:red}</style></head><body /></html>", html.ToString());
            Assert.Null(XSLCSSMergeManager.GenerateOutput("none.xsl", null, "t.css", "body{}"));
        }
    }
}
