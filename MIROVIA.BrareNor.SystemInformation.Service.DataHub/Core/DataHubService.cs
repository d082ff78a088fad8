using MIROVIA.BrareNor.SystemInformation.Common;
using MIROVIA.BrareNor.SystemInformation.Common.Communication;
using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using MIROVIA.BrareNor.SystemInformation.Common.Utils;
using MIROVIA.BrareNor.SystemInformation.WebClient.DataModels;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Enum;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.HttpClient;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Manager;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Models;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Structures;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Utils;
using MIROVIA.BrareNor.SystemInformation.Windows;
using System;
using System.IO;
using Topshelf;
using System.Security.Principal;
using System.Linq;
using System.Text;
using DeskTopTimerecorder.Entity.Dto;
using DeskTopTimerecorder.Utility;
using System.Management;
using AuthMgr.Entity.Dto;

namespace MIROVIA.BrareNor.SystemInformation.Service.DataHub.Core
{
    internal class DataHubService : ServiceControl
    {
        /// <summary>
        /// Logger
        /// </summary>
        private LoggingService _logger;

        /// <summary>
        /// Sending log module
        /// </summary>
        private readonly SendLogModel _sendLogModel = new SendLogModel();

        /// <summary>
        /// Message Data Module
        /// </summary>
        private readonly MessageDataModel _messageDataModel = new MessageDataModel();

        /// <summary>
        /// Constructor
        /// </summary>
        public DataHubService()
        {
            _logger = LoggingService.GetInstance();
        }

        /// <summary>
        /// When the service is launched
        /// </summary>
        /// <param name="hostControl"></param>
        /// <returns></returns>
        public bool Start(HostControl hostControl)
        {
            _logger.PrintInfoLog("Service Start.");

            return true;
        }

        /// <summary>
        /// When the service is shutdown 
        /// </summary>
        /// <param name="hostControl"></param>
        /// <returns></returns>
        public bool Stop(HostControl hostControl)
        {
            _logger.PrintInfoLog("Service Stop.");
            return true;
        }

