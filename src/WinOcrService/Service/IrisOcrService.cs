/*
 * Implements IOcrService on top of the IRIS library by forwarding each call to IrisOcrHelper.
 * Paths become NUL-terminated UTF-8 buffers in unmanaged memory, each freed right after the native
 * call that takes it, while languages pass through as ANSI strings. SetOCRParameter sends PDF
 * settings to the library. Recognize then queues every source file and converts the queue into one
 * output file. Progress reports reach ProcessCallBackEvent through a static delegate that is
 * handed to the library.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace CmOcrService.Impl
{
    public class IrisOcrService : IOcrService
    {
        /// <summary>
        /// Static, so every instance shares it, and it keeps the registered delegate reachable for
        /// as long as the library may call it.
        /// </summary>
        private static OcrProcessCallBack.ProgressCallBack processCallBack;

        private ProcessCallBackDelegate _processCallBackEvent;
        event ProcessCallBackDelegate IOcrService.ProcessCallBackEvent
        {
            add { _processCallBackEvent += value; }
            remove { _processCallBackEvent -= value; }
        }

        /// <summary>
        /// Asks the library for its language count, then reads each name into a 256-character
        /// buffer keyed by its zero-based index; if the count stays 0 the dictionary is empty.
        /// </summary>
        Dictionary<int, string> IOcrService.GetSupportLanguage()
        {
            Dictionary<int, string> langs = new Dictionary<int, string>();

            long langCount = 0;
            IrisOcrHelper.CmOCRSDK_GetLanguageCount(ref langCount);

            for (int index = 0; index < langCount; index++)
            {
                StringBuilder lang = new StringBuilder(256);
                IrisOcrHelper.CmOCRSDK_GetLanguageName(index, lang);
                langs.Add(index, lang.ToString());
            }

            return langs;
        }

        int IOcrService.Recognize(List<string> srcImage, string dstPath, string language)
        {
            return OutputPdfSearchOrText(srcImage, dstPath, language);
        }

        int IOcrService.CancelRecognize()
        {
            return IrisOcrHelper.CmOCRSDK_CancelProcess();
        }

        /// <summary>
        /// Runs a full Init/UnInit cycle around the single orientation call, so Init need not have
        /// been called first; both path buffers are freed before UnInit, and only status 0 maps to
        /// true.
        /// </summary>
        bool IOcrService.DetectOrientation(string src, string dst, string languageName)
        {
            IrisOcrHelper.CmOCRSDK_Init();
            var srcIntPtr = Ascii2UTF8(src);
            var dstIntPtr = Ascii2UTF8(dst);
            var code = IrisOcrHelper.CmOCRSDK_DetectOrientation(srcIntPtr, dstIntPtr, languageName, 0);
            Marshal.FreeHGlobal(srcIntPtr);
            Marshal.FreeHGlobal(dstIntPtr);
            IrisOcrHelper.CmOCRSDK_UnInit();
            return code == 0;
        }

        /// <summary>
        /// 设置压缩参数
        /// </summary>
        /// <param name="outPutType"></param>
        /// <param name="compressionType"></param>
        /// <param name="IsIHQC"></param>
        private int SetPdfCompression(Enum.OutTypeEnum outPutType, Enum.CompressionEnum compressionType, bool IsIHQC)
        {
            // Any exception, such as the native library failing to load, is reported as -1.
            try
            {
                if (outPutType == Enum.OutTypeEnum.PdfSearchable)
                {
                    // Worked examples for PdfSearchable: IsIHQC with High sends (4, 5, 2) and
                    // IsIHQC with Disable_IHQC sends (1, 5, 200). Without IsIHQC, Standard sends
                    // (1, 5, 180), while Disable_IHQC matches no case and keeps the default 100.
                    int count = 100;
                    if (IsIHQC)
                    {
                        int type = 4;
                        switch (compressionType)
                        {
                            case Enum.CompressionEnum.Low:
                                count = 8;
                                break;
                            case Enum.CompressionEnum.Standard:
                                count = 5;
                                break;
                            case Enum.CompressionEnum.High:
                                count = 2;
                                break;
                            case Enum.CompressionEnum.Disable_IHQC:
                                type = 1;
                                count = 200;
                                break;
                        }
                        IrisOcrHelper.CmOCRSDK_SetPdfParameter(type, 5, count);
                    }
                    else
                    {
                        switch (compressionType)
                        {
                            case Enum.CompressionEnum.Low:
                                count = 250;
                                break;
                            case Enum.CompressionEnum.Standard:
                                count = 180;
                                break;
                            case Enum.CompressionEnum.High:
                                count = 100;
                                break;
                        }
                        IrisOcrHelper.CmOCRSDK_SetPdfParameter(1, 5, count);
                    }

                }
                else if (outPutType == Enum.OutTypeEnum.Txt)
                {
                    // Txt sends a fixed (2, 5, 200); the other output types send nothing and still
                    // return 0.
                    IrisOcrHelper.CmOCRSDK_SetPdfParameter(2, 5, 200);
                }
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }

        }

        /// <summary>
        /// Queues each source file in list order and frees its buffer as soon as the add call
        /// returns, then converts the queue to dstPath. Only the conversion status is returned, and
        /// an empty list still reaches the conversion call.
        /// </summary>
        private int OutputPdfSearchOrText(List<string> srcPath, string dstPath, string language)
        {
            foreach (string filename in srcPath)
            {
                IntPtr infilename = Ascii2UTF8(filename);
                IrisOcrHelper.CmOCRSDK_AddFileToRecognizeList(infilename);
                Marshal.FreeHGlobal(infilename);
            }
            IntPtr outfilename = Ascii2UTF8(dstPath);
            int ret = IrisOcrHelper.CmOCRSDK_ConvertToFile(outfilename, language);
            Marshal.FreeHGlobal(outfilename);
            return ret;
        }

        /// <summary>
        /// 转换文件路径格式
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private IntPtr Ascii2UTF8(string path)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(path);
            // For example C:\a.jpg encodes to 8 bytes, so 9 are allocated and the last one is set
            // to 0 as the terminator; non-ASCII characters take several bytes each. The caller
            // must release the pointer with Marshal.FreeHGlobal.
            IntPtr unmanagedPointer = Marshal.AllocHGlobal(buffer.Length + 1);
            Marshal.Copy(buffer, 0, unmanagedPointer, buffer.Length);
            Marshal.WriteByte(unmanagedPointer, buffer.Length, 0);
            return unmanagedPointer;
        }

        /// <summary>
        /// Returns an empty list without calling the library.
        /// </summary>
        List<string> IOcrService.GetOCRText(string infilename, string language)
        {
            return new List<string>();
        }

        int IOcrService.SetTextToPic(string infilename, List<string> data, string translateToLang)
        {
            return 0;
        }

        int IOcrService.Init(string lang)
        {
            return IrisOcrHelper.CmOCRSDK_Init();
        }

        int IOcrService.UnInit()
        {
            return IrisOcrHelper.CmOCRSDK_UnInit();
        }

        int IOcrService.RemoveProcessCallBack()
        {
            // Unhooks this instance's handler from the shared delegate, then registers null with
            // the library in place of the delegate.
            processCallBack -= callback;
            return IrisOcrHelper.CmOCRSDK_RegProgressBarCallBack(null);
        }

        int IOcrService.SetOCRParameter(Enum.OutTypeEnum outTypeEnum, Enum.CompressionEnum compressionEnum, bool isIHQC)
        {
            return SetPdfCompression(outTypeEnum, compressionEnum, isIHQC);
        }

        int IOcrService.SetProcessCallback()
        {
            // Each call adds another copy of the handler, so calling it twice without a removal
            // makes every report fire the event twice.
            processCallBack += callback;
            return IrisOcrHelper.CmOCRSDK_RegProgressBarCallBack(processCallBack);
        }

        /// <summary>
        /// Returns true after raising the event for each report; with no subscribers the report is
        /// dropped.
        /// </summary>
        private bool callback(int pos, int page, int state, int nThreadIndex)
        {
            _processCallBackEvent?.Invoke(pos, page, state, nThreadIndex);
            return true;
        }
    }
}
