/*
 * Moves authentication log records from the log file into a pending list file, sends them, and
 * rewrites the list with only the lines whose send failed. StartSync runs three steps in order and
 * stops at the first that fails. AppendAuthLog drains the log file into the list file. ReadAuthLog
 * parses the list and sends each record, folding consecutive matching failures into one.
 * UpdateAuthList writes resendList back. When a tag file exists, SkipAuthLog first trims the log
 * file up to the tagged record; resendList is the state shared between the steps.
 */
using AuthMgr.Entity.Dto;
using DeskTopTimerecorder.Log;
using DeskTopTimerecorder.Utility;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using static HTCredentialSyncService.CredentialSyncService;

namespace HTCredentialSyncService
{
    internal class AuthLogSync
    {
        /// <summary>
        /// File names joined to CommonUtility.FOLDER_AUTH_DATA_PATH in the constructor: the log
        /// file is drained on each run, the list file holds records still to be sent, and the tag
        /// file names a record up to which the log file is trimmed.
        /// </summary>
        private const string logFile = "authLog.txt";
        private const string listFile = "authLogList.txt";
        private const string tagFile = "authLogTag.txt";

        /// <summary>
        /// 認証ログ結果。
        /// </summary>
        private enum AuthLogResult
        {
            /// <summary>
            /// Values of the RESULT column; strToAuthData rejects any other number, and
            /// isSingleSession merges only ERROR records.
            /// </summary>
            ERROR = 0,
            SUCCEED
        }
        /// <summary>
        /// 認証ログ値リスト
        /// </summary>
        private enum AuthLogValue
        {
            /// <summary>
            /// Zero-based column positions in a comma-separated record line; NUMOFCOLUMNNS follows
            /// SCORE and so equals 8, the exact column count strToAuthData requires.
            /// </summary>
            DATE = 0,
            SID = 1,
            UNIQ = 2,
            RESULT = 3,
            FACTOR = 4,
            ERRORFACTOR = 5,
            SUBTYPE = 6,
            SCORE = 7,
            NUMOFCOLUMNNS
        }

        private string logFilePath;
        private string listFilePath;
        private string tagFilePath;
        /// <summary>
        /// Raw lines to be written back to the list file: filled by SendAuthLog during ReadAuthLog
        /// and consumed by UpdateAuthList.
        /// </summary>
        private List<string> resendList = new List<string>();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public AuthLogSync()
        {
            this.logFilePath = Path.Combine(CommonUtility.FOLDER_AUTH_DATA_PATH, logFile);
            this.listFilePath = Path.Combine(CommonUtility.FOLDER_AUTH_DATA_PATH, listFile);
            this.tagFilePath = Path.Combine(CommonUtility.FOLDER_AUTH_DATA_PATH, tagFile);
        }

        /// <summary>
        ///認証ログ。
        /// </summary>
        public bool StartSync()
        {
            // The same instance is reused for every run, so lines kept from a previous run would
            // otherwise be written into the list file again.
            this.resendList.Clear();

            // 認証ログ追記。
            if (!this.AppendAuthLog())
            {
                return false;
            }

            // 認証ログ読取。
            if (!this.ReadAuthLog())
            {
                // Each step returns false only after logging an exception; UpdateAuthList is then
                // skipped, so the list file keeps all its lines and is read again in full on the
                // next run.
                return false;
            }

            // 認証リスト更新。
            if (!this.UpdateAuthList())
            {
                return false;
            }

            // 成功 。
            return true;
        }