        /// <summary>
        /// Logon, unlock and console connect
        /// </summary>
        /// <param name="hostControl"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public async void SessionChanged(HostControl hostControl, SessionChangedArguments args)
        {
            // Processed only on logon, unlock and console connect
            if (args.ReasonCode != SessionChangeReasonCode.SessionLogon && args.ReasonCode != SessionChangeReasonCode.SessionUnlock
                && args.ReasonCode != SessionChangeReasonCode.ConsoleConnect)
            {
                return;
            }

            // Session event information
            var sessionEventData = new SessionEventData()
            {
                WindowsUser = null,
                ProcessingDate = DateTime.Today,
                Event = args.ReasonCode
            };

            // Whether the data was sent to the server
            bool sendOK = false;

            try
            {
                _logger.PrintInfoLog("SessionChanged begin. SessionId: " + args.SessionId + ", ReasonCode: " + args.ReasonCode);

                // InstallState: during service processing
                var sysModel = new SystemSettingModel();
                // The install state is set before the lock is taken, so every qualifying event
                // overwrites it even if it later waits or returns early.
                sysModel.Upsert("InstallState", InstallState.DuringService.ToString());

                

                _logger.PrintDebugLog("SessionChanged lock");
                // Every session event shares one static lock, so events run one at a time and the
                // daily sent check (IsSendProcessExecuted) sees the log written by an earlier
                // event. Two quick events, such as a logon followed by a console connect, are
                // handled in turn, not side by side.
                using (await _asyncLock.LockAsync())
                {
                    _logger.PrintDebugLog("SessionChanged proc start");

                    // Delete the data according to the DATA_STORAGE_PERIOD (set the data storage period in years) set in app.config
                    var targetDate = sessionEventData.ProcessingDate.AddYears(-Convert.ToInt32(AppCommonConfig.GetValue("DATA_STORAGE_PERIOD")));
                    DeleteOldData(targetDate);

                    // The logon-user lookup runs inside the lock, so it reflects the sessions
                    // present when this event's turn comes, not when the event was raised.
                    var activeUser = SessionUtils.GetLogonUserSids();
                    if (!ValidateUserList(activeUser))
                    {
                        return;
                    }

                    // ValidateUserList has already ensured the array is not empty and every entry
                    // has the same SID, so the first entry stands for the whole list.
                    sessionEventData.WindowsUser = activeUser[0];

                    // Get event log
                    WriteLastLogonTime(sessionEventData.WindowsUser.User.ToString());

                    // Get the user information from the user SID
                    var userInfo = CommonUtility.sidToUserDTO(sessionEventData.WindowsUser.User.ToString());
                    if (userInfo == null)
                    {
                        _logger.PrintInfoLog("Couldn't retrieve the user information. SID：" + sessionEventData.WindowsUser.User.ToString());
                        return;
                    }

                    sessionEventData.UserInfo = userInfo;

                    // If it has already been executed today, do not send.
                    if (_sendLogModel.IsSendProcessExecuted(sessionEventData.WindowsUser.User.ToString(), sessionEventData.ProcessingDate))
                    {
                        // Termination
                        _logger.PrintInfoLog("Today's sending process has already been executed.");
                        return;
                    }

                    // Get RootUrl（Load the setting values of the authentication library）
                    string rootUrl = string.Empty;
                    try
                    {
                        rootUrl = GetRootUrl();
                    }
                    catch (Exception e)
                    {
                        _sendLogModel.Upsert(sessionEventData, StatusKbn.ProgramDefined, (int)ProcessStatus.FailedURL, e.Message);
                        _logger.PrintErrLog(e);

                        return;
                    }

                    // Specify "ApplicationData folder" as the output destination for the information generated/collected this time.
                    string outputDir = Path.Combine(SystemEnvironment.GetApplicationDataFolderFullName(), sessionEventData.WindowsUser.User.ToString());

                    // When creating a folder for the first time, set FullControl for the logged-in already-logged in user.
                    if (!Directory.Exists(outputDir))
                    {
                        Directory.CreateDirectory(outputDir);
                        FileUtils.GrantFullControlLogonUser(outputDir, sessionEventData.WindowsUser);
                    }

                    // Get the set file (client-side regeneration judgment) HttpClient
                    var pcCheckApi = new PcCheckApiClient();

                    // The PC check must succeed before any PC information is collected or sent. On
                    // failure, its own kind and status are recorded as the send result.
                    var resultPcCheck = await pcCheckApi.CheckCanRetrievePCLogs(sessionEventData, rootUrl, outputDir);
                    if (!resultPcCheck.IsSuccess)
                    {
                        _sendLogModel.Upsert(sessionEventData, resultPcCheck.Kind, resultPcCheck.Status, resultPcCheck.ErrorMessage);
                        return;
                    }

                    // Information collection, file generation, and API issuance HttpClient
                    var sendPcInfoApi = new SendPcInfoApiClient();
                    var resultPcInfo = await sendPcInfoApi.SendPCLogs(sessionEventData, rootUrl, outputDir);

                    // Record the sending log
                    _sendLogModel.Upsert(sessionEventData, resultPcInfo.Kind, resultPcInfo.Status, resultPcInfo.ErrorMessage);

                    // If sending PC information fails, the process is terminated.
                    if (!resultPcInfo.IsSuccess)
                    {
                        return;
                    }
                    sendOK = true;

                    // Get the UUID
                    var sys = new SysInfo();

                    // Message retrieval
                    var messageApi = new MessageApiClient();
                    var result = await messageApi.GetMessages(sessionEventData, sys.GetUUID(), rootUrl);

                    // Processing the retrieved messages
                    int notificationCount = 0;  // Number of messages to be notified to the user
                    int insertCount = 0;    // Number of messages inserted in the DB
                    int updateCount = 0;    // Number of messages updated in the DB
                    int deleteCount = 0;    // Number of messages deleted from the DB
                    // A null result leaves all four counts at zero, so nothing is notified or
                    // changed.
                    if (result != null)
                    {
                        _messageDataModel.Upsert(result, sessionEventData.UserInfo.CompanyId, sessionEventData.WindowsUser.User.ToString(), sessionEventData.UserInfo.UserId
                            , out notificationCount, out insertCount, out updateCount, out deleteCount);
                    }

                    // Log ：Number of messages received
                    _logger.PrintInfoLog(string.Format("Receive messages inserted {0} rows. updated {1} rows. deleted {2} rows.", insertCount, updateCount, deleteCount));
                    _logger.PrintInfoLog(string.Format("Receive messages notification {0} rows.", notificationCount));

                    // If there is at least one message to be notified, start the tray toast application
                    if (notificationCount > 0)
                    {

                        try
                        {
                            // Start the tray toast application
                            var taskTrayAppManager = new TaskTrayAppManager(sessionEventData.WindowsUser);
                            var isRunning = taskTrayAppManager.IsAppRunning();
                            _logger.PrintDebugLog(string.Format("ValreRel.TaskTray IsRunning:{0}", isRunning));
                            // The tray app is started only when it is not already running, so that
                            // only one instance runs per user.
                            if (!isRunning)
                            {
                                _logger.PrintDebugLog("Launch the ValreRel.TaskTray start");

                                var launchResult = taskTrayAppManager.StartTaskTrayApp();
                                _logger.PrintDebugLog(string.Format("Launch the ValreRel.TaskTray end. StartTaskTrayAppResult={0}", launchResult));
                            }

                            // To the tray toast application, send a message that the number of messages to be notified.
                            await new NamedPipeClient(_logger, sessionEventData.WindowsUser.User.ToString()).SendMessageAsync(string.Format("Toast {0}", notificationCount));
                        }
                        catch (Exception e)
                        {
                            // A failure to notify is logged only. The messages are already stored,
                            // and the send log is left showing the send result.
                            _logger.PrintErrLog(e);
                        }
                    }

                    _logger.PrintDebugLog("SessionChanged proc end");
                }
            }
            catch (Exception e)
            {
                // The failure is recorded only once a user is known, because the send log is keyed
                // by the user's SID. Once the PC information has been sent, sendOK is true, so a
                // later failure keeps the successful send row.
                if (!sendOK && sessionEventData.WindowsUser != null)
                {
                    _sendLogModel.Upsert(sessionEventData, StatusKbn.ProgramDefined, (int)ProcessStatus.OtherException, e.Message);
                }
                _logger.PrintErrLog(e);
            }
            finally
            {
                _logger.PrintInfoLog("SessionChanged end");
            }
        }

