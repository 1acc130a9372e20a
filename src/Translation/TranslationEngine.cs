/*
 * Looks up interface texts by key in a static table that holds one string per language, and tells
 * bindings when the language changes. The indexer uses the current Language's numeric value as the
 * array index, so every entry must list its strings in enum order and have one for each value. A
 * key that is missing from the table comes back unchanged, and so does null. For example, with
 * Chinese current, this["Loading"] reads element 1 of its array, while this["NoSuchKey"] returns
 * "NoSuchKey". The error codes that XcalscanClient raises, such as E_GUI_LOGIN_FAILED and
 * ErrorScartScanJob, are keys here, so the two must be renamed together. The table is built with
 * indexer assignments, so a repeated key silently keeps the later entry instead of throwing. Keys
 * match case-sensitively. Messages hold progress and error texts; Labels hold captions and
 * task-state names.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Jaldedor.Translation
{
    /// <summary>
    /// Texts of the interface in the current language; views bind to the indexer and are told when
    /// the language changes.
    /// </summary>
    public class TranslationEngine : INotifyPropertyChanged
    {
        /// <summary>
        /// Static initializers run in textual order, so this instance exists before _Texts is
        /// filled; the constructor must not read the table.
        /// </summary>
        public static TranslationEngine Instance { get; } = new TranslationEngine();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// English is the starting language. The private setter makes SetLanguage the only way to
        /// change it, and that is where the notifications are raised.
        /// </summary>
        public Language CurrentLanguage { get; private set; } = Language.English;

        /// <summary>
        /// Both notifications are raised even when the language does not change.
        /// </summary>
        public void SetLanguage(Language language)
        {
            // Set before notifying, so handlers that read the indexer already see the new
            // language.
            CurrentLanguage = language;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguage)));
            // "Item" is the name C# gives an indexer, so this tells bindings to this[key] to read
            // every text again. Without it, the views keep showing the old language.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
        }

        /// <summary>
        /// Toggles between English and Chinese.
        /// </summary>
        public void SwitchLanguage()
        {
            // Any language other than English switches to English. The "SwitchLanguage" text is
            // the name of the other language, so the button shows where a press leads: "中文" while
            // English is current.
            SetLanguage(CurrentLanguage == Language.English ? Language.Chinese : Language.English);
        }

        /// <summary>
        /// The text of key in the current language; an unknown key is returned as it is.
        /// </summary>
        public string this[string key] =>
            key != null && _Texts.TryGetValue(key, out var texts) ? texts[(int)CurrentLanguage] : key;

        /// <summary>
        /// Key to { English, Chinese }, in the order of the Language enum.
        /// </summary>
        private static readonly Dictionary<string, string[]> _Texts = new Dictionary<string, string[]>
        {
            #region Messages
            ["Loading"] = new[] { "Loading...", "加载中..." },
            ["CheckIPAndPort"] = new[] { "Cannot reach the server. Please check the IP and port.", "无法连接服务器，请检查 IP 和端口。" },
            ["CheckConnectionSuccess"] = new[] { "The server answers.", "服务器连接成功。" },
            ["OSXNotWorking"] = new[] { "Scanning is not supported on macOS yet.", "暂不支持在 macOS 上扫描。" },
            ["BeginProcess"] = new[] { "Starting...", "开始处理..." },
            ["CreateProject"] = new[] { "Creating the project...", "正在创建项目..." },
            ["AddScanTask"] = new[] { "Adding the scan task...", "正在添加扫描任务..." },
            ["BeginToDoPreprocess"] = new[] { "Preprocessing the code...", "正在预处理代码..." },
            ["UploadingResult"] = new[] { "Uploading the results...", "正在上传结果..." },
            ["StartingScanJob"] = new[] { "Starting the scan job...", "正在启动扫描任务..." },
            ["CheckConfig"] = new[] { "The config is not valid JSON. Please check it.", "配置不是有效的 JSON，请检查。" },
            ["ErrorScartScanJob"] = new[] { "The server did not start the scan job.", "服务器未能启动扫描任务。" },
            ["E_GUI_LOGIN_FAILED"] = new[] { "Login failed. Please check the user name and password.", "登录失败，请检查用户名和密码。" },
            ["E_GUI_UNKNOWN_ERROR"] = new[] { "An unknown error occurred. Please contact Jaldedor support.", "发生未知错误，请联系 Jaldedor 支持。" },
            ["E_GUI_CREATE_PROJECT_FAILED"] = new[] { "The project could not be created.", "无法创建项目。" },
            ["E_GUI_ADD_SCAN_TASK_FAILED"] = new[] { "The scan task could not be added.", "无法添加扫描任务。" },
            ["E_GUI_UPLOAD_FILE_FAILED"] = new[] { "The upload failed.", "上传失败。" },
            ["E_GUI_SERVER_UNREACHABLE"] = new[] { "The server does not answer.", "服务器无响应。" },
            ["E_GUI_GET_TASKS_FAILED"] = new[] { "The task list could not be loaded.", "无法加载任务列表。" },
            ["E_GUI_DELETE_TASK_FAILED"] = new[] { "The task could not be deleted.", "无法删除任务。" },
            ["E_GUI_PREPROCESS_FAILED"] = new[] { "Preprocessing the code failed.", "代码预处理失败。" },
            #endregion

            #region Labels
            ["LicenseTitle"] = new[] { "License agreement", "许可协议" },
            ["IAgreeText"] = new[] { "I have read and accept the license agreement", "我已阅读并接受许可协议" },
            ["IAgree"] = new[] { "I agree", "同意" },
            ["ServerSettings"] = new[] { "Server settings", "服务器设置" },
            ["ServerIP"] = new[] { "Server IP", "服务器 IP" },
            ["ServerPort"] = new[] { "Port", "端口" },
            ["Next"] = new[] { "Next", "下一步" },
            ["Close"] = new[] { "Close", "关闭" },
            ["Save"] = new[] { "Save", "保存" },
            ["Cancel"] = new[] { "Cancel", "取消" },
            ["Yes"] = new[] { "Yes", "是" },
            ["OK"] = new[] { "OK", "确定" },
            ["Login"] = new[] { "Log in", "登录" },
            ["Username"] = new[] { "User name", "用户名" },
            ["Password"] = new[] { "Password", "密码" },
            ["ShowPassword"] = new[] { "Show / hide", "显示 / 隐藏" },
            ["RememberMe"] = new[] { "Remember me", "记住我" },
            ["SwitchLanguage"] = new[] { "中文", "English" },
            ["Dashboard"] = new[] { "Dashboard", "仪表盘" },
            ["NewTask"] = new[] { "New task", "新建任务" },
            ["Settings"] = new[] { "Settings", "设置" },
            ["Logout"] = new[] { "Log out", "退出登录" },
            ["LogoutConfirm"] = new[] { "Do you want to log out?", "确定要退出登录吗？" },
            ["DeleteTaskConfirm"] = new[] { "Delete this task from the server?", "确定要从服务器删除此任务吗？" },
            ["Delete"] = new[] { "Delete", "删除" },
            ["BuildTypeChoose"] = new[] { "Is the build path a folder or a file?", "构建路径是文件夹还是文件？" },
            ["Folder"] = new[] { "Folder", "文件夹" },
            ["File"] = new[] { "File", "文件" },
            ["Test"] = new[] { "Test", "测试" },
            ["Update"] = new[] { "Update", "更新" },
            ["Back"] = new[] { "Back", "返回" },
            ["Tasks"] = new[] { "Tasks", "任务" },
            ["StartTime"] = new[] { "Start time", "开始时间" },
            ["NoTasks"] = new[] { "No tasks yet.", "暂无任务。" },
            ["ProjectName"] = new[] { "Project name", "项目名称" },
            ["ProjectID"] = new[] { "Project ID", "项目 ID" },
            ["CodePath"] = new[] { "Code folder", "代码目录" },
            ["BuildPath"] = new[] { "Build file or folder", "构建文件或目录" },
            ["Browse"] = new[] { "Browse", "浏览" },
            ["UploadSource"] = new[] { "Upload the source code to the server", "上传源代码到服务器" },
            ["Config"] = new[] { "Scan config (JSON)", "扫描配置 (JSON)" },
            ["RecentConfigs"] = new[] { "Recent configs", "最近使用的配置" },
            ["Submit"] = new[] { "Submit", "提交" },
            ["Reset"] = new[] { "Reset", "重置" },
            ["Preparing"] = new[] { "Preparing", "准备中" },
            ["Queued"] = new[] { "Queued", "排队中" },
            ["Scanning"] = new[] { "Scanning", "扫描中" },
            ["Completed"] = new[] { "Completed", "已完成" },
            ["Failed"] = new[] { "Failed", "失败" },
            ["NeverScan"] = new[] { "Never scanned", "从未扫描" },
            #endregion
        };
    }
}
