/*
 * Runs an inventory of the local Windows machine for a user and writes the result to a JSON file,
 * encrypted with AES by default. The parameterless RunInventory makes a per-user folder under the
 * application data folder, named by the current user's SID, and passes it on. CollectMode chooses
 * both the configured file name and the collectors to run. All runs system, software and patch
 * collection in parallel, while SystemBaseOnly runs the system collector alone. Null strings are
 * then cleared, and WriteJson serializes the data to the target path directly or through a
 * temporary file that is encrypted. The public properties are read during RunInventory, so they
 * must be set before it is called.
 */
namespace MIROVIA.BrareNor.SystemInformation.Windows
{
    using MIROVIA.BrareNor.SystemInformation.Common;
    using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
    using MIROVIA.BrareNor.SystemInformation.Windows.DataModels;
    using MIROVIA.BrareNor.SystemInformation.Windows.Enum;
    using MIROVIA.BrareNor.SystemInformation.Windows.Internal;
    using Newtonsoft.Json;
    using System;
    using System.IO;
    using System.Security.Principal;
    using System.Threading.Tasks;
    using Common = MIROVIA.BrareNor.SystemInformation.Common;

    /// <summary>端末情報取得を行います。</summary>
    public class SysInfo
    {
        /// <summary>データファイルを暗号化して出力する場合 true。 </summary>
        public bool FileEncrypt { get; set; } = true;
        /// <summary>収集モードを指定します。</summary>
        public CollectMode CollectMode { get; set; } = CollectMode.All;
        /// <summary>ファイルをインデント付きで記録する場合は true 、 </summary>
        public bool FileFormattingIndented { get; set; } = false;
        /// <summary>既に本日のデータファイルが存在する場合はパスのみ返却 </summary>
        public bool SkipDataCollectionIfFileExistsToday { get; set; } = false;

        /// <summary> ローカル端末情報収集を実施し json ファイルを出力します。 </summary>
        /// <returns>出力したフルパスファイル名</returns>
        public string RunInventory()
        {
            var applicationDataFolderFullName = SystemEnvironment.GetApplicationDataFolderFullName();

            // 作業フォルダ（SID)がなければ作成
            var sid = WindowsIdentity.GetCurrent().User;
            var outputDirPath = Path.Combine(applicationDataFolderFullName, sid.ToString());
            if (!System.IO.Directory.Exists(outputDirPath))
            {
                System.IO.Directory.CreateDirectory(outputDirPath);
                // Full control is granted only when the folder is created here, not when it
                // already exists.
                Common.Utils.FileUtils.GrantFullControlLogonUser(outputDirPath);
            }

            return this.RunInventory(outputDirPath, WindowsIdentity.GetCurrent());
        }

