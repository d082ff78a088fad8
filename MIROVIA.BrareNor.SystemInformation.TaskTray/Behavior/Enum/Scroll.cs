namespace MIROVIA.BrareNor.SystemInformation.TaskTray.Behavior.Enum
{
    /// <summary>
    /// 一覧のスクロール指示
    /// </summary>
    public enum Scroll
    {
        /// <summary>指示なし</summary>
        None,
        /// <summary>先頭へ</summary>
        ToTop
    }
}
