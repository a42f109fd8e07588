using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// The SDKs hold global state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CmOcrService.Tests
{
    /// <summary>
    /// The test pages and what is read off the files that a recognition writes.
    /// </summary>
    static class OcrTestData
    {
        public const string Page = "data/page.png";
        public const string RotatedPage = "data/page-rotated.png";

        /// <summary>
        /// A path in a new temporary folder.
        /// </summary>
        public static string TempFile(string name)
        {
            // Each call gets a new folder, so File.Exists checks start false and tests never see
            // each other's outputs. The folders are not deleted.
            string dir = Path.Combine(Path.GetTempPath(), "ocrtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        public static void AssertHoldsPageWords(string text)
        {
            Assert.Contains("quick brown fox", text);
            Assert.Contains("lazy dog", text);
            Assert.Contains("character test", text);
        }

        public static int PdfPageCount(string pdf)
        {
            // Latin1 maps every byte to one char, so binary data reads without loss. \b keeps
            // "/Type /Pages" out of the count.
            return Regex.Matches(Latin1(pdf), @"/Type\s*/Page\b").Count;
        }

        public static bool PdfHasImage(string pdf)
        {
            return Regex.IsMatch(Latin1(pdf), @"/Subtype\s*/Image");
        }

        /// <summary>
        /// Whether a word is shown in the PDF's content streams, as the hex of its UTF-16 code units.
        /// </summary>
        public static bool PdfHoldsWord(string pdf, string word)
        {
            // For example, "quick" becomes "0071007500690063006B". The match is case-sensitive, so
            // only upper-case hex is found.
            string hex = string.Concat(word.Select(c => ((int)c).ToString("X4")));
            byte[] bytes = File.ReadAllBytes(pdf);
            foreach (Match m in Regex.Matches(Encoding.Latin1.GetString(bytes), @"stream\r?\n"))
            {
                // The stream length is not parsed, so the data is read from just after the keyword
                // to the end of the file.
                using var content = new ZLibStream(new MemoryStream(bytes, m.Index + m.Length, bytes.Length - m.Index - m.Length), CompressionMode.Decompress);
                var text = new StreamReader(content, Encoding.Latin1);
                try
                {
                    if (text.ReadToEnd().Contains(hex))
                    {
                        return true;
                    }
                }
                catch (InvalidDataException)
                {
                    // not a deflated stream
                }
            }
            return false;
        }

        private static string Latin1(string path)
        {
            return Encoding.Latin1.GetString(File.ReadAllBytes(path));
        }
    }
}
