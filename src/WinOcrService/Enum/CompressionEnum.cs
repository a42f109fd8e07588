namespace CmOcrService.Enum
{
    /// <summary>
    /// 压缩比
    /// </summary>
    public enum CompressionEnum
    {
        /// <summary>
        /// 标准
        /// </summary>
        Standard,      
        /// <summary>
        /// 低
        /// </summary>
        Low,              
        /// <summary>
        /// 高
        /// </summary>
        High,
        /// <summary>
        /// 禁用秒压压缩
        /// </summary>
        Disable_IHQC
    }
}
