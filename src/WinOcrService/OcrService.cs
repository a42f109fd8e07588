using CmOcrService.Enum;
using System.Collections.Generic;

namespace CmOcrService
{
    /// <summary>
    /// OCR进度回调函数
    /// </summary>
    /// <param name="pos">已处理页数</param>
    /// <param name="page">总页数</param>
    /// <param name="state">ocr状态 
    ///             4：正在执行ocr服务系统
    ///             5：正在释放系统资源
    ///             11：正在将OCR结果输出到文件中 
    ///             0：OCR执行完毕，show progressbar
    /// </param>
    /// <param name="nThreadIndex">线程ID</param>
    public delegate void ProcessCallBackDelegate(int pos, int page, int state, int nThreadIndex);

    /// <summary>
    /// Common contract for both OCR backends. SetOCRParameter must come before Recognize: the IRIS
    /// backend pushes the settings to native code immediately, and the Mysher backend keeps them in
    /// static fields that Recognize reads. Progress reaches subscribers of ProcessCallBackEvent
    /// only after SetProcessCallback has been called. Recognize, Init and UnInit report 0 for
    /// success. Language arguments are names from GetSupportLanguage.
    /// </summary>
    public interface IOcrService
    {
        /// <summary>
        /// OCR进度回调事件
        /// </summary>
        event ProcessCallBackDelegate ProcessCallBackEvent;

        /// <summary>
        /// 初始化,获取支持的语言
        /// </summary>
        /// <returns>支持的语言列表，KeyValuePair(id, 语言名称) </returns>
        Dictionary<int, string> GetSupportLanguage();

        /// <summary>
        /// OCR识别
        /// </summary>
        /// <param name="srcImage">需要识别的图片列表</param>
        /// <param name="dstPath">输出文件路径</param>
        /// <param name="language">语言名称</param>
        /// <returns>0 成功，其余为失败</returns>
        int Recognize(List<string> srcImage, string dstPath, string language);

        /// <summary>
        /// 添加进度回调
        /// </summary>
        /// <returns></returns>
        int SetProcessCallback();
        /// <summary>
        /// 移除进度回调
        /// </summary>
        /// <returns></returns>
        int RemoveProcessCallBack();
        /// <summary>
        /// 设置Ocr参数
        /// </summary>
        /// <param name="outTypeEnum"></param>
        /// <param name="compressionEnum"></param>
        /// <param name="isIHQC"></param>
        /// <returns></returns>
        int SetOCRParameter(OutTypeEnum outTypeEnum, CompressionEnum compressionEnum, bool isIHQC);
        /// <summary>
        /// 取消OCR
        /// </summary>
        /// <returns></returns>
        int CancelRecognize();

        /// <summary>
        /// 自动调整图像方向
        /// </summary>
        /// <param name="src">输入图像路径</param>
        /// <param name="dst">输出图像路径</param>
        /// <param name="languageName">语言名称</param>
        /// <returns></returns>
        bool DetectOrientation(string src, string dst, string languageName);

        /// <summary>
        /// 读取图片文本
        /// </summary>
        /// <param name="infilename"></param>
        /// <param name="language"></param>
        /// <returns></returns>
        List<string> GetOCRText(string infilename, string language = "ch");

        /// <summary>
        /// 将文本转换为图片
        /// </summary>
        /// <param name="infilename"></param>
        /// <param name="data"></param>
        /// <param name="translateToLang"></param>
        /// <returns></returns>
        int SetTextToPic(string infilename, List<string> data, string translateToLang);

        /// <summary>
        /// 初始化
        /// </summary>
        /// <returns></returns>
        int Init(string lang);

        /// <summary>
        /// 反初始化
        /// </summary>
        /// <returns></returns>
        int UnInit();
    }
}