        /// <summary>ローカル端末情報収集を実施します。</summary>
        /// <param name="outputDirPath">データを出力するパスを指定します。 </param>
        /// <param name="user">収集対象者を指定。</param>
        /// <returns>出力した json ファイルパス</returns>
        public string RunInventory(string outputDirPath, WindowsIdentity user)
        {
            // An empty path is rejected, but a missing directory is created below.
            if (string.IsNullOrEmpty(outputDirPath)) { throw new ArgumentNullException(nameof(outputDirPath)); }
            if (user == null) { throw new ArgumentNullException(nameof(user)); }

            try
            {
                if (!Directory.Exists(outputDirPath)) { Directory.CreateDirectory(outputDirPath); }

                // 出力先
                var targetJsonFilename = this.CollectMode == CollectMode.All ? AppCommonConfig.GetValue("INVENTORY_FILENAME") : AppCommonConfig.GetValue("INVENTORY_SYSBASE_FILENAME");
                // The name comes from INVENTORY_FILENAME for All and from
                // INVENTORY_SYSBASE_FILENAME for any other mode.
                var targetJsonPath = Path.Combine(outputDirPath, targetJsonFilename);

                // 本日のファイルが存在する場合はスキップ
                if (this.SkipDataCollectionIfFileExistsToday)
                {
                    if (File.Exists(targetJsonPath))
                    {
                        var fi = new FileInfo(targetJsonPath);
                        // The local last-write date is compared with today, so a file from an
                        // earlier day is collected again. The existing path is returned without
                        // checking what the file holds.
                        if (fi.LastWriteTime.Date == DateTime.Today) { return targetJsonPath; }
                    }
                }

                // This stays null if CollectMode is neither All nor SystemBaseOnly, and the null is then
                // passed to the cleaner and serialized.
                InventoryInfo inventoryInfo = null;

                // Software and SystemBase get the user, while Patch takes none.
                if (this.CollectMode == CollectMode.All)
                {
                    var systemBase = new SystemBase();
                    var software = new Software();
                    var patch = new Patch();

                    systemBase.WindowsUser = user;
                    software.WindowsUser = user;

                    var systemBaseTask = systemBase.RunCollectAsync();
                    var softwareTask = software.RunCollectAsync();
                    var patchTask = patch.RunCollectAsync();

                    // WaitAll blocks until all three tasks finish. If any of them faults, it
                    // throws an AggregateException and no file is written.
                    Task.WaitAll(systemBaseTask, softwareTask, patchTask);

                    inventoryInfo = new InventoryInfo
                    {
                        SystemInfo = systemBaseTask.Result,
                        SoftwareInfos = softwareTask.Result,
                        PatchData = patchTask.Result
                    };
                }
                else if (this.CollectMode == CollectMode.SystemBaseOnly)
                {
                    var systemInfoTask = new SystemBase { WindowsUser = user }.RunCollectAsync();
                    // A fault in system collection surfaces here as an AggregateException.
                    systemInfoTask.Wait();

                    inventoryInfo = new InventoryInfo
                    {
                        SystemInfo = systemInfoTask.Result,
                        SoftwareInfos = null,
                        PatchData = null
                    };
                }

                // すべての文字列のヌルを空文字に置換する。
                Common.Utils.StringUtils.CleanNullValueAllStrings(inventoryInfo);

                // 一時ファイルを作成してファイル出力する
                if (this.FileEncrypt)
                {
                    // The plaintext JSON goes first to tmp.json in the same folder, is encrypted
                    // into the target path, and is then deleted.
                    var tempPath = Path.Combine(outputDirPath, @"tmp.json");
                    this.WriteJson(tempPath, inventoryInfo);
                    var encryptor = new Common.Secutiry.AesFileEncryptor();
                    encryptor.EncryptFile(tempPath, targetJsonPath);
                    File.Delete(tempPath);
                }
                else
                {
                    this.WriteJson(targetJsonPath, inventoryInfo);
                }

                // The same path is returned whether encryption was used or not.
                return targetJsonPath;
            }
            catch { throw; }
        }
        
        /// <summary>UUIDの取得</summary>
        /// <returns>端末のUUID</returns>
        public string GetUUID()
        {
            try
            {
                SystemBase systemBase = new SystemBase();
                // A new SystemBase is created for each call.
                return systemBase.GetWindowsUuid();
            }
            catch { throw; }
        }

        /// <summary>取得データを JsonFile にして出力 </summary>
        /// <param name="fileName">出力先ファイルパス</param>
        /// <param name="data">出力対象データ</param>
        private void WriteJson(string fileName, InventoryInfo data)
        {
            try
            {
                string jsonString = null;

                // Indented output is used only when FileFormattingIndented is set. Otherwise the
                // JSON is compact.
                if (this.FileFormattingIndented) { jsonString = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented); }
                else { jsonString = JsonConvert.SerializeObject(data); }

                // WriteAllText overwrites any existing file and writes UTF-8 without a byte-order
                // mark.
                File.WriteAllText(fileName, jsonString);
            }
            catch { throw; }
        }
    }
}
