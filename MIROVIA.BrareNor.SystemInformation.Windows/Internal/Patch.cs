/*
 * Collects Windows Update patch information through the Windows Update Agent COM API and WMI.
 * RunCollect first gathers pending updates, searching online and falling back to the local cache
 * if that search throws. It then keeps successful installation entries from the update history
 * that are not among the pending updates, and finally reads hotfix IDs from
 * Win32_QuickFixEngineering, returning all three lists in one PatchData. GetUtcLastUpdateDate
 * reuses the same history and pending queries to pick one date, and ExportInstalledPatch writes
 * installed updates and history to a CSV file. Each query opens its own UpdateSession, so calls
 * share no state and need no particular order.
 */
namespace MIROVIA.BrareNor.SystemInformation.Windows.Internal
{
    using MIROVIA.BrareNor.SystemInformation.Windows.DataModels;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Timers;
    using WUApiLib;

    /// <summary>パッチ情報を取得します。</summary>
    internal class Patch
    {
        /// <summary>適用待ちパッチ検索条件</summary>
        private const string SEARCH_UNPATCH_CONDITION = "IsInstalled=0 And AutoSelectOnWebSites=1 And IsHidden=0";
        /// <summary>パッチ収集を非同期に実行</summary>
        /// <returns>収集内容</returns>
        internal Task<PatchData> RunCollectAsync()
        {
            // Any exception from RunCollect is stored in the task and rethrown, wrapped in an
            // AggregateException, when the task is waited on.
            return Task.Run(() => { return this.RunCollect(); });
        }

        /// <summary>パッチ収集を実行</summary>
        /// <returns>収集内容</returns>
        internal PatchData RunCollect()
        {
            try
            {
                // The pending list is built first because the history loop below filters against
                // its Ids.
                var unpatches = new List<DataModels.PatchInfo>();

                // 適用待ちパッチ取得
                var unPatchSearchResult = this.GetUnpatches();
                // UnPatchCollection is null when the search returned no result object, and that
                // case counts the same as an empty list.
                if (unPatchSearchResult.UnPatchCollection != null && unPatchSearchResult.UnPatchCollection.Count > 0)
                {
                    foreach (IUpdate item in unPatchSearchResult.UnPatchCollection)
                    {
                        var info = new DataModels.PatchInfo();
                        // A pending update without an identity gets a null Id, and no history
                        // entry can match it.
                        info.Id = item.Identity?.UpdateID;
                        info.Title = item.Title;
                        info.Description = item.Description;

                        info.MsrcSeverity= item.MsrcSeverity;
                        info.InstallDate = null;
                        // Every pending item carries the same flag, telling whether the online
                        // search succeeded or the offline fallback was used.
                        info.IsOnline = unPatchSearchResult.IsOnline;
                        // Only the first more-info URL is kept.
                        info.SupportUrl = item.MoreInfoUrls != null && item.MoreInfoUrls.Count > 0 ? item.MoreInfoUrls[0] : null;

                        // 例： KB2267602
                        if (item.KBArticleIDs != null && item.KBArticleIDs.Count > 0)
                        {
                            // Only the first KB article is used, and "KB" is added when missing:
                            // "2267602" becomes "KB2267602", while "KB2267602" is kept as is.
                            info.KbNumber = item.KBArticleIDs[0].IndexOf("KB") >= 0 ? item.KBArticleIDs[0] : @"KB" + item.KBArticleIDs[0];
                        }

                        unpatches.Add(info);
                    }
                }

                // インストール済（履歴から取得）
                var patches = new List<DataModels.PatchInfo>();
                // Null here means the history count was zero.
                var history = this.GetPatches();
                if (history != null && history.Count > 0)
                {
                    // Entries are not de-duplicated, so an update installed successfully twice
                    // yields two items.
                    foreach (IUpdateHistoryEntry item in history)
                    {
                        // 適用パッチに含まれていない、インストールに成功したものは、インストール済とみなす
                        if (IsInstalledEntry(item) && !unpatches.Any(u => item.UpdateIdentity != null && item.UpdateIdentity.UpdateID == u.Id))
                        {
                            var info = new DataModels.PatchInfo();
                            info.Id = item.UpdateIdentity?.UpdateID;
                            info.Title = item.Title;
                            info.Description = item.Description;

                            info.MsrcSeverity = null;
                            // The history date is formatted as is, with no time-zone conversion.
                            info.InstallDate = item.Date.ToString("yyyy/MM/dd HH:mm:ss");
                            info.SupportUrl = null;

                            // KB番号の抽出
                            info.KbNumber = this.GetKbNumberFromTitle(item.Title);

                            patches.Add(info);
                        }
                    }
                }

                // WMIから直接取得したもの
                var patchesWmi = this.GetPatchesFromWMI();

                // The WMI list is gathered on its own and is not merged or matched with the other
                // two lists.
                return new PatchData
                {
                    Patches = patches,
                    UnPatches= unpatches,
                    WmiPatches = patchesWmi,
                };
            }
            catch { throw; }
        }

