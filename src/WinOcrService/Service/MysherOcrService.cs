/*
 * Implements IOcrService on the native Mysher library, mapping language names to the short codes
 * read from CamSDK\Languages.xml before each native call. SetOCRParameter stores the output type,
 * PDF type and quality in static fields that Recognize reads later to pick the native conversion.
 * Those settings therefore apply to every instance and must be set before Recognize. Strings and
 * string lists are copied into NUL-terminated UTF-8 buffers in unmanaged memory and freed after
 * the call that uses them. Progress from the library passes through a static delegate to callback,
 * which raises ProcessCallBackEvent.
 */
using System;
using System.Collections.Generic; 
using System.Runtime.InteropServices; 
using System.Text;
using System.Xml.Linq;

namespace CmOcrService.Impl
{
    /// <summary>
    /// 基于CAM SDK实现的OCR服务
    /// </summary>
    public class MysherOcrService : IOcrService
    {
        // 从XML读取，key为中文名称，value为文件简称（模糊匹配）
        private static Dictionary<string, string> _langsDic = new Dictionary<string, string>();

        // 预设加载支持语言列表，value为文件简称
        private static Dictionary<string, string> _langsKeyValueKey = new Dictionary<string, string>()
        {
            { "Chinese_English", "ch" },   //中文简体
            { "Chinese_Traditional", "chinese_cht" },         //中文繁体
            { "Japanese", "japan" },                  //日语
            { "English", "en" },                   //英语
            { "Korean", "korean" },                  //朝鲜语
            { "German", "de" },                     //德语
            { "French", "fr" },                     //法语
            { "Afrikaans", "af" },                  //阿非力卡语
            { "Spanish", "es" },                     //西班牙语
            { "Bosnian", "bs" },                     //波斯尼亚语
            { "Portuguese", "pt" },                  //葡萄牙语
            { "Czech", "cs" },                 //捷克语
            { "Welsh", "cy" },                 //威尔士语
            { "Danish", "da" },               //丹麦语
            { "Estonian", "et" },                  //爱沙尼亚语
            { "Irish", "ga" },                  //爱尔兰
            { "Croatian", "hr" },                  //克罗地亚语
            { "Uzbek", "uz" },         //乌兹别克语
            { "Hungarian", "hu" },                  //匈牙利语
            { "Serbian", "rs_latin" },                 //塞尔维亚（拉丁文）
            { "Indonesian", "id" },                  //印尼语
            { "Occitan", "oc" },                  //标准奥克语
            { "Icelandic", "is" },                  //冰岛语
            { "Lithuanian", "lt" },                  //立陶宛语
            { "Maori", "mi" },                  //毛利语
            { "Malay", "ms" },                  //马来西亚
            { "Dutch", "nl" },                  //荷兰语
            { "Norwegian", "no" },                  //挪威
            { "Polish", "pl" },                  //波兰语
            { "Slovak", "sk" },                  //斯洛伐克语
            { "Slovenian", "sl" },                  //斯洛维尼亚语
            { "Albanian", "sq" },                  //阿尔巴尼亚语
            { "Swedish", "sv" },                  //瑞典
            { "Swahili", "sw" },                  //斯瓦希里
            { "Tagalog", "tl" },                  //塔加洛语
            { "Turkish", "tr" },                  //土耳其
            { "Latin", "la" },                  //拉丁
            { "Belarusian", "be" },                  //白俄罗斯语
            { "Russian", "ru" },                  //俄语
            { "Ukranian", "uk" },                  //乌克兰
            { "Greek", "el" },                  //希腊
            { "Thai", "th" }                  //泰国语
        };

        /// <summary>
        /// Backed by the per-instance _processCallBackEvent field, while the delegate handed to the
        /// library is static.
        /// </summary>
        event ProcessCallBackDelegate IOcrService.ProcessCallBackEvent
        {
            add { _processCallBackEvent += value; }
            remove { _processCallBackEvent -= value; }
        }

        /// <summary>
        /// Returns 0 without calling the library; DetectOrientation likewise returns true without
        /// reading or writing any file.
        /// </summary>
        int IOcrService.CancelRecognize()
        {
            return 0;
        }

