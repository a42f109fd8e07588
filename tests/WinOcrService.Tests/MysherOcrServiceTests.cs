/*
 * Exercises MysherOcrService through IOcrService: its language list, Init's check of the language,
 * Txt, Docx, Xlsx and PDF output, progress events, and reading text lines off an image and writing
 * them back. Several tests call SetOCRParameter and Recognize with no Init first. Languages are
 * named in full, as "English", for recognition.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using CmOcrService.Enum;
using CmOcrService.Impl;
using Xunit;
using static CmOcrService.Tests.OcrTestData;

namespace CmOcrService.Tests
{
    /// <summary>
    /// MysherOcrService on the stand-in of CamSDK\MysherOCR.dll and its CamSDK\Languages.xml.
    /// </summary>
    public class MysherOcrServiceTests
    {
        private readonly IOcrService ocr = new MysherOcrService();

        [Fact]
        public void SupportLanguagesComeFromLanguagesXml()
        {
            var langs = ocr.GetSupportLanguage();
            // The count and names come from Languages.xml, so editing that file changes both.
            Assert.Equal(42, langs.Count);
            Assert.Contains("English", langs.Values);
        }

        [Fact]
        public void InitNeedsALanguageOfLanguagesXml()
        {
            Assert.Equal(0, ocr.Init("English"));
            // A language missing from Languages.xml gives 1. UnInit still returns 0 after the
            // earlier successful Init.
            Assert.Equal(1, ocr.Init("Klingon"));
            Assert.Equal(0, ocr.UnInit());
        }

        /// <summary>
        /// A null part means the output is plain text. Otherwise the file is a zip package, and the
        /// named entry holds the words.
        /// </summary>
        [Theory]
        [InlineData(OutTypeEnum.Txt, "out.txt", null)]
        [InlineData(OutTypeEnum.Docx, "out.docx", "word/document.xml")]
        [InlineData(OutTypeEnum.Xlsx, "out.xlsx", "xl/sharedStrings.xml")]
        public void RecognizeWritesTextDocxAndXlsx(OutTypeEnum type, string name, string part)
        {
            string dst = TempFile(name);
            Assert.Equal(0, ocr.SetOCRParameter(type, CompressionEnum.Standard, false));
            Assert.Equal(0, ocr.Recognize(new List<string> { Page, Page }, dst, "English"));
            if (part == null)
            {
                AssertHoldsPageWords(File.ReadAllText(dst));
                return;
            }
            // ZipArchive.GetEntry gives null for a missing entry, so a wrong part fails the test
            // at Open.
            using var zip = ZipFile.OpenRead(dst);
            using var reader = new StreamReader(zip.GetEntry(part).Open());
            AssertHoldsPageWords(reader.ReadToEnd());
        }

        [Theory]
        [InlineData(OutTypeEnum.PdfSearchable, true)]
        [InlineData(OutTypeEnum.PdfText, false)]
        public void RecognizeWritesPdf(OutTypeEnum type, bool withImage)
        {
            string pdf = TempFile("out.pdf");
            // High compression is used here, unlike elsewhere. Only PdfSearchable must carry an
            // image, but both types must carry "quick" as UTF-16 hex in a deflated content stream;
            // "q", for example, is 0071.
            Assert.Equal(0, ocr.SetOCRParameter(type, CompressionEnum.High, false));
            Assert.Equal(0, ocr.Recognize(new List<string> { Page, Page }, pdf, "English"));
            Assert.Equal(2, PdfPageCount(pdf));
            Assert.Equal(withImage, PdfHasImage(pdf));
            Assert.True(PdfHoldsWord(pdf, "quick"));
        }

        [Fact]
        public void ProgressComesUntilTheCallbackIsRemoved()
        {
            var events = new List<(int, int)>();
            ocr.ProcessCallBackEvent += (pos, page, state, thread) => events.Add((pos, page));
            ocr.SetOCRParameter(OutTypeEnum.Txt, CompressionEnum.Standard, false);
            ocr.SetProcessCallback();
            ocr.Recognize(new List<string> { Page, Page }, TempFile("out.txt"), "English");
            // Unlike the Iris test, the whole list is pinned: exactly one event per page, and no
            // others.
            Assert.Equal(new List<(int, int)> { (1, 2), (2, 2) }, events);

            events.Clear();
            ocr.RemoveProcessCallBack();
            // The return value is not checked here; only the absence of events is.
            ocr.Recognize(new List<string> { Page }, TempFile("out.txt"), "English");
            Assert.Empty(events);
        }

        [Fact]
        public void TextLinesAreReadAndWrittenBack()
        {
            string pic = TempFile("page.png");
            // Working on a copy keeps SetTextToPic from changing the shared data/page.png.
            File.Copy(Page, pic);
            List<string> lines = ocr.GetOCRText(pic, "English");
            Assert.Equal(new List<string> { "The quick brown fox", "jumps over the lazy dog", "Optical character test" }, lines);

            var written = new List<string> { "HELLO WORLD", "SECOND LINE", "THIRD LINE" };
            // Writing takes the short code "en", while reading takes "English". The lines read
            // back must equal those written, in order.
            Assert.Equal(0, ocr.SetTextToPic(pic, written, "en"));
            Assert.Equal(written, ocr.GetOCRText(pic, "English"));
        }
    }
}
