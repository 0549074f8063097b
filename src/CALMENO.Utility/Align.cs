namespace CALMENO.Utility
{
    /// <summary>
    /// 文本对齐方式：Left/Center/Right 用于 Table 列，default_/right_/middle_ 用于 Refer
    /// </summary>
    public enum Align
    {
        Left = 0,
        Center = 1,
        Right = 2,
        default_ = 3,
        right_ = 4,
        middle_ = 5
    }
}