        bool IOcrService.DetectOrientation(string src, string dst, string languageName)
        {
            return true;
        }

        /// <summary>
        /// Reloads the XML file on every call, so a missing or malformed file throws here. Each
        /// child element of every LanguageList element becomes one entry, keyed from 0 in document
        /// order. For a child &lt;English&gt;en&lt;/English&gt; the entry is {0, English}, and the
        /// static _langsDic maps English to en, with a later duplicate name overwriting the earlier
        /// text.
        /// </summary>
        Dictionary<int, string> IOcrService.GetSupportLanguage()
        {
            var retVal = new Dictionary<int, string>();

            XDocument xmlLang = XDocument.Load(@"CamSDK\Languages.xml");

            var items = xmlLang.Descendants("LanguageList");
            int index = 0;
            foreach (var item in items.Elements())
            {
                // 处理获取到的元素
                retVal.Add(index, item.Name.LocalName);
                _langsDic[item.Name.LocalName] = item.Value;
                index++;
            }
            return retVal;
        }

        /// <summary>
        /// Reads the XML again rather than _langsDic, so it works without a prior
        /// GetSupportLanguage call. The loop does not stop at a match, so with duplicate names the
        /// last one wins, and an unknown name returns an empty string.
        /// </summary>
        private string GetSimpleLang(string name)
        {
            string val = string.Empty;

            XDocument xmlLang = XDocument.Load(@"CamSDK\Languages.xml");

            var items = xmlLang.Descendants("LanguageList");
            foreach (var item in items.Elements())
            {
                if (item.Name.LocalName == name)
                {
                    val = item.Value;
                }

            }
            return val;
        }

        List<string> IOcrService.GetOCRText(string infilename, string language)
        {
            List<string> result = new List<string>();

            IntPtr inFileInPtr = StringToUtf8Ptr(infilename);
            // The caller owns this 1024-slot array; the return value says how many leading entries
            // to convert, and a count of 0 or less leaves the list empty.
            IntPtr[] temp = new IntPtr[1024];
            int textCount = MysherOCRHelper.mysher_ocr_jpg_rec(inFileInPtr, temp, GetSimpleLang(language));
            for (int i = 0; i < textCount; i++)
            {
                // Each pointer is decoded as UTF-8, and a null pointer adds a null entry.
                result.Add(PtrToStringUtf8(temp[i]));
            }
            Marshal.FreeHGlobal(inFileInPtr);
            return result;
        }

        /// <summary>
        /// 将IntPtr转换为Gbk的String
        /// </summary>
        /// <param name="ptr"></param>
        /// <returns></returns>
        /// <exception cref="NotSupportedException"></exception>
        public static string PtrToGbkString(IntPtr ptr)
        {
            // Returns an empty string for a null pointer, whereas PtrToStringUtf8 returns null.
            // Registering the provider makes code page 936 available through Encoding.GetEncoding
            // on .NET Core, where it is not built in.
            if (ptr == IntPtr.Zero) return string.Empty;

            int len = 0;
            while (Marshal.ReadByte(ptr, len) != 0)
            {
                len++;
            }

            byte[] buffer = new byte[len];
            Marshal.Copy(ptr, buffer, 0, len);
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Encoding chinese = Encoding.GetEncoding(936);

            return chinese.GetString(buffer);
        }

        /// <summary>
        /// 将IntPtr转换为utf8的String
        /// </summary>
        /// <param name="ptr"></param>
        /// <returns></returns>
        public static string PtrToStringUtf8(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero) return null; //注意！！如果IntPtr所指向的非托管内存中的值为空的话回出现错误，因此考虑到这方面，故加上此语句

            // 获取以 null 结尾的字节长度
            int len = 0;
            // Counts bytes up to the first 0, so the memory must be NUL-terminated; for the bytes
            // 68 69 0 the length is 2.
            while (Marshal.ReadByte(ptr, len) != 0)
            {
                len++;
            }

            // A pointer to a lone terminator gives an empty string, unlike the null result for
            // IntPtr.Zero.
            if (len == 0) return string.Empty;

            // 读取字节数据
            byte[] buffer = new byte[len];
            Marshal.Copy(ptr, buffer, 0, len);

