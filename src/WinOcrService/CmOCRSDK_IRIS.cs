/*
 * Declares the P/Invoke entry points of the native IRIS OCR library, which IrisOcrService calls to
 * initialize it, list languages, queue files, convert them and report progress. Every function
 * uses the cdecl convention and returns an int status, and the callers shown treat 0 as success.
 * Plain string parameters use the default ANSI marshaling. File paths go through IntPtr parameters
 * so that callers can pass NUL-terminated UTF-8 buffers they allocate and free themselves.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace CmOcrService
{
    /// <summary>
    /// Holds only static extern declarations and no state, so pairing each init with an uninit is
    /// left to the callers.
    /// </summary>
    class IrisOcrHelper
    {
        /// <summary>
        /// Relative path shared by every import below; the library is loaded on the first call to
        /// any of them, so a missing file only shows up at that point.
        /// </summary>
        private const string OCRSDK_DLL_PATH = @"OCR\CmOCRSDK_IRIS.dll";

        /// <summary>
        /// Starts the library; IrisOcrService.Init calls it directly, and DetectOrientation wraps
        /// its own Init/UnInit pair around a single call.
        /// </summary>
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_Init();

        //反初始化OCR服务      
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_UnInit();

        //取得SDK支持的语言总数
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_GetLanguageCount(ref long count);

        //取得SDK支持的语言名称
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_GetLanguageName(int index, StringBuilder clanguage);

        //取得SDK支持的文件类型总数
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_GetFileTypeCount(ref Int32 count);

        //取得SDK支持的文件类型名称
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_GetFileTypeName(int index, StringBuilder cfileType);

        //设置图片处理程序所在目录,必须项，确保图片差输单元正常
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_SetCurDirectory(string navigationPath);

        //批量转换，添加文件到识别列表中(2023.01.06)临时接口
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_AddFileToRecognizeList(IntPtr filePath);	//@filePath: 文件绝对路径，以Unicode表示

        /// <summary>
        /// The language string is marshaled as ANSI, not as one of the UTF-8 buffers used for
        /// paths.
        /// </summary>
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_ConvertToPreTxt(string language);     //转换文字

        //转换文字
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_ConvertToFile(IntPtr filePath, string language);	//@filePath: 输入文件名,包含绝对路径

        //添加图片方向纠正参数
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_DetectOrientation(IntPtr srcfilePath, IntPtr desfilePath, string language, long angle = 0);

        //取得进度条调用情况
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_IsProgressBarAvailabel(ref bool availabel);

        //注册进度条回调函数
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_RegProgressBarCallBack(OcrProcessCallBack.ProgressCallBack callbackFun); //@callbackFun: 回调函数

        /// <summary>
        /// Exposed through IrisOcrService.CancelRecognize, which returns this status unchanged.
        /// </summary>
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_CancelProcess();

        /// <summary>
        /// strText is marshaled as a writable ANSI buffer sized by the builder's capacity, and
        /// strTextLen is passed alongside it; the barcode-info and quick-mark calls below use the
        /// same pattern.
        /// </summary>
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_RecBarcode(int index, string srcfilePath,
            StringBuilder strText, int strTextLen);

        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_GetBarcodeInfoCount();

        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_GetBarcodeInfo(int index,
            StringBuilder strText, int strTextLen);

        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_RecQuickMark(int index, string srcfilePath,
            StringBuilder strText, int strTextLen);

        /// <summary>
        /// Each bool is marshaled as a 4-byte Win32 BOOL by default and written back through ref.
        /// </summary>
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_GetPreprocessingParameters(ref bool bDeskew, ref bool bDetectTextOrientation,
            ref bool bSmoothColorImage, ref bool bUseFixedThreshold,
            ref int ucThreshold, ref bool bPerspectiveCorrection);

        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_SetPreprocessingParameters(bool bDeskew, bool bDetectTextOrientation,
            bool bSmoothColorImage, bool bUseFixedThreshold,
            int ucThreshold, bool bPerspectiveCorrection);

        /// <summary>
        /// IrisOcrService.SetPdfCompression is the caller shown; it passes 5 as pdfversion and
        /// picks type and count from the output type and the compression setting.
        /// </summary>
        [DllImport(OCRSDK_DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        public extern static int CmOCRSDK_SetPdfParameter(int type, int pdfversion, int count);
    }
}