        #region private method

        /// <summary>
        /// Check the user logon sid list.
        /// </summary>
        /// <param name="userList">User logon sid list.</param>
        /// <returns></returns>
        private bool ValidateUserList(WindowsIdentity[] userList)
        {
            _logger.PrintDebugLog(string.Format("Active User Count：{0}", userList == null ? "null" : userList.Length.ToString()));
            // If the user list is empty
            if (userList == null || userList.Length == 0)
            {
                _logger.PrintInfoLog("Couldn't retrieve the user identifier.");
                return false;
            }

            // If multiple ssids are enrolled
            if (userList.Select(u => u.User).Distinct().Count() != 1)
            {
                var sb = new StringBuilder();
                sb.Append(userList[0].User.ToString());
                for (int i = 1; i < userList.Length; i++)
                {
                    sb.Append(","+userList[i].User.ToString());
                }
                _logger.PrintWarnLog("Processing ended because multiple active sessions were detected. User Sids：{0}",sb.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Get event log
        /// </summary>
        /// <param name="uid">User SID</param>
        private void WriteLastLogonTime(string uid)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(uid))
                {
                    // The exception is caught by the method's own handler below, so an empty SID
                    // is only logged and is not passed on to the caller.
                    throw new ArgumentNullException("uid");
                }

                _logger.PrintDebugLog("WriteLastLogonTime start");

                // Configure connection settings
                var options = new ConnectionOptions();
                options.EnablePrivileges = true; // Enable privileges
                options.Impersonation = ImpersonationLevel.Impersonate;

                // Settings for connecting to the event log
                var scope = new ManagementScope(@"\root\cimv2", options);
                scope.Connect();

                // Create a query
                string queryString = "SELECT * FROM Win32_NTLogEvent WHERE LogFile = 'Security' " +
                                      "  AND EventCode = '4624' " +
                                      " AND TimeGenerated > '" + ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Today.ToUniversalTime().AddDays(-1)) + "'";
                var query = new ObjectQuery(queryString);

                // Execute the query
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    using (var logs = searcher.Get())
                    {
                        // Logon information that matches the criteria
                        var lastLogonInfo = logs.Cast<ManagementObject>()
                                        .Where(r =>
                                        {
                                            if (r["TimeGenerated"] == null)
                                            {
                                                return false;
                                            }
                                            var insertionStrings = r["InsertionStrings"] as string[];
                                            if (insertionStrings == null || insertionStrings.Length < 12)
                                            {
                                                return false;
                                            }

                                            // These indexes are the positions in event 4624's
                                            // insertion strings: 4 is the target user SID, 6 is
                                            // the domain, 8 is the logon type and 11 is the
                                            // workstation name. The length check above guarantees
                                            // that index 11 exists.
                                            var logonType = insertionStrings[8].Trim();
                                            var workstationName = insertionStrings[11].Trim();
                                            var targetUserSid = insertionStrings[4].Trim();
                                            // Interactive, unlock, remote interactive or cached interactive logon only
                                            if (logonType == "2" || logonType == "7" || logonType == "10" || logonType == "11")
                                            {
                                                // Exclude background logon
                                                if (!string.IsNullOrWhiteSpace(workstationName) && workstationName != "-")
                                                {
                                                    return targetUserSid == uid;
                                                }
                                            }

                                            return false;
                                        })
                                        .Select(r =>
                                        {
                                            // This cast cannot fail, because the earlier Where has
                                            // already dropped rows whose InsertionStrings is not a
                                            // string array of at least 12 entries.
                                            var insertionStrings = (string[])r["InsertionStrings"];
                                            var domain = insertionStrings[6].Trim();
                                            var logonType = insertionStrings[8].Trim();
                                            var workstationName = insertionStrings[11].Trim();
                                            string userName = string.Empty;
                                            // Get username from user SID
                                            var targetUserSid = insertionStrings[4].Trim();

                                            try
                                            {
                                                var sid = new SecurityIdentifier(targetUserSid); // The SID of the target account
                                                // Translation can fail for SIDs that cannot be
                                                // resolved, for example on a domain controller that
                                                // cannot be reached. In that case the logon is still
                                                // kept, with an empty user name.
                                                var account = (NTAccount)sid.Translate(typeof(NTAccount)); // Get an NTAccount from the SID
                                                userName = account.Value; // Display name
                                            }
                                            catch (Exception ex)
                                            {
                                                // If an exception is thrown, for example, if a SID that doesn't exist is specified, log it and ignore it.
                                                _logger.PrintDebugLog("UserName Error. SID=" + targetUserSid + " Message=" + ex.Message + Environment.NewLine + ex.StackTrace);
                                                userName = string.Empty;
                                            }

                                            // Log date and time（★It takes some time to process）
                                            DateTime logonTime = ManagementDateTimeConverter.ToDateTime(r["TimeGenerated"].ToString()); // Log date and time（★It takes some time to process）

                                            return new { Domain = domain, UserName = userName, LogonType = logonType, WorkstationName = workstationName, LogonTime = logonTime };
                                        }
                                        )
                                        .Where(logon => logon.LogonTime != DateTime.MinValue)   // Must have login time.
                                        .OrderByDescending(logon => logon.LogonTime)
                                        .FirstOrDefault();

                        // If there is information
                        if (lastLogonInfo != null)
                        {
                            var lastLogonModel = new LastLogonModel();
                            lastLogonModel.Upsert(lastLogonInfo.Domain, lastLogonInfo.UserName, lastLogonInfo.LogonType, lastLogonInfo.WorkstationName, lastLogonInfo.LogonTime);
                        }
                    }
                }

