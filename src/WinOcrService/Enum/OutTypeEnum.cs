namespace CmOcrService.Enum
{
    /// <summary>
    /// 输出类型
    /// </summary>
    public enum OutTypeEnum
    {
        /// <summary>
        /// 以图片方式生成可搜索的pdf
        /// </summary>
        PdfSearchable,
        /// <summary>
        /// 识别文字，以文本方式生成可搜索的pdf
        /// </summary>
        PdfText,
        /// <summary>
        /// Word文档
        /// </summary>
        Docx,
        /// <summary>
        /// Excel文档
        /// </summary>
        Xlsx,
        /// <summary>
        /// Txt
        /// </summary>
        Txt,
        /// <summary>
        /// epub(仅厂商一次研发接口实现)
        /// </summary>
        Epub
    }
}
