/*
 * Builds small preview bitmaps for documents. Read picks a source by file extension and falls back
 * to another source when one returns null: PDF first-page rendering through Windows.Data.Pdf, a
 * text excerpt drawn from the Word or Excel zip package, the shell thumbnail, or a decoded
 * plain-text sample. The drawn renderers paint into a DrawingVisual and pass it to Bitmap, which
 * rasterizes at 256 pixels high. Every returned image is frozen, so it can be used from threads
 * other than the one that made it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;
namespace ExplorateurPlus
{
    // Each document is opened read-only and a small in-memory visual is produced.
    // Shell/Windows provides the legacy Office fallback.

    internal static class DocumentThumbnails
    {
        /// <summary>
        /// MaxXmlBytes caps both a part's uncompressed size and the characters the XML reader will
        /// accept. TextSampleBytes caps both the bytes sampled from a text file and the characters
        /// drawn.
        /// </summary>
        private const int PreviewSize=256,MaxXmlBytes=8*1024*1024,SheetRows=8,SheetColumns=4,TextSampleBytes=4096;
        /// <summary>
        /// Invalid bytes throw instead of becoming replacement characters, which is how
        /// DecodeTextSample detects that a file is not UTF-8.
        /// </summary>
        private static readonly Encoding StrictUtf8=new UTF8Encoding(false,true);
        private static readonly Encoding WindowsText=Encoding.GetEncoding(1252);
        /// <summary>
        /// Order matters: the UTF-32 LE mark FF FE 00 00 begins with the UTF-16 LE mark FF FE, so
        /// UTF-32 must be tested first or such files would be misread as UTF-16.
        /// </summary>
        private static readonly Encoding[] UnicodeWithBom={new UTF32Encoding(false,true,true),new UTF32Encoding(true,true,true),new System.Text.UnicodeEncoding(false,true,true),new System.Text.UnicodeEncoding(true,true,true),new UTF8Encoding(true,true)};

        /// <summary>
        /// Only I/O and access errors are caught here and turned into null; other exceptions reach
        /// the caller. Any unlisted extension, binaries included, goes to ReadText, whose
        /// control-character check rejects most of them.
        /// </summary>
        internal static BitmapSource Read(string path){string extension=Path.GetExtension(path).ToLowerInvariant();try{switch(extension){
            case ".pdf":return ReadPdf(path)??ShellThumbnail.Read(path);
            case ".docx":return ShellThumbnail.Read(path)??ReadOfficeExcerpt(path,false);
            case ".xlsx":return ReadOfficeExcerpt(path,true)??ShellThumbnail.Read(path);
            case ".doc":case ".xls":case ".exl":return ShellThumbnail.Read(path);
            default:return ReadText(path);}}catch(IOException){return null;}catch(UnauthorizedAccessException){return null;}}

        /// <summary>
        /// One six-second token covers both loading and rendering. Any failure, including timeout,
        /// or a PDF with no pages yields null, so Read falls back to the shell thumbnail.
        /// </summary>
        private static BitmapSource ReadPdf(string path){try{using(CancellationTokenSource cancellation=new CancellationTokenSource(TimeSpan.FromSeconds(6))){PdfDocument pdf=OpenPdfAsync(path,cancellation.Token).GetAwaiter().GetResult();return pdf.PageCount==0?null:RenderPdfPageAsync(pdf,0,PreviewSize,cancellation.Token).GetAwaiter().GetResult();}}catch(Exception){return null;}}

        // ConfigureAwait(false) keeps the continuations off the caller's context, so a synchronous
        // UI caller is not pinned until the deadline.
        internal static async Task<PdfDocument> OpenPdfAsync(string path,CancellationToken token){StorageFile file=await StorageFile.GetFileFromPathAsync(path).AsTask(token).ConfigureAwait(false);return await PdfDocument.LoadFromFileAsync(file).AsTask(token).ConfigureAwait(false);}

        /// <summary>
        /// Only the longer side is set, so a landscape page gets width 256 and a portrait page
        /// height 256. OnLoad decodes the whole image before the stream is disposed, which lets the
        /// frame outlive it.
        /// </summary>
        internal static async Task<BitmapSource> RenderPdfPageAsync(PdfDocument pdf,uint index,uint size,CancellationToken token){using(PdfPage page=pdf.GetPage(index))using(InMemoryRandomAccessStream output=new InMemoryRandomAccessStream()){PdfPageRenderOptions options=new PdfPageRenderOptions();if(page.Size.Width>=page.Size.Height)options.DestinationWidth=size;else options.DestinationHeight=size;await page.RenderToStreamAsync(output,options).AsTask(token).ConfigureAwait(false);output.Seek(0);using(Stream bitmapStream=output.AsStreamForRead()){BitmapFrame frame=BitmapFrame.Create(bitmapStream,BitmapCreateOptions.None,BitmapCacheOption.OnLoad);frame.Freeze();return frame;}}}
        /// <summary>
        /// The wide sharing flags let the file open even while another process has it open for
        /// writing or deletion.
        /// </summary>
        private static FileStream Open(string path){return new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete);}

        /// <summary>
        /// Only text before the first form feed is shown, and tabs become four spaces before
        /// drawing in a monospaced font.
        /// </summary>
        private static BitmapSource ReadText(string path){bool truncated;string text=ReadPlainText(path,TextSampleBytes,out truncated);if(text==null)return null;int pageBreak=text.IndexOf('\f');if(pageBreak>=0)text=text.Substring(0,pageBreak);return RenderText(text.Replace("\t","    "),true);}
        internal static string ReadPlainText(string path,int maxBytes,out bool truncated)
        {
            byte[] sample;
            // Reading one byte past the limit shows whether the file is longer without asking for
            // its length.
            using(BinaryReader reader=new BinaryReader(Open(path)))sample=reader.ReadBytes(maxBytes+1);
            truncated=sample.Length>maxBytes;
            int length=Math.Min(sample.Length,maxBytes);
            string decoded=DecodeTextSample(sample,length,truncated);
            // Any control character other than tab, CR, LF or form feed marks the sample as binary
            // and yields null.
            return decoded!=null&&!decoded.Any(c=>char.IsControl(c)&&c!='\t'&&c!='\r'&&c!='\n'&&c!='\f')?decoded:null;
        }

        private static string DecodeTextSample(byte[] sample,int length,bool truncated)
        {
            int start=0;Encoding encoding=StrictUtf8;
            // Content/BOM is authoritative, not the .txt extension.
            foreach(Encoding unicode in UnicodeWithBom){byte[] preamble=unicode.GetPreamble();if(sample.Take(preamble.Length).SequenceEqual(preamble)){encoding=unicode;start=preamble.Length;break;}}
            // One char per byte is always enough here, since none of these encodings yields more
            // chars than bytes.
            char[] chars=new char[length];
            // When the sample was truncated, flush is false, so a multi-byte sequence cut at the
            // end is held back rather than raising. Bytes that are not valid UTF-8 with no mark
            // are reread as Windows-1252; a file with a mark but invalid content yields null.
            try{int count=encoding.GetDecoder().GetChars(sample,start,length-start,chars,0,!truncated);return new string(chars,0,count);}catch(DecoderFallbackException){return start==0?WindowsText.GetString(sample,0,length):null;}
        }

        /// <summary>
        /// For Word, the text runs of each paragraph form one line, and blank paragraphs are
        /// skipped before the first 16 are kept. A corrupt zip or rejected XML, such as one with a
        /// DTD, yields null.
        /// </summary>
        private static BitmapSource ReadOfficeExcerpt(string path,bool spreadsheet){try{using(Stream stream=Open(path))using(ZipArchive archive=new ZipArchive(stream,ZipArchiveMode.Read)){return spreadsheet?RenderSheet(archive):RenderText(string.Join("\n",Nodes(ReadPart(archive,"word/document.xml"),"p").Select(TextRuns).Where(paragraph=>!string.IsNullOrWhiteSpace(paragraph)).Take(16)),false);}}catch(InvalidDataException){return null;}catch(XmlException){return null;}}
        /// <summary>
        /// A missing or oversized part returns null, which Nodes treats as empty.
        /// </summary>
        private static XDocument ReadPart(ZipArchive archive,string path){ZipArchiveEntry entry=archive.GetEntry(path);if(entry==null||entry.Length>MaxXmlBytes)return null;using(Stream part=entry.Open())using(XmlReader reader=XmlReader.Create(part,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=MaxXmlBytes})){return XDocument.Load(reader);}}
        /// <summary>
        /// Matching is by local name only, so namespace prefixes are ignored.
        /// </summary>
        private static IEnumerable<XElement> Nodes(XContainer document,string name){return document==null?Enumerable.Empty<XElement>():document.Descendants().Where(node=>node.Name.LocalName==name);}
        private static string TextRuns(XElement element){return string.Concat(Nodes(element,"t").Select(node=>node.Value));}

        private static BitmapSource RenderSheet(ZipArchive archive)
        {
            XElement sheet=Nodes(ReadPart(archive,"xl/workbook.xml"),"sheet").FirstOrDefault();
            if(sheet==null)return null;
            XAttribute relationshipId=sheet.Attributes().FirstOrDefault(attribute=>attribute.Name.LocalName=="id");
            if(relationshipId==null)return null;
            // The sheet's relationship id links workbook.xml to its target in the rels part.
            XElement relationship=Nodes(ReadPart(archive,"xl/_rels/workbook.xml.rels"),"Relationship").FirstOrDefault(entry=>(string)entry.Attribute("Id")==relationshipId.Value);
            string target=relationship==null?null:(string)relationship.Attribute("Target");
            if(string.IsNullOrWhiteSpace(target)||(string)relationship.Attribute("TargetMode")=="External")return null;
            // An absolute target loses its leading slash and a relative one is resolved under xl/;
            // "worksheets/sheet1.xml" and "/xl/worksheets/sheet1.xml" both become
            // "xl/worksheets/sheet1.xml".
            string part=target[0]=='/'?target.TrimStart('/'):"xl/"+target;
            if(!part.StartsWith("xl/worksheets/",StringComparison.Ordinal))return null;
            XDocument worksheet=ReadPart(archive,part);
            if(worksheet==null)return null;
            string[,] cells=new string[SheetRows,SheetColumns];string[] shared=null;
            // Only the first eight row elements are scanned, and only rows 1–8 and single-letter
            // columns A–D are kept: "B3" maps to column 1, while "AA3" fails the digit test and is
            // skipped. Shared strings load once, on the first cell that needs them, and a bad
            // index leaves the cell empty.
            foreach(XElement row in Nodes(worksheet,"row").Take(SheetRows)){int rowNumber;if(!int.TryParse((string)row.Attribute("r"),out rowNumber)||rowNumber<1||rowNumber>SheetRows)continue;foreach(XElement cell in row.Elements()){string reference=(string)cell.Attribute("r");if(string.IsNullOrEmpty(reference)||reference.Length<2||!char.IsDigit(reference[1]))continue;int column=reference[0]-'A';if(column<0||column>=SheetColumns)continue;string value=(string)cell.Elements().FirstOrDefault(node=>node.Name.LocalName=="v");string type=(string)cell.Attribute("t");if(type=="inlineStr")value=TextRuns(cell);else if(type=="s"){if(shared==null)shared=Nodes(ReadPart(archive,"xl/sharedStrings.xml"),"si").Select(TextRuns).ToArray();int index;value=int.TryParse(value,out index)&&index>=0&&index<shared.Length?shared[index]:null;}cells[rowNumber-1,column]=value;}}
            // Four 60-pixel columns from x=8 end at 248, and eight 25-pixel rows from y=43 end at
            // 243, under a 35-pixel title band. Each cell is cut to one 54-pixel line.
            DrawingVisual visual=new DrawingVisual();using(DrawingContext context=visual.RenderOpen()){context.DrawRectangle(Brushes.White,null,new Rect(0,0,PreviewSize,PreviewSize));SolidColorBrush header=new SolidColorBrush(Color.FromRgb(26,106,74));context.DrawRectangle(header,null,new Rect(0,0,PreviewSize,35));context.DrawText(Format((string)sheet.Attribute("name"),"Segoe UI",18,Brushes.White,230,1),new Point(11,5));Pen grid=new Pen(Brushes.Gainsboro,1.0);for(int rowIndex=0;rowIndex<SheetRows;rowIndex++)for(int column=0;column<SheetColumns;column++){double x=8+column*60,y=43+rowIndex*25;context.DrawRectangle(null,grid,new Rect(x,y,60,25));if(!string.IsNullOrWhiteSpace(cells[rowIndex,column]))context.DrawText(Format(cells[rowIndex,column],"Segoe UI",13,Brushes.Black,54,1),new Point(x+3,y+3));}}
            return Bitmap(visual,PreviewSize);
        }

        private static BitmapSource RenderText(string text,bool monospaced)
        {
            // Text containing a NUL character is not drawn.
            if(string.IsNullOrWhiteSpace(text)||text.IndexOf('\0')>=0)return null;
            // Word excerpts use a narrower 194-pixel, page-like width; plain text uses the full
            // square.
            int width=monospaced?PreviewSize:194;DrawingVisual visual=new DrawingVisual();
            // The clip keeps a 12-pixel margin, and at most 13 lines of the first 4096 characters
            // are laid out.
            using(DrawingContext context=visual.RenderOpen()){context.DrawRectangle(Brushes.WhiteSmoke,new Pen(Brushes.SlateGray,1),new Rect(.5,.5,width-1,255));context.PushClip(new RectangleGeometry(new Rect(12,12,width-24,232)));string sample=text.Length>TextSampleBytes?text.Substring(0,TextSampleBytes):text;context.DrawText(Format(sample,monospaced?"Consolas":"Segoe UI",15,Brushes.Black,width-24,13),new Point(12,12));context.Pop();}
            return Bitmap(visual,width);
        }
        /// <summary>
        /// Null text draws as nothing, and overflow past the width or line count ends in an
        /// ellipsis.
        /// </summary>
        private static FormattedText Format(string text,string family,int size,Brush ink,int width,int lines){return new FormattedText(text??"",CultureInfo.CurrentCulture,System.Windows.FlowDirection.LeftToRight,new Typeface(family),size,ink,1){MaxTextWidth=width,MaxLineCount=lines,Trimming=TextTrimming.CharacterEllipsis};}
        /// <summary>
        /// At 96 DPI one device-independent unit is one pixel; the height is always 256, and only
        /// the width varies.
        /// </summary>
        private static BitmapSource Bitmap(DrawingVisual drawing,int width){RenderTargetBitmap bitmap=new RenderTargetBitmap(width,PreviewSize,96,96,PixelFormats.Pbgra32);bitmap.Render(drawing);bitmap.Freeze();return bitmap;}
    }
}
