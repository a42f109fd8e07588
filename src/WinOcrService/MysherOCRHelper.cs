/*
 * Declares the cdecl entry points of the native Mysher OCR library and the delegate types that
 * carry its progress reports back into managed code. MysherOcrService passes each path as a UTF-8
 * pointer. It passes a file list as a pointer to an array of such pointers plus a count. It also
 * passes a ProgressCallBackMysher, which it forwards to its ProcessCallBackEvent.
 */
using System;
using System.Runtime.InteropServices;

namespace CmOcrService
{
    class MysherOCRHelper
    {
        private const string OCRSDK_DLL_PATH = @"CamSDK\MysherOCR.dll";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ProgressCallback(ref ProgressInfo progressInfo);
        /// <summary>
        /// Sequential layout keeps the fields in declaration order so the struct matches the native
        /// layout field by field; msg is read as a NUL-terminated ANSI char pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ProgressInfo
        {
            public int current;

            public int total;

            [MarshalAs(UnmanagedType.LPStr)]
            public string msg;

            public float percent;
        }

        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static bool init(string lang);

        //反初始化OCR服务      
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static bool uninit();

        /// <summary>
        /// infilename points to a native array of count UTF-8 path pointers; by default the bool
        /// return is marshaled from a 4-byte BOOL.
        /// </summary>
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static bool mysher_ocr_word(IntPtr infilename, int count, IntPtr dstPath, string lang, OcrProcessCallBack.ProgressCallBackMysher callBackMysher);      //convert to word

        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static bool mysher_ocr_txt(IntPtr infilename, int count, IntPtr dstPath, string lang, OcrProcessCallBack.ProgressCallBackMysher callBackMysher);       // convert to .txt

        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static bool mysher_ocr_csv(string srcPath, string dstPath, string lang);

        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static bool mysher_ocr_table(IntPtr infilename, int count, IntPtr dstPath, string lang, OcrProcessCallBack.ProgressCallBackMysher callBackMysher);            //convert to excel

        // convert to pdf
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static byte mysher_ocr_pdf(IntPtr infilename, int count, IntPtr outfilename, int type, int quality, string language, OcrProcessCallBack.ProgressCallBackMysher callBackMysher);

        /// <summary>
        /// The caller supplies the IntPtr array that receives the result text pointers, and
        /// GetOCRText treats the int return as the number of leading entries to read.
        /// </summary>
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int mysher_ocr_jpg_rec(IntPtr infilename, IntPtr[] data, string language = "ch");

        /// <summary>
        /// CharSet.Ansi only affects how translateToLang is marshaled; the file name and data
        /// strings arrive as UTF-8 pointers built by the caller.
        /// </summary>
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public extern static int mysher_ocr_jpg(IntPtr infilename, IntPtr[] data, string translateToLang);

    }
    public class OcrProcessCallBack
    {
        /// <summary>
        /// Without an UnmanagedFunctionPointer attribute this delegate uses the platform default
        /// convention; IrisOcrService's handler returns true after forwarding each report.
        /// </summary>
        public delegate bool ProgressCallBack(int pos, int page, int state, int nThreadIndex);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressCallBackMysher(int current, int total);
    }
}
