/*
 * Reads notice settings from the launch arguments. ParseCommand checks the count first, then finds
 * each flag by an exact, case-sensitive match and takes the element after it as its value. The
 * header, message and duration are required, while /res is a bare flag. The properties stay at
 * their defaults until ParseCommand succeeds.
 */
using MIROVIA.BrareNor.ClientUpdater.Notifier.Enums;
using Microsoft.Toolkit.Uwp.Notifications;
using System;

namespace MIROVIA.BrareNor.ClientUpdater.Notifier.Models
{
    /// <summary>
    /// LaunchParametersクラス
    /// </summary>
    internal class LaunchParameters
    {
        /// <summary>
        /// 引数リスト
        /// </summary>
        private readonly string[] _args;

        /// <summary>
        /// 通知見出し
        /// </summary>
        public string Header { get; private set; }

        /// <summary>
        /// 通知メッセージ
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// 通知表示時間
        /// </summary>
        public ToastDuration Duration { get; private set; }

        /// <summary>
        /// 通知の応答種別
        /// </summary>
        public ResponseType ResType { get; private set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="args">引数リスト</param>
        public LaunchParameters(string[] args)
        {
            _args = args;
        }

        /// <summary>
        /// 受信コマンドを解析する
        /// </summary>
        /// <exception cref="ArgumentException">コマンドが誤っている場合</exception>
        public void ParseCommand()
        {
            // The first element is not counted. For example, key /header H /msg M /dur D is 7
            // elements, giving 6, and adding /res gives 7. Any count outside 6 to 7 throws.
            var recvCommandLength = _args.Length - 1;
            if (recvCommandLength < Common.Constants.MIN_CMD_LENGTH || recvCommandLength > Common.Constants.MAX_CMD_LENGTH)
            {
                throw new ArgumentException("Invalid command length.");
            }

            // If a flag appears twice, IndexOf takes the first one.
            var index = Array.IndexOf(_args, "/header");
            if (index != -1)
            {
                Header = _args[index + 1];
            }
            else
            {
                throw new ArgumentException("Invalid command : CMD_HEADER");
            }

            index = Array.IndexOf(_args, "/msg");
            if (index != -1)
            {
                Message = _args[index + 1];
            }
            else
            {
                throw new ArgumentException("Invalid command : CMD_MSG");
            }

            index = Array.IndexOf(_args, "/dur");
            if (index != -1)
            {
                // The value must be an integer and a defined ToastDuration member. Text such as
                // "abc" fails TryParse and throws FormatException rather than ArgumentException.
                if (int.TryParse(_args[index + 1], out var value)
                    && Enum.IsDefined(typeof(ToastDuration), value)
                   )
                {
                    Duration = (ToastDuration)value;
                }
                else
                {
                    throw new FormatException("Invalid command : CMD_DURATION=" +
                                              $"{_args[index + 1]}"
                                             );
                }
            }
            else
            {
                throw new ArgumentException("Invalid command : CMD_DURATION");
            }

            // Only the presence of /res counts. Without it, ResType keeps its default,
            // NotRequired, the first enum member.
            index = Array.IndexOf(_args, "/res");
            if (index != -1)
            {
                ResType = ResponseType.Required;
            }
        }
    }
}
