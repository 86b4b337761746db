/*
 * Tests the PDF compression helpers on small hand-written PDFs in a temporary folder. Refusal
 * scans a file for encryption and signature marks, OutputPath picks a copy name that no file holds
 * yet, Compress runs a given qpdf executable and takes its output into the final copy, and
 * ProgressOf reads qpdf's progress lines. Compress is run with a shell script made executable
 * through chmod, so that test needs a Unix-like system.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using ExplorateurPlus;
using Xunit;

public class PdfCompressionTests
{
    static string Folder()
    {
        // A unique folder per call, removed in each test's finally block.
        string folder = Path.Combine(Path.GetTempPath(), "ep-pdf-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    static string Pdf(string folder, string name, string body)
    {
        string path = Path.Combine(folder, name);
        // The files have no cross-reference table, so the checks below depend on finding marks in
        // the raw bytes, not on parsing the PDF.
        File.WriteAllText(path, "%PDF-1.7\n1 0 obj << /Type /Catalog >> endobj\n" + body + "\n%%EOF\n", Encoding.ASCII);
        return path;
    }

    [Fact]
    public void EncryptedAndSignedPdfsAreRefusedAndAPlainOneIsNot()
    {
        string folder = Folder();
        try
        {
            Assert.Null(PdfCompression.Refusal(Pdf(folder, "plain.pdf", "trailer << /Root 1 0 R >>")));
            // A /Encrypt entry in the trailer is refused, and so is a /Sig object with a
            // /ByteRange, which marks a signature.
            Assert.NotNull(PdfCompression.Refusal(Pdf(folder, "locked.pdf", "trailer << /Root 1 0 R /Encrypt 5 0 R >>")));
            Assert.NotNull(PdfCompression.Refusal(Pdf(folder, "signed.pdf", "9 0 obj << /Type /Sig /ByteRange [0 10 20 30] >> endobj")));
            // /EncryptMetadata is another key: a file holding only it is not encrypted.
            Assert.Null(PdfCompression.Refusal(Pdf(folder, "metadata.pdf", "<< /EncryptMetadata false >>")));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void AMarkCutByTheReadBufferIsStillFound()
    {
        string folder = Folder();
        try
        {
            // The file is read 64 KB at a time; "/Encrypt" straddles the first boundary.
            string padding = new string(' ', 65536 - 4 - "%PDF-1.7\n1 0 obj << /Type /Catalog >> endobj\n".Length);
            Assert.NotNull(PdfCompression.Refusal(Pdf(folder, "split.pdf", padding + "/Encrypt 5 0 R")));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void TheCopyNeverTakesTheNameOfAnExistingFile()
    {
        string folder = Folder();
        try
        {
            string source = Path.Combine(folder, "report.pdf");
            // OutputPath only picks a name. Nothing exists there until the test writes an empty
            // file to occupy it.
            string first = PdfCompression.OutputPath(folder, source);
            Assert.StartsWith("report ", Path.GetFileName(first));
            Assert.EndsWith(".pdf", first);
            File.WriteAllText(first, "");
            string second = PdfCompression.OutputPath(folder, source);
            // With the first name taken, " (2)" is added before the extension.
            Assert.Equal(Path.GetFileNameWithoutExtension(first) + " (2).pdf", Path.GetFileName(second));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void QpdfWritesUnderAReservedNameThatListingsLeaveOut()
    {
        string folder = Folder();
        try
        {
            string source = Pdf(folder, "report.pdf", "trailer << /Root 1 0 R >>");
            // A stand-in for qpdf notes the file it is asked to write, then writes a smaller PDF there.
            string qpdf = Path.Combine(folder, "qpdf"), seen = Path.Combine(folder, "seen.txt");
            // The loop leaves $last holding the final argument, the path qpdf was asked to write.
            // The script records that path in seen.txt and writes the four characters %PDF there,
            // since printf turns %% into %.
            File.WriteAllText(qpdf, "#!/bin/sh\nfor last; do :; done\necho \"$last\" > '" + seen + "'\nprintf %%PDF > \"$last\"\n");
            Process.Start("chmod", "+x " + qpdf).WaitForExit();
            // Item1 is the path of the finished copy.
            Tuple<string, long> copy = PdfCompression.Compress(qpdf, source, folder, CancellationToken.None, new Progress<string>(), new Progress<int>());
            string partial = File.ReadAllText(seen).Trim();
            // qpdf was asked to write in the target folder under a name OperationFiles treats as
            // internal. That file is gone afterwards, and the copy holds the bytes written to it.
            Assert.Equal(folder, Path.GetDirectoryName(partial));
            Assert.True(OperationFiles.IsInternal(partial));
            Assert.False(File.Exists(partial));
            Assert.Equal("%PDF", File.ReadAllText(copy.Item1));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void QpdfProgressLinesGiveTheirPercentage()
    {
        // The number before '%' in a "write progress" line is returned. Any other line, or a bare
        // "%", gives -1.
        Assert.Equal(42, PdfCompression.ProgressOf("qpdf: out.pdf: write progress: 42%"));
        Assert.Equal(-1, PdfCompression.ProgressOf("qpdf: operation succeeded with warnings"));
        Assert.Equal(-1, PdfCompression.ProgressOf("%"));
    }
}