                _logger.PrintDebugLog("WriteLastLogonTime end");

            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so a failed event-log read never stops the
                // daily send that follows.
                _logger.PrintErrLog(e);
            }
        }

        /// <summary>
        /// Delete data older than the specified date.
        /// </summary>
        /// <param name="targetDate">Target Dat</param>
        private void DeleteOldData(DateTime targetDate)
        {
            try
            {
                int deleteCount = 0;
                _logger.PrintDebugLog("DeleteDataOlderThanYears start. Reference date： " + targetDate.ToString("yyyy/MM/dd"));

                // Delete the sent log.
                deleteCount = _sendLogModel.DeleteLogsOlderThanDate(targetDate);
                if (deleteCount > 0)
                {
                    _logger.PrintInfoLog(string.Format("deleted {0} records from the {1} table.", deleteCount, "SendLog"));
                }

                // Delete message data
                deleteCount = _messageDataModel.DeleteLogsOlderThanDate(targetDate);
                if (deleteCount > 0)
                {
                    _logger.PrintInfoLog(string.Format("deleted {0} records from the {1} table.", deleteCount, "InfoMessage"));
                }

                _logger.PrintDebugLog("DeleteDataOlderThanYears end");
            }
            catch (Exception e)
            {
                // Errors here are swallowed, so a cleanup failure does not block the rest of the
                // session processing.
                _logger.PrintErrLog(e);
            }
        }

        /// <summary>
        /// Get the RootUrl to send the API.
        /// </summary>
        /// <returns></returns>
        private string GetRootUrl()
        {
            _logger.PrintDebugLog("Load config_app start");

            SettingDTO settingDTO = AuthLib.Settings.getConfig(true);

            string rootUrl = string.Format("{0}://{1}{2}"
                               , string.IsNullOrEmpty(settingDTO.Scheme) ? "https" : settingDTO.Scheme
                               , settingDTO.Host, settingDTO.Directory);

            _logger.PrintDebugLog("Load config_app end. rootUrl：" + rootUrl);

            return rootUrl;
        }

        #endregion
        private static readonly AsyncLock _asyncLock = new AsyncLock();
    }
}