            // 转换为 UTF-8 字符串
            return System.Text.Encoding.UTF8.GetString(buffer);
        }

        /// <summary>
        /// 分配一个非托管缓冲区并写入0结尾的字符串
        /// </summary>
        public static IntPtr StringToUtf8Ptr(string str)
        {
            // A null string maps to IntPtr.Zero, which Marshal.FreeHGlobal ignores, so callers can
            // free the result without checking it. For "en" two bytes are encoded and three are
            // allocated.
            if (str == null) return IntPtr.Zero;
            // 将字符串转换为UTF-8编码的字节数组
            byte[] utf8Bytes = System.Text.Encoding.UTF8.GetBytes(str);

            // 分配非托管内存（字节长度 + 1 终止符）
            IntPtr unmanagedPointer = Marshal.AllocHGlobal(utf8Bytes.Length + 1);

            // If copying fails, the new buffer is released before the exception propagates, so the
            // allocation does not leak.
            try
            {
                // 将字节数组复制到非托管内存
                Marshal.Copy(utf8Bytes, 0, unmanagedPointer, utf8Bytes.Length);
                // 添加null终止符
                Marshal.WriteByte(unmanagedPointer + utf8Bytes.Length, 0);
            }
            catch
            {
                // 发生异常时释放内存
                Marshal.FreeHGlobal(unmanagedPointer);
                throw; // 重新抛出异常
            }

            return unmanagedPointer;
        }

        /// <summary>
        /// Builds one UTF-8 buffer for each entry of data and passes them as an array of pointers.
        /// Unlike the other calls, translateToLang goes through unchanged rather than via
        /// GetSimpleLang. Every buffer is freed after the native call, and its int result is
        /// returned.
        /// </summary>
        int IOcrService.SetTextToPic(string infilename, List<string> data, string translateToLang)
        {
            IntPtr strFilename = StringToUtf8Ptr(infilename);
            var outData = new IntPtr[data.Count];
            for (int i = 0; i < data.Count; i++)
            {
                outData[i] = StringToUtf8Ptr(data[i]);
            }
            int ret = MysherOCRHelper.mysher_ocr_jpg(strFilename, outData, translateToLang);
            Marshal.FreeHGlobal(strFilename);
            foreach (var item in outData)
            {
                Marshal.FreeHGlobal(item);
            }
            return ret;
        }

        int IOcrService.Init(string lang)
        {
            // The name is mapped through GetSimpleLang first, so an unknown name reaches init as
            // an empty string; true becomes 0 and false becomes 1, matching the interface's
            // 0-for-success rule.
            return MysherOCRHelper.init(GetSimpleLang(lang)) ? 0 : 1;
        }

        int IOcrService.UnInit()
        {
            return MysherOCRHelper.uninit() ? 0 : 1;
        }

        /// <summary>
        /// Returns a native block of pointers for the native calls and, through ptrList, the same
        /// pointers so the caller can free each string before freeing the block. With three paths
        /// in a 64-bit process the block is 24 bytes, and entry i sits at offset i * 8.
        /// </summary>
        private static IntPtr StringArrayToUtf8PtrArray(List<string> strArr, out IntPtr[] ptrList)
        {
            int count = strArr.Count;
            ptrList = new IntPtr[count];

            // 分配一个内存块来存储IntPtr数组
            var arrayPtr = Marshal.AllocHGlobal(IntPtr.Size * count);

            for (int i = 0; i < count; i++)
            {
                // 将每个字符串转换为UTF-8编码的IntPtr
                var strPtr = StringToUtf8Ptr(strArr[i]);
                ptrList[i] = strPtr; // 存储IntPtr用于释放
                                     // 将IntPtr写入到分配的内存块中
                Marshal.WriteIntPtr(arrayPtr, i * IntPtr.Size, strPtr);
            }

            return arrayPtr;
        }