        /// <summary>更新履歴の最終更新日を UTC で取得 </summary>
        /// <returns>更新履歴の最終更新日（Null:未更新状態）</returns>
        internal DateTime?  GetUtcLastUpdateDate()
        {
            try
            {
                var history = this.GetPatches();
                // An empty history returns null before the pending-update search, so no online
                // search runs in that case.
                if (history == null || history.Count <= 0) { return null; }

                var targetUtcDateTime = new DateTime?();

                var unpatches = this.GetUnpatches();
                if (unpatches.UnPatchCollection == null || unpatches.UnPatchCollection.Count <= 0)
                {
                    // With no pending updates, the first successful installation in the history is
                    // taken as the latest, which assumes the history query returns newest first.
                    targetUtcDateTime = history.Cast<IUpdateHistoryEntry>().FirstOrDefault(IsInstalledEntry)?.Date;
                }
                else
                {
                    // Entries without an identity, and failed or uninstall entries, are skipped. The
                    // first history entry not found among the pending updates gives the date, so
                    // if every entry matches, null is returned.
                    for (var i = 0; i < history.Count; i++)
                    {
                        // 適用、適用済に含まれていないものの適用日を返却
                        var foundFlag = false;
                        var item = history[i];
                        if (item.UpdateIdentity != null && IsInstalledEntry(item))
                        {
                            for (var j = 0; j < unpatches.UnPatchCollection.Count; j++)
                            {
                                var unpatch = unpatches.UnPatchCollection[j];
                                // Matching compares UpdateID only, so any revision of a pending
                                // update counts as a match.
                                if (unpatch.Identity!= null && item.UpdateIdentity.UpdateID == unpatch.Identity.UpdateID)
                                {
                                    foundFlag = true;
                                    break;
                                }
                            }

                            if (!foundFlag)
                            {
                                // Date is returned exactly as the history entry holds it.
                                targetUtcDateTime = item.Date;
                                break;
                            }
                        }
                    }
                }

                return targetUtcDateTime;
            }
            catch { throw; }
        }

        /// <summary>履歴の項目がインストールに成功したものか</summary>
        private static bool IsInstalledEntry(IUpdateHistoryEntry entry)
        {
            // Only installation operations that succeeded, with or without errors, count. Failed,
            // aborted or in-progress results and uninstallations are excluded.
            return entry.Operation == UpdateOperation.uoInstallation
                && (entry.ResultCode == OperationResultCode.orcSucceeded || entry.ResultCode == OperationResultCode.orcSucceededWithErrors);
        }

        /// <summary>更新履歴の取得 Windows Update (wuapi.dll)  </summary>
        /// <returns>インストール済更新一覧</returns>
        private IUpdateHistoryEntryCollection GetPatches()
        {
            try
            {
                var session = new UpdateSession();
                var updateSearcher = session.CreateUpdateSearcher();

                // 更新履歴の件数取得
                var count = updateSearcher.GetTotalHistoryCount();
                // Zero history returns null rather than an empty collection, so both callers check
                // for null.
                if (count == 0) { return null; }

                // すべての履歴を取得
                return updateSearcher.QueryHistory(0, count);
            }
            catch { throw; }
        }

        /// <summary>未適用更新情報を取得 Windows Update (wuapi.dll) </summary>
        /// <returns>未適用更新情報</returns>
        private UnPatchSearchResult GetUnpatches()
        {
            // 本処理
            Func<string, bool, UpdateCollection> searchUpdates = (criteria, online) =>
            {
                // A fresh session and searcher are made for each attempt, so the online and
                // offline searches share no searcher state.
                var session = new UpdateSession();
                var updateSearcher = session.CreateUpdateSearcher();

                // ssDefault lets the update agent choose which update server to query.
                updateSearcher.ServerSelection = ServerSelection.ssDefault;
                // Js, .Net,ClickOnce などのライブラリ関連なしなどのノイズ的なリストを抑制
                updateSearcher.IncludePotentiallySupersededUpdates = false;

                // With Online set to false, the search uses only update metadata already cached on
                // the machine.
                updateSearcher.Online = online;

                var result = updateSearcher.Search(criteria);
                // A null return leaves UnPatchCollection null, which callers treat as "no pending
                // updates".
                if (result == null || result.Updates == null) { return null; }

                return result.Updates;
            };

            var unPatchSearchResult = new UnPatchSearchResult();

            // まずオンラインで取得を試行する
            try
            {
                // The criteria select updates that are not installed, are auto-selected on
                // websites and are not hidden.
                unPatchSearchResult.UnPatchCollection = searchUpdates.Invoke(SEARCH_UNPATCH_CONDITION, true);
                // IsOnline is set only after the online search returns. If that search throws, the
                // catch repeats it offline, and an exception from the offline attempt leaves this
                // method.
                unPatchSearchResult.IsOnline = true;
            } catch {
                // オンラインが失敗した場合は、ローカルキャッシュ方式で取得を試行する
                unPatchSearchResult.UnPatchCollection = searchUpdates.Invoke(SEARCH_UNPATCH_CONDITION, false);
                unPatchSearchResult.IsOnline = false;
            }

            return unPatchSearchResult;
        }

