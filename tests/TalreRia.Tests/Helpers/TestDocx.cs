/*
 * Builds a minimal Word package by hand as a zip archive: content types, the package relationship
 * to word/document.xml, the document body, its relationship file and one header part. The section
 * properties name the header by id rIdH, and document.xml.rels maps that id to the absolute target
 * "/word/header1.xml". A local helper writes each part as its own entry. The archive is closed
 * when the method ends, so the file is complete by the time the caller gets the path back.
 */
using System.IO.Compression;

namespace TalreRia.Tests.Helpers;

/// <summary>Writes a small .docx: a title in bold 18pt, a red run, an "auto" coloured run, a hidden run, a table, and a header part named by an absolute path.</summary>
internal static class TestDocx
{
    public static string Write(string path)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each entry's writer is disposed before the next entry is created, because a ZipArchive
        // in Create mode allows only one entry stream open at a time.
        void Put(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(xml); }
        // The Defaults type parts by extension. Only document.xml gets an Override as the main
        // document, so header1.xml is typed only through the xml Default.
        Put("[Content_Types].xml", """<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/word/document.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"/></Types>""");
        Put("_rels/.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="word/document.xml"/></Relationships>""");
        // w:sz counts half-points, so 36 gives 18pt. xml:space="preserve" keeps the trailing space
        // of "Red terms ", w:vanish hides the third run, and the r prefix is declared on
        // headerReference itself.
        Put("word/document.xml", """
            <w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body>
            <w:p><w:r><w:rPr><w:b/><w:sz w:val="36"/></w:rPr><w:t>Supply Agreement</w:t></w:r></w:p>
            <w:p><w:r><w:rPr><w:color w:val="c00000"/></w:rPr><w:t xml:space="preserve">Red terms </w:t></w:r><w:r><w:rPr><w:color w:val="auto"/></w:rPr><w:t>plain</w:t></w:r><w:r><w:rPr><w:vanish/></w:rPr><w:t>Hidden note</w:t></w:r></w:p>
            <w:tbl><w:tr><w:tc><w:p><w:r><w:t>Supplier</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>Buyer</w:t></w:r></w:p></w:tc></w:tr></w:tbl>
            <w:sectPr><w:headerReference w:type="default" r:id="rIdH" xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships"/></w:sectPr>
            </w:body></w:document>
            """);
        // The leading "/" makes the target resolve from the package root rather than relative to
        // word/.
        Put("word/_rels/document.xml.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rIdH" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/header" Target="/word/header1.xml"/></Relationships>""");
        Put("word/header1.xml", """<w:hdr xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:p><w:r><w:t>Running header</w:t></w:r></w:p></w:hdr>""");
        return path;
    }
}
