/*
 * Answers whether the assembly is a debug build; the getter is hard-wired to false whatever the
 * build configuration.
 */
namespace MIROVIA.BrareNor.SystemInformation.TaskTray.Utils
{
    /// <summary>
    /// アセンブリの状態確認ユーティリティ
    /// </summary>
    internal static class AssemblyState
    {
        /// <summary>
        /// アセンブリがデバッグビルドかどうかを返す
        /// </summary>
        public static bool IsDebug
        {
            get
            {
                return false;
            }
        }
    }
}
