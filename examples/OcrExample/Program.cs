/*
 * Parses the command line to pick the iris or mysher engine, then either prints that engine's
 * supported languages or recognises a list of images into one output file of a chosen format.
 * Recognition calls the engine in a fixed order: subscribe to progress, Init with the language,
 * SetOCRParameter, SetProcessCallback, Recognize, then RemoveProcessCallBack and UnInit.
 * Recognize's return value becomes the exit code.
 */
using System;
using System.IO;
using System.Linq;
using CmOcrService;
using CmOcrService.Enum;
using CmOcrService.Impl;

namespace OcrExample
{
    /// <summary>
    /// Lists an OCR engine's languages, or recognises images into one output file, as a program using the library does.
    /// </summary>
    static class Program
    {
        private static readonly string[] OutTypes = { "PdfSearchable", "PdfText", "Docx", "Xlsx", "Txt" };

        static int Main(string[] args)
        {
            // Any other engine name, or no arguments at all, leaves ocr null and falls through to
            // the usage text.
            IOcrService ocr = args.Length == 0 ? null
                : args[0] == "iris" ? new IrisOcrService()
                : args[0] == "mysher" ? new MysherOcrService() : null;
            // Only two forms pass: exactly one argument, or five or more with a known output type
            // third. For example, "iris eng Txt out.txt" has four arguments and is rejected.
            if (ocr == null || (args.Length != 1 && (args.Length < 5 || !OutTypes.Contains(args[2]))))
            {
                Console.Error.WriteLine("usage: OcrExample iris|mysher");
                Console.Error.WriteLine("       OcrExample iris|mysher <language> <PdfSearchable|PdfText|Docx|Xlsx|Txt> <output file> <image>...");
                return 1;
            }

            // The SDK files are found beside the program: full paths first, then work there.
            var paths = args.Skip(3).Select(Path.GetFullPath).ToList();
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            // Listing languages needs no Init.
            if (args.Length == 1)
            {
                foreach (var lang in ocr.GetSupportLanguage())
                {
                    Console.WriteLine($"{lang.Key}\t{lang.Value}");
                }
                return 0;
            }

            // The handler is attached before SetProcessCallback so that no progress event goes
            // unheard.
            ocr.ProcessCallBackEvent += (pos, page, state, thread) => Console.WriteLine($"progress: {pos}/{page}, state {state}");
            ocr.Init(args[1]);
            // args[2] already matched OutTypes, so the parse gets one of those enum names.
            ocr.SetOCRParameter(Enum.Parse<OutTypeEnum>(args[2]), CompressionEnum.Standard, false);
            ocr.SetProcessCallback();
            // paths[0] is the output file and the rest are images. The language goes to both Init
            // and Recognize.
            int ret = ocr.Recognize(paths.Skip(1).ToList(), paths[0], args[1]);
            ocr.RemoveProcessCallBack();
            ocr.UnInit();
            Console.WriteLine($"Recognize returned {ret}");
            return ret;
        }
    }
}