        /// <summary>
        /// 認証ログ追記。
        /// </summary>
        private bool AppendAuthLog()
        {
            try
            {
                // ログファイルがない
                if (!File.Exists(this.logFilePath))
                {
                    // Nothing new to drain, but records already in the list file are still
                    // processed by ReadAuthLog.
                    return true;
                }

                // タグ確認
                if (File.Exists(this.tagFilePath))
                {
                    // Runs before draining, so lines up to the tagged record are dropped from the
                    // log file instead of being copied into the list.
                    this.SkipAuthLog();
                }

                // 排他
                CommonUtility.StartFileIO(10, 1000, () =>
                {
                    // FileShare.None makes other opens of the log file fail while this stream is
                    // open, so no line can be written between the read and the truncation on the
                    // same stream.
                    using (FileStream fs = new FileStream(this.logFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        // 読込データを追記。
                        string logData = sr.ReadToEnd();
                        // The list file is appended to, and created if absent, before the log is
                        // truncated; if the append throws, the log keeps its contents.
                        if (logData.Length > 0)
                        {
                            File.AppendAllText(this.listFilePath, logData);
                            // バッファクリア。
                            fs.SetLength(0);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // エラーログ出力。
                ErrorLogger.WriteErrorLog(ex, CredentialSyncService.FOLDER_ERROR_LOG);
                return false;
            }

            // 成功 。
            return true;
        }

        /// <summary>
        /// 認証ログ読取。
        /// </summary>
        private bool ReadAuthLog()
        {
            try
            {
                // data holds the record being built up and line the raw text of its latest source
                // line; merge collects the earlier raw lines already folded into data.
                AuthLib.AuthLogData data = null;
                AuthLib.AuthLogData check = null;
                string line = null;
                string newLine = null;
                List<string> merge = new List<string>();

                // ファイル有無確認。
                if (!File.Exists(this.listFilePath))
                {
                    return true;
                }

                using (var reader = new StreamReader(this.listFilePath))
                {
                    // 一行目だけ特別処理。
                    while (reader.Peek() >= 0)
                    {
                        // This loop only seeds data with the first parseable line; if none parses,
                        // the reader is at the end, the second loop does not run, data stays null
                        // and nothing is sent.
                        line = reader.ReadLine();
                        data = strToAuthData(line);
                        if (data != null)
                        {
                            break;
                        }
                        // データ異常。
                        CredentialSyncService._logger.Info("Invalid auth log. {0}", line);
                    }

                    while (reader.Peek() >= 0)
                    {
                        // 読込。
                        newLine = reader.ReadLine();
                        // An unparseable line is logged and skipped without breaking the current
                        // merge, and since it never reaches resendList it is dropped from the list
                        // file after this pass.
                        check = strToAuthData(newLine);
                        if (check == null)
                        {
                            // データ異常。
                            CredentialSyncService._logger.Info("Invalid auth log. {0}", newLine);
                            continue;
                        }

                        // 新規と結合出来るか確認。
                        if (isSingleSession(data, check))
                        {
                            // 結合出来る。
                            CredentialSyncService._logger.Info("Merged auth log. {0}", line);
                            // 外部ツール対応、Countは数字そのまま、成功(1)/失敗(0)の Resultに。
                            check.Count = data.Count;
                            // The newer record replaces data but inherits the running count: three
                            // consecutive ERROR lines for one user with the same error factor give
                            // counts 1, 2 and 3, so the third record is sent with Count 3 while
                            // merge holds the first two raw lines.
                            data = check;
                            data.Count++;
                            // Keeps the superseded raw line so a failed send can put every merged
                            // line back into the list.
                            merge.Add(line);
                            line = newLine;
                        }
                        else
                        {
                            // 結合出来ない。
                            // 送信。
                            SyncAuthLog(data, line, merge);

                            // 下げる。
                            data = check;
                            line = newLine;
                            // merge is cleared only after SyncAuthLog returns, because SendAuthLog
                            // copies its entries into resendList with AddRange.
                            merge.Clear();
                        }
                    }

                    // The loop sends a record only when a following line fails to merge with it,
                    // so the last pending record is sent here.
                    if (data != null)
                    {
                        // ラスト送信。
                        SyncAuthLog(data, line, merge);
                    }
                }
            }
            catch (Exception ex)
            {
                // エラーログ出力。
                ErrorLogger.WriteErrorLog(ex, CredentialSyncService.FOLDER_ERROR_LOG);
                return false;
            }

            // 成功。
            return true;
        }

        /// <summary>
        /// 認証ログ送信。
        /// </summary>
        private void SyncAuthLog(AuthLib.AuthLogData data, string line, List<string> merge)
        {
            // A record whose user has no DTO is logged but not added to resendList, so its lines
            // leave the list file when it is rewritten.
            UserDTO dto = CommonUtility.GetAuthLogUser(data);
            if (dto != null)
            {
                // 送信
                this.SendAuthLog(data, dto, line, merge);
            }
            else
            {
                // データ異常。
                // 個人ファイルが無いため。送信される事はない。
                CredentialSyncService._logger.Info("Invalid auth log user. {0}", line);
            }
        }

        /// <summary>
        /// 認証ログ送信。
        /// </summary>
        private void SendAuthLog(AuthLib.AuthLogData data, UserDTO userDTO, string line, List<string> merge)
        {
            try
            {
                Dictionary<string, string> response = null;

                // response is not examined here; only the boolean result decides whether the lines
                // are kept.
                if (CommonUtility.SyncAuthLog(data, userDTO, CredentialSyncService.FOLDER_ERROR_LOG, out response))
                {
                    // 成功
                    CredentialSyncService._logger.Info("Completed send auth log. {0}", line);
                }
                else
                {
                    // 失敗。
                    CredentialSyncService._logger.Info("Failed send auth log. {0}", line);

                    // 送信リスト確保。
                    resendList.AddRange(merge);
                    // Merged lines are added before the final one, so UpdateAuthList writes them
                    // back in their original file order.
                    resendList.Add(line);
                }
            }
            catch (Exception ex)
            {
                // 例外。
                ErrorLogger.WriteErrorLog(ex, FOLDER_ERROR_LOG);
                // On an exception the line is logged, and resendList is left unchanged.
                CredentialSyncService._logger.Info("Invalid auth log. {0}", line);
            }
        }

        /// <summary>
        /// 認証セッション結合確認。
        /// </summary>
        private bool isSingleSession(AuthLib.AuthLogData l, AuthLib.AuthLogData r)
        {
            // Two records merge only when both are failures for the same user with the same error
            // factor; a success, another user or another factor starts a new record.
            return l.UserID == r.UserID 
                && l.Result == (int)AuthLogResult.ERROR
                && r.Result == (int)AuthLogResult.ERROR
                && l.ErrorFactor == r.ErrorFactor;
        }

        /// <summary>
        /// 認証リスト更新
        /// </summary>
        private bool UpdateAuthList()
        {
            try
            {
                // With nothing to resend, the list file is deleted rather than left empty;
                // otherwise it is overwritten with exactly the resendList lines.
                if (resendList.Count <= 0)
                {
                    // ファイル作らずに消しちゃう
                    File.Delete(listFilePath);
                }
                else
                {
                    // ファイル作り直し。
                    using (var writer = new StreamWriter(this.listFilePath))
                    {
                        foreach (string resend in resendList)
                        {
                            // リスト書き込み。
                            writer.WriteLine(resend);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteErrorLog(ex, FOLDER_ERROR_LOG);
                return false;
            }

            // 成功。
            return true;
        }

        /// <summary>
        /// 認証ログ文字列をデータに変換。
        /// </summary>
        private AuthLib.AuthLogData strToAuthData(string line)
        {
            try
            {
                // A field containing a comma produces a ninth column, and the whole line is
                // rejected.
                string[] vals = line.Split(',');
                // 数とデータ要件確認。
                if (vals.Length != (int)AuthLogValue.NUMOFCOLUMNNS)
                {
                    return null;
                }

                var authLogData = new AuthLib.AuthLogData();
                // Date, and through the default overloads Subtype and Score, are parsed with the
                // current culture; a format mismatch throws and is caught below.
                authLogData.Date = DateTime.Parse(vals[(int)AuthLogValue.DATE], CultureInfo.CurrentCulture);
                authLogData.UserID = vals[(int)AuthLogValue.SID];
                if (authLogData.UserID.Length <= 0)
                {
                    return null;
                }
                authLogData.Uniq = vals[(int)AuthLogValue.UNIQ];
                // Every parsed record starts at Count 1; ReadAuthLog raises it when merging.
                authLogData.Count = 1;
                authLogData.Result = int.Parse(vals[(int)AuthLogValue.RESULT]);
                if (authLogData.Result != (int)AuthLogResult.SUCCEED
                    && authLogData.Result != (int)AuthLogResult.ERROR)
                {
                    return null;
                }
                authLogData.Factor = vals[(int)AuthLogValue.FACTOR];
                authLogData.ErrorFactor = vals[(int)AuthLogValue.ERRORFACTOR];
                authLogData.Subtype = int.Parse(vals[(int)AuthLogValue.SUBTYPE]);
                authLogData.Score = double.Parse(vals[(int)AuthLogValue.SCORE]);

                return authLogData;
            }
            catch (Exception ex)
            {
                // 読取失敗。パラメータ変換とか。
                ErrorLogger.WriteErrorLog(ex, FOLDER_ERROR_LOG);
                // Parse failures go to the error log as well as returning null, and callers then
                // log the line as invalid.
                return null;
            }
        }
        
        /// <summary>
        /// Trims the log file to the lines after the one matching the tag record (same Date, Uniq
        /// and UserID); the matching line and every line before it are discarded.
        /// </summary>
        private void SkipAuthLog()
        {
            // skip stays true until the tagged record is found; after that, lines are copied
            // without being parsed.
            var skip = true;
            var sendLine = new List<string>();
            AuthLib.AuthLogData tagData;
            try
            {
                _logger.Info("Start update compatible.");
                string tag;
                using (var reader = new StreamReader(this.tagFilePath))
                {
                    tag = reader.ReadLine();
                }
                // Only the first three columns of the tag line are used; an empty tag file gives a
                // null line, which fails to parse and ends the method.
                tagData = strToAuthDataTag(tag);
                if (tagData == null)
                {
                    // 失敗。
                    return;
                }

                // Uses the same exclusive open as AppendAuthLog, so the log cannot change between
                // reading and rewriting.
                CommonUtility.StartFileIO(10, 1000, () =>
                {
                    using (FileStream fs = new FileStream(this.logFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        using (var sr = new StreamReader(fs))
                        {
                            while (sr.Peek() >= 0)
                            {
                                string line = sr.ReadLine();
                                if (!skip)
                                {
                                    sendLine.Add(line);
                                    continue;
                                }

                                AuthLib.AuthLogData logData = strToAuthData(line);
                                if (logData == null)
                                {
                                    _logger.Info("Invalid auth log. {0}", line);
                                    // Unparseable lines before the match are logged and then
                                    // discarded along with the other earlier lines.
                                    continue;
                                }
                                
                                if (tagData.Date == logData.Date
                                && tagData.Uniq == logData.Uniq
                                && tagData.UserID == logData.UserID)
                                {
                                    skip = false;
                                }
                            }

                            // If the tag is never found, the file is left as it was and all its
                            // lines are drained as usual.
                            if (!skip)
                            {
                                // The file is truncated through the same stream before the kept
                                // lines are written; disposing the writer also closes fs.
                                fs.SetLength(0);
                                fs.Flush();
                                using (var writer = new StreamWriter(fs))
                                {
                                    foreach (string line in sendLine)
                                    {
                                        // リスト書き込み。
                                        writer.WriteLine(line);
                                    }
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteErrorLog(ex, FOLDER_ERROR_LOG);
            }
            finally
            {
                // The tag file is deleted whether or not a match was found or an error occurred,
                // so each tag is applied once.
                File.Delete(this.tagFilePath);
            }
        }

        /// <summary>
        /// 認証ログ文字列をデータに変換。
        /// </summary>
        private AuthLib.AuthLogData strToAuthDataTag(string line)
        {
            try
            {
                // There is no column-count check here: fewer than three columns throw and return
                // null, and extra columns are ignored.
                string[] vals = line.Split(',');
                var authLogData = new AuthLib.AuthLogData();
                authLogData.Date = DateTime.Parse(vals[(int)AuthLogValue.DATE], CultureInfo.CurrentCulture);
                authLogData.UserID = vals[(int)AuthLogValue.SID];
                if (authLogData.UserID.Length <= 0)
                {
                    return null;
                }
                authLogData.Uniq = vals[(int)AuthLogValue.UNIQ];
                return authLogData;
            }
            catch (Exception ex)
            {
                // 読取失敗。パラメータ変換とか。
                ErrorLogger.WriteErrorLog(ex, FOLDER_ERROR_LOG);
                return null;
            }
        }
    }
}