        int IOcrService.Recognize(List<string> srcImage, string dstPath, string language)
        {
            IntPtr[] listSrc;
            var infilename = StringArrayToUtf8PtrArray(srcImage, out listSrc);
            IntPtr dstPathPtr = StringToUtf8Ptr(dstPath);
            // Dispatches on the static outType set by SetOCRParameter; before any SetOCRParameter
            // call it is the default PdfSearchable, with pdfType and compression both 0. Epub
            // reaches no native call.
            switch (outType)
            {
                case Enum.OutTypeEnum.PdfSearchable:
                case Enum.OutTypeEnum.PdfText:
                    MysherOCRHelper.mysher_ocr_pdf(infilename, srcImage.Count, dstPathPtr, pdfType, compression, GetSimpleLang(language), processCallBack);
                    break;
                case Enum.OutTypeEnum.Docx:
                    MysherOCRHelper.mysher_ocr_word(infilename, srcImage.Count, dstPathPtr, GetSimpleLang(language), processCallBack);
                    break;
                case Enum.OutTypeEnum.Xlsx:
                    MysherOCRHelper.mysher_ocr_table(infilename, srcImage.Count, dstPathPtr, GetSimpleLang(language), processCallBack);
                    break;
                case Enum.OutTypeEnum.Txt:
                    MysherOCRHelper.mysher_ocr_txt(infilename, srcImage.Count, dstPathPtr, GetSimpleLang(language), processCallBack);
                    break;
                case Enum.OutTypeEnum.Epub:
                    break;
            }

            // The strings are freed through listSrc first, and only then the block that held their
            // addresses, since the block does not own the strings.
            foreach (var item in listSrc)
            {
                Marshal.FreeHGlobal(item);
            }

            Marshal.FreeHGlobal(infilename);
            Marshal.FreeHGlobal(dstPathPtr);

            // Returns 0 whatever the native conversion reported.
            return 0;
        }

        int IOcrService.SetProcessCallback()
        {
            // Only combines the handler into the static delegate that Recognize passes to the
            // library, so registration takes effect on the next Recognize; without it, null is
            // passed.
            processCallBack += callback;
            return 0;
        }

        int IOcrService.RemoveProcessCallBack()
        {
            // Removes one copy of this instance's handler; if none is present the delegate is left
            // unchanged.
            processCallBack -= callback;
            return 0;
        }

        int IOcrService.SetOCRParameter(Enum.OutTypeEnum outTypeEnum, Enum.CompressionEnum compressionEnum, bool isIHQC)
        {
            // Example: (PdfText, High) sets pdfType to 1 and compression to 60, which Recognize
            // passes as type and quality. Docx, Xlsx, Txt and Epub leave pdfType at its previous
            // value.
            outType = outTypeEnum;
            switch (outType)
            {
                case Enum.OutTypeEnum.PdfSearchable:
                    pdfType = 2;
                    break;
                case Enum.OutTypeEnum.PdfText:
                    pdfType = 1;
                    break;
                case Enum.OutTypeEnum.Docx:
                    break;
                case Enum.OutTypeEnum.Xlsx:
                    break;
                case Enum.OutTypeEnum.Txt:
                    break;
                case Enum.OutTypeEnum.Epub:
                    break;
            }

            switch (compressionEnum)
            {
                case Enum.CompressionEnum.Standard:
                    compression = 100;
                    break;
                case Enum.CompressionEnum.Low:
                    compression = 80;
                    break;
                case Enum.CompressionEnum.High:
                    compression = 60;
                    break;
                case Enum.CompressionEnum.Disable_IHQC:
                    compression = 50;
                    break;
            }
            return 0;
        }

        /// <summary>
        /// Static fields shared by every instance, so calling SetOCRParameter on one instance
        /// changes what Recognize does on all of them.
        /// </summary>
        private static Enum.OutTypeEnum outType;

        private static int pdfType, compression;

        /// <summary>
        /// Static, so handlers from several instances can be combined into it, and it stays
        /// reachable while it is passed to the library.
        /// </summary>
        private static OcrProcessCallBack.ProgressCallBackMysher processCallBack;

        private ProcessCallBackDelegate _processCallBackEvent;
        /// <summary>
        /// Maps current and total onto pos and page and reports state and thread index as 0, since
        /// the library supplies only two values.
        /// </summary>
        private void callback(int current, int total)
        {
            _processCallBackEvent?.Invoke(current, total, 0, 0);
        }
    }
}
