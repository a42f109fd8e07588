/*
 * Exercises IrisOcrService through IOcrService: the languages it reports, the output it writes for
 * each format, progress events, cancelling, and orientation detection. xUnit builds a new class
 * instance per test, so each test gets a fresh service from the field. Each test then takes the
 * service through Init, parameters, Recognize and UnInit itself. Outputs go to new temporary
 * folders from OcrTestData.
 */
using System.Collections.Generic;
using System.IO;
using CmOcrService.Enum;
using CmOcrService.Impl;
using Xunit;
using static CmOcrService.Tests.OcrTestData;

namespace CmOcrService.Tests
{
    /// <summary>
    /// IrisOcrService on the stand-in of OCR\CmOCRSDK_IRIS.dll.
    /// </summary>
    public class IrisOcrServiceTests
    {
        private readonly IOcrService ocr = new IrisOcrService();

        [Fact]
        public void SupportLanguagesAreTheInstalledOnes()
        {
            var langs = ocr.GetSupportLanguage();
            Assert.Contains("eng", langs.Values);
            Assert.DoesNotContain("osd", langs.Values);
        }

        [Fact]
        public void RecognizeWritesTheFormatOfTheExtension()
        {
            Assert.Equal(0, ocr.Init("eng"));
            Assert.Equal(0, ocr.SetOCRParameter(OutTypeEnum.PdfSearchable, CompressionEnum.Standard, false));
            string pdf = TempFile("out.pdf");
            // Two copies of the same page must give two /Type /Page objects and at least one image
            // object.
            Assert.Equal(0, ocr.Recognize(new List<string> { Page, Page }, pdf, "eng"));
            Assert.Equal(2, PdfPageCount(pdf));
            Assert.True(PdfHasImage(pdf));

            string txt = TempFile("out.txt");
            // The parameter is still PdfSearchable, yet a .txt path yields plain text holding the
            // page words.
            Assert.Equal(0, ocr.Recognize(new List<string> { Page }, txt, "eng"));
            AssertHoldsPageWords(File.ReadAllText(txt));

            // Txt sets PDF type 2: a PDF of text only.
            ocr.SetOCRParameter(OutTypeEnum.Txt, CompressionEnum.Standard, false);
            // The path still ends in .pdf, and with Txt set the PDF must hold no image object.
            Assert.Equal(0, ocr.Recognize(new List<string> { Page }, pdf, "eng"));
            Assert.False(PdfHasImage(pdf));

            string missing = TempFile("missing.txt");
            // An unreadable image fails and leaves no output file behind. An unknown language
            // ("xyz") fails too.
            Assert.NotEqual(0, ocr.Recognize(new List<string> { "data/none.png" }, missing, "eng"));
            Assert.False(File.Exists(missing));
            Assert.NotEqual(0, ocr.Recognize(new List<string> { Page }, missing, "xyz"));
            Assert.Equal(0, ocr.UnInit());
        }

        [Fact]
        public void ProgressComesUntilTheCallbackIsRemoved()
        {
            var events = new List<(int, int, int)>();
            ocr.ProcessCallBackEvent += (pos, page, state, thread) => events.Add((pos, page, state));
            ocr.Init("eng");
            ocr.SetProcessCallback();
            Assert.Equal(0, ocr.Recognize(new List<string> { Page, Page }, TempFile("out.txt"), "eng"));
            // Each tuple is (pos, page, state). The first two show pages 1 and 2 of 2 with state
            // 4. Only the first two and the last event are pinned, so more events may come
            // between.
            Assert.Equal((1, 2, 4), events[0]);
            Assert.Equal((2, 2, 4), events[1]);
            Assert.Equal((2, 2, 0), events[^1]);

            events.Clear();
            // The handler stays subscribed. Only RemoveProcessCallBack stops the events, which is
            // why the list must then stay empty.
            ocr.RemoveProcessCallBack();
            Assert.Equal(0, ocr.Recognize(new List<string> { Page }, TempFile("out.txt"), "eng"));
            Assert.Empty(events);
            ocr.UnInit();
        }

        [Fact]
        public void CancelStopsTheRecognition()
        {
            // The handler cancels on the very first progress event, from inside the callback.
            ocr.ProcessCallBackEvent += (pos, page, state, thread) => ocr.CancelRecognize();
            ocr.Init("eng");
            ocr.SetProcessCallback();
            string txt = TempFile("out.txt");
            int ret = ocr.Recognize(new List<string> { Page, Page }, txt, "eng");
            // Cleanup runs before the asserts, so the engine is uninitialised even when an assert
            // fails.
            ocr.RemoveProcessCallBack();
            ocr.UnInit();
            Assert.NotEqual(0, ret);
            Assert.False(File.Exists(txt));
        }

        [Fact]
        public void DetectOrientationTurnsThePageUpright()
        {
            string upright = TempFile("upright.png");
            // DetectOrientation runs here before any Init and writes an upright copy. Recognising
            // that copy must give the page words.
            Assert.True(ocr.DetectOrientation(RotatedPage, upright, "eng"));
            ocr.Init("eng");
            string txt = TempFile("out.txt");
            Assert.Equal(0, ocr.Recognize(new List<string> { upright }, txt, "eng"));
            ocr.UnInit();
            AssertHoldsPageWords(File.ReadAllText(txt));
        }
    }
}