        /// <summary>WMI から直接取得したパッチ一覧。 </summary>
        /// <returns>パッチ一覧</returns>
        private List<DataModels.PatchInfo> GetPatchesFromWMI()
        {
            try
            {
                var hotfixs = new List<DataModels.PatchInfo>();

                // Both the searcher and the result collection are disposed by the using blocks.
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_QuickFixEngineering "))
                {
                    using (var results = searcher.Get())
                    {
                        foreach(ManagementObject row in results)
                        {
                            // Win32_QuickFixEngineering
                            // https://docs.microsoft.com/ja-jp/previous-versions/windows/desktop/legacy/aa394391(v=vs.85)

                            var id = row["HotFixID"] == null ? null : row["HotFixID"].ToString();
                            // Rows with a null or blank HotFixID are skipped. Only KbNumber is
                            // filled, and every other field keeps its default.
                            if (string.IsNullOrWhiteSpace(id)) { continue; }

                            var hotfix = new DataModels.PatchInfo();
                            hotfix.KbNumber = id;

                            hotfixs.Add(hotfix);
                        }
                    }
                }

                return hotfixs;
            }
            catch { throw; }
        }

        /// <summary>タイトルから KB 番号を抽出 </summary>
        /// <param name="title">タイトル。</param>
        /// <returns>KB 番号</returns>
        private string GetKbNumberFromTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title)) { return null; }

            // The match is case-sensitive and only the first hit is used: "Update KB5005565
            // (KB123)" gives "KB5005565".
            var pattern = @"KB\d+";
            Regex regex = new Regex(pattern);
            var match = regex.Match(title);
            if (match.Success)
            {
                return match.Value;
            }
            else
            {
                return null;
            }
        }

        /// <summary>インストール済の更新プログラムの出力 </summary>
        /// <param name="outputDirPath">出力先のディレクトリ パスを指定。未指定の場合はアプリケーションフォルダ配下に出力 </param>
        internal void ExportInstalledPatch(string outputDirPath)
        {
            var fileFullName = string.Empty;
            StringBuilder outputText = new StringBuilder();
            outputText.AppendLine("SearchType,UpdateID,Name,Description,Date");
            string ToCsvField(string value) => "\"" + value?.Replace("\"", "\"\"") + "\"";

            try
            {
                // A blank or nonexistent directory falls back to the folder of the executing
                // assembly, taken from its CodeBase URI as a local path.
                if (string.IsNullOrWhiteSpace(outputDirPath) || !Directory.Exists(outputDirPath))
                {
                    var dirPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
                    fileFullName = Path.Combine(dirPath, @"wua_intallted_patch.csv");
                }
                else
                {
                    fileFullName = Path.Combine(outputDirPath, @"wua_intallted_patch.csv");
                }

                // 各オブジェクトの取得
                var session = new UpdateSession();
                var updateSearcher = session.CreateUpdateSearcher();

                // インストール済み更新プログラムの一覧を取得（Microsoft Update )
                var result = updateSearcher.Search(@"IsInstalled=1");
                // Titles and descriptions are quoted, so a comma or line break inside them stays
                // in its field.
                if (result.Updates.Count > 0)
                {
                    for (int i = 0; i < result.Updates.Count; i++)
                    {
                        var item = result.Updates[i];
                        // The date column comes from LastDeploymentChangeTime, not from an
                        // installation history date.
                        outputText.AppendLine(@"IsInstalled=1" + "," + item.Identity.UpdateID + "," + ToCsvField(item.Title) + "," + ToCsvField(item.Description) + "," + item.LastDeploymentChangeTime.ToString("yyyy/MM/dd HH:mm:ss"));
                    }
                }

                // 適用履歴一覧（WindowsUpdate)
                int count = updateSearcher.GetTotalHistoryCount();
                if (count > 0)
                {
                    // The separator is a plain line, not a CSV record, placed between the two
                    // sections.
                    outputText.AppendLine(@"================================ History ================================");

                    // すべての履歴を取得
                    var updatehistory = updateSearcher.QueryHistory(0, count);
                    // The loop runs to the total counted before the query, so it reads every
                    // fetched entry.
                    for (int i = 0; i < count; i++)
                    {
                        var item = updatehistory[i];
                        outputText.AppendLine(@"QueryHistory" + "," + item.UpdateIdentity?.UpdateID + "," + ToCsvField(item.Title) + "," + ToCsvField(item.Description) + "," + item.Date.ToString("yyyy/MM/dd HH:mm:ss"));
                    }
                }

                // The file is overwritten, not appended, and written in Shift-JIS encoding.
                using(var writer = new StreamWriter(fileFullName, false, Encoding.GetEncoding("Shift-JIS")))
                {
                    writer.Write(outputText.ToString());
                    writer.Flush();
                }
            }
            catch { throw; }
        }

        /// <summary>適用待ち結果を表現するクラス </summary>
        private class UnPatchSearchResult
        {
            /// <summary>
            /// Holds null when the search produced no result object.
            /// </summary>
            public UpdateCollection UnPatchCollection { get; set; }
            public bool IsOnline { get; set; }
        }
    }
}
