/*
 * Supplies the English text table for a UI whose Chinese strings double as lookup keys, the list
 * of recognized video extensions, and a set of small sealed helper classes whose methods act as
 * event handlers or thread callbacks for MainForm. Each helper carries what its callback needs in
 * public fields, and those fields must be filled before the callback fires; none of the helpers
 * takes constructor arguments. The revocation check makes its form calls off the UI thread and
 * hands a CheckResult back through BeginInvoke, so form state changes only on the form's own
 * thread. The date editor keeps a text box, a day-offset box and a calendar in step through one
 * shared syncing flag. Several dialogs close themselves by setting DialogResult once their data
 * has been applied or saved.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace VideoManager
{
    public partial class MainForm : Form
    {
        // Common video extensions on this Windows machine: MP4/MOV/MKV/AVI/WMV/FLV, plus m4v/ts/webm/mpg/mpeg etc.
        static readonly string[] VideoExts = { ".mp4", ".mov", ".mkv", ".avi", ".wmv", ".flv", ".m4v", ".ts", ".webm", ".mpg", ".mpeg", ".3gp", ".rmvb", ".rm" };
        // UI language ("zh" / "en"). The Chinese strings in the source ARE the keys, so the
        // built-in language needs no translation table at all; only English ships one.
        internal static string uiLang = "zh";
        /// <summary>
        /// Keys must match the Chinese source text character for character, including full-width
        /// punctuation and embedded \r\n. A second entry with an existing key makes this collection
        /// initializer throw the first time MainForm's static fields are initialized. English
        /// values may reorder placeholders but must keep their indices: the trial-started text
        /// names {1} before {0}, and string.Format still fills {0} with TrialDays and {1} with
        /// ProLinks.
        /// </summary>
        static readonly Dictionary<string, string> EN = new Dictionary<string, string> {
            {"打开文件夹","Open Folder"},{"刷新扫描","Refresh"},{"链接设置","Links"},{"切换目录","Folder"},
            {"筛选","Filter"},{"鼠标说明","Help"},{"语言","Language"},{"外观","Look"},
            {"界面外观","Appearance"},{"选一套配色，选中即生效。界面文字与功能完全一样。","Pick a palette — it applies right away. Text and features stay the same."},
            {"应用","Apply"},{"检查更新","Check updates"},{"无法检查更新，请稍后再试。","Couldn't check for updates. Please try again later."},
            {"发现新版本","New version available:"},{"当前版本","Current version:"},{"要打开下载页面吗？","Open the download page?"},
            {"你已经是最新版本。","You're up to date. "},{"点此下载","click to download"},{"新版本","New version"},
            {"视频名称","Video"},{"计划表","Plan"},{"星期","Weekday"},
            {"直接修改名称后按回车，文件夹里的视频文件会同步改名","Edit the name, press Enter — the file itself is renamed too"},
            {"双击设置日期（只改记录，不影响视频文件本身的时间）","Double-click to set the planned date (record only, the video file is untouched)"},
            {"自动跟随计划表日期，无需填写","Follows the planned date automatically"},
            {"双击=打钩并记录今天日期；右键=修改日期/删除记录","Double-click = tick and record today; right-click = change date / remove record"},
            {"确定","OK"},{"取消","Cancel"},{"保存","Save"},{"删除","Delete"},{"关闭","Close"},{"知道了","Got it"},{"重命名","Rename"},{"重命名所选","Rename selected"},{"删除所选平台","Delete selected"},
            {"＋ 添加","+ Add"},{"提示","Note"},{"错误","Error"},
            {"非法名称","Invalid name"},{"重命名失败","Rename failed"},{"发现丢失的文件","Missing files"},
            {"保存数据失败：","Could not save data: "},
            {"视频文件夹不存在：","Video folder not found: "},{"请点击\"切换目录\"重新选择。","\r\nClick \"Folder\" to choose one."},
            {"文件夹不存在：","Folder not found: "},{"找不到源文件：","Source file not found: "},{"已存在同名视频：","A video with that name already exists: "},
            {"重命名失败：","Rename failed: "},{"打开网页失败：","Could not open the page: "},
            {"日期格式不对，请输入如 2026-11-01","Invalid date. Use a format like 2026-11-01"},
            {"名称不能包含以下字符：\\ / : * ? \" < > |","The name cannot contain: \\ / : * ? \" < > |"},
            {"确定删除「","Delete the publish record for \""},{"」的发布记录吗？","\"?"},
            {"确认删除","Confirm"},
            {"还没有设置「","No upload page set for \""},{"」的网址。\r\n请点击顶部\"链接设置\"配置一次即可。","\".\r\nClick \"Links\" at the top and fill it in once."},
            {"星期：","Weekday: "},{"星期：（未设置）","Weekday: (not set)"},
            {"天","days"},
            {"在日历上直接点选日期\r\n「天」快捷换算：填 7 = 加 7 天，填 -7 = 减 7 天\r\n留空确定 = 显示为√","Click a date on the calendar\r\n\"days\" shortcut: 7 = +7 days, -7 = -7 days\r\nLeave it empty and press OK = show √"},
            {"在日历上直接点选日期\r\n「天」快捷换算：填 7 = 加 7 天，填 -7 = 减 7 天\r\n留空确定 = 清空日期","Click a date on the calendar\r\n\"days\" shortcut: 7 = +7 days, -7 = -7 days\r\nLeave it empty and press OK = clear the date"},
            {"计划表 - ","Plan - "},
            {"鼠标操作说明","Mouse guide"},
            {"【平台格子】你自己加的每个平台各一列","[Platform cells] one column per platform you added"},
            {"  双击空格子 = 打钩，记录今天日期，并打开该平台的上传页","  Double-click an empty cell = tick it, record today's date, open that platform's upload page"},
            {"  右键已打钩格子 = 修改日期 / 删除记录","  Right-click a ticked cell = change the date / remove the record"},
            {"  双击已打钩格子 = 无操作（防止误删）","  Double-click a ticked cell = nothing (protects against misclicks)"},
            {"【计划表】列","[Plan] column"},
            {"  双击 = 设置计划日期（可填 ±天数快速换算，如 7、-7）","  Double-click = set the planned date (7 / -7 shifts it by days)"},
            {"【视频名称】列","[Video] column"},
            {"  双击进入编辑，改完按回车 = 文件夹里的视频同步改名","  Double-click to edit, press Enter = the file in the folder is renamed too"},
            {"【列头】视频名称 / 计划表 / 星期 / 各平台","[Column headers] Video / Plan / Weekday / platforms"},
            {"  双击 = 排序；再双击一下 = 正序/倒序切换","  Double-click = sort; double-click again = reverse"},
            {"所有改动自动保存，无需手动保存。","Everything saves itself — no save button needed."},
            {"全部视频","All videos"},
            {"未发到所选平台（找到缺口）","Not yet on the selected platforms"},
            {"已发到所选平台","Already on the selected platforms"},
            {"清除筛选","Clear filter"},
            {"筛选: ","Filter: "},
            {"未发到","not on"},{"已发到","on"},
            {"链接设置（平台名 + 上传页网址 + 浏览器）","Links (platform name + upload page + browser)"},
            {"平台名","Platform"},
            {"上传页网址","Upload page URL"},
            {"浏览器","Browser"},
            {"＋ 添加平台","+ Add platform"},
            {"有一行的平台名还空着：先填上名字，或把空行删掉，再添加新的。","A row still has an empty platform name — fill it in or delete the row before adding a new one."},
            {"平台名和网址都填好，双击格子才会打开对应的上传页。","Fill in both the name and the URL — double-clicking a cell opens that upload page."},
            {"登录一次以后都免登录。网址随时可以改。","You only log in once per browser. The URL can be changed anytime."},
            {"还没有任何平台。填两个你常用的平台名和上传页网址，表格里就会出现对应的列。","No platforms yet. Add the ones you actually use — each one becomes a column in the table."},
            {"请先点「切换目录」选择视频文件夹。","Click \"Folder\" to choose the folder that holds your videos."},
            {"共 ","Total "},{" 个视频"," videos"},
            {"\u3000|\u3000目录：","  |  Folder: "},
            {"（未选择）","(not chosen)"},
            {"还没有平台：点列头上的「＋ 添加平台」添加第一个","No platforms yet — click \"+ Add platform\" in the header row"},
            {"还没有添加平台","No platforms yet"},
            {"点上面的「＋ 添加平台」，填上平台名和上传页网址就行","Click \"+ Add platform\" above and fill in a name and the upload page URL"},
            {"Widepost — 视频上传打卡器","Widepost — Video Upload Tracker"},
            {"系统默认浏览器","Default browser"},
            {"浏览选择…","Browse…"},
            {"选择浏览器程序","Choose a browser"},
            {"平台名不能重复：","Platform names must be unique: "},
            {"就绪","Ready"},
            {"以下记录对应的视频文件已不在文件夹中：","These records no longer have a matching video in the folder:"},
            {"……还有 ","…and "},
            {" 条未列出（删除时一并处理）"," more not shown (removed together)"},
            {"是否从表格中移除这些记录？（选\"否\"则保留记录）","Remove these rows from the table? (\"No\" keeps them)"},
            {"筛选显示 ","Showing "},{" 个",""},
            {"程序","Programs"},{"已刷新","Refreshed"},{"目录已切换","Folder changed"},
            {"已重命名：","Renamed: "},
            {"选择语言 / Choose language","Choose language"},
            {"中文","中文"},
            {"切换后软件会自动重开一次。","The app reopens itself after switching."},
            {"检测到软件文件夹里有旧数据。","Found old data in the software folder."},
            {"要导入到文档文件夹吗？（选\"否\"则从空白开始，旧数据仍保留在原处）","Import it into your Documents folder? (\"No\" starts blank; the old data stays where it is)"},
            {"检测到旧数据","Old data found"},
            {"您即将删除 ","You are about to delete "},
            {" 条打卡记录，此操作无法撤销。"," tracking records. This cannot be undone."},
            {"最后确认","Final confirmation"},
            {"「","\""},{"」","\""},
            {"的网址。","\"."},{"授权","Licence"},{"授权码","Licence key"},{"激活","Activate"},{"激活失败","Activation failed"},
            {"激活成功，已解锁 {0} 个平台位。","Activated. {0} link slots unlocked."},
            {"购买 / 续费","Buy / renew"},{"请先填入授权码","Enter your licence key first"},
            {"授权码应该是 20 个字符（不含前缀和横线）","A licence key is 20 characters (without the WP- prefix and dashes)"},
            {"授权码里有无法识别的字符","The licence key contains characters I can't read"},{"授权码无效，请检查是否输错","That licence key isn't valid — please check for typos"},
            {"这个授权码版本太新，请升级软件","This key is for a newer version — please update the app"},
            {"授权码内容异常","The licence key looks malformed"},
            {"这个授权码已经过期了：","That licence key already expired on "},
            {"Pro · 到期 {0}","Pro · expires {0}"},
            {"试用中 · 剩 {0} 天","Trial · {0} days left"},
            {"试用已结束 · 免费版 {0} 个平台 · 点此续费","Trial ended · Free plan, {0} links · click to renew"},
            {"授权已到期 · 免费版 {0} 个平台 · 点此续费","Licence expired · Free plan, {0} links · click to renew"},
            {"授权码无效 · 点此重新输入","Invalid licence · click to re-enter"},
            {"授权属于另一台电脑 · 点此查看","Licence belongs to another computer · click for details"},
            {"授权已在另一台电脑激活 · 免费版 {0} 个平台 · 点此查看","Licence is active on another computer · Free plan, {0} links · click for details"},
            {"这枚授权码已经在另一台电脑上激活了（一码一机）。如果那是你的旧电脑，请在那里退出授权，或联系支持解绑后再用。当前回到 {0} 个平台位，数据不丢。","This licence is already activated on another computer (one key, one machine). If that is your old computer, deactivate it there or contact support to release it. You are back to {0} links for now - no data is lost."},
            {"免费版 · {0} 个平台 · 点此升级","Free plan · {0} links · click to upgrade"},
            {"授权已被撤销 · 免费版 {0} 个平台 · 点此查看","Licence revoked · Free plan, {0} links · click for details"},
            {"需要联网确认授权 · 免费版 {0} 个平台 · 点此查看","Needs an online check · Free plan, {0} links · click for details"},
            {"软件已有 72 小时没能确认授权状态，暂时回到 {0} 个平台位。联网后自动恢复，原来的平台不会丢。","The licence could not be confirmed for 72 hours, so it is back to {0} link slots. It restores automatically once you are online — your platforms are kept."},
            {"这个授权码已被撤销（通常是已退款）。已配置的平台从第 {0} 个起不再显示，数据仍保留在文件里。","This licence key has been revoked (usually after a refund). Platforms from number {0} onwards are hidden; the data stays in your file."},
            {"这个授权码已被撤销（已退款），无法再次激活。","This licence key was revoked after a refund and cannot be activated again."},
            {"授权已被撤销","Licence revoked"},
            {"已解锁 {0} 个平台位。到期后多余的平台会隐藏，记录不会被删除。","{0} link slots unlocked. When it expires, extra platforms are hidden — your records are never deleted."},
            {"试用期内最多 {0} 个平台位，到期后回到 {1} 个。","During the trial you can use up to {0} link slots; afterwards it goes back to {1}."},
            {"试用已结束。已配置的平台从第 {0} 个起不再显示，数据仍保留在文件里，续费后立刻恢复。","The trial has ended. Platforms from number {0} onwards are hidden; the data stays in your file and comes back the moment you renew."},
            {"授权已到期。已配置的平台从第 {0} 个起不再显示，数据仍保留，续费后立刻恢复。","Your licence has expired. Platforms from number {0} onwards are hidden; the data is kept and comes back the moment you renew."},
            {"这个授权码是在另一台电脑上激活的。换电脑请联系支持换绑。","This key was activated on a different computer. Contact support to move it."},
            {"本地保存的授权码校验不通过，请重新输入。","The stored licence key no longer validates. Please enter it again."},
            {"免费版最多 {0} 个平台位。加到第 {1} 个时开始 {2} 天试用。","Free plan includes {0} link slots. Adding the {1}st one starts a {2}-day trial."},
            {"本机识别码（换电脑换绑时需要提供）：{0}","Machine ID (needed to move your licence): {0}"},
            {"付费版按电脑授权，换电脑可联系支持换绑。记录始终保存在你自己电脑上。","A paid licence covers one computer. Ask support to move it when you switch machines. Your records always stay on your own computer."},
            {"平台位已满","No link slots left"},
            {"试用已经结束，现在最多 {0} 个平台位。\r\n续费后立刻恢复，原来的记录不会丢。","The trial has ended, so you can use {0} link slots.\r\nRenewing restores the rest immediately — nothing is lost."},
            {"授权已到期，现在最多 {0} 个平台位。\r\n续费后立刻恢复，原来的记录不会丢。","Your licence has expired, so you can use {0} link slots.\r\nRenewing restores the rest immediately — nothing is lost."},
            {"免费版最多 {0} 个平台位。\r\n升级 Pro 可以加到 {1} 个，加到第 {2} 个时开始 {3} 天试用。","The free plan includes {0} link slots.\r\nPro allows {1}, and adding the {2}nd one starts a {3}-day trial."},
            {"免费版最多 {0} 个平台位。点下方按钮开始 {1} 天试用，或直接输入授权码。","The free plan includes {0} link slots. Click the button below to start the {1}-day trial, or enter a licence key."},
            {"开始 {0} 天免费试用","Start the {0}-day free trial"},
            {"试用期内不用填码，可用全部 {0} 个平台位；到期后回到 {1} 个，数据不会丢。","No key needed during the trial: all {0} link slots are available. Afterwards it goes back to {1} — nothing is lost."},
            {"试用已开始，{0} 天内可用全部 {1} 个平台位。","Trial started. All {1} link slots are available for the next {0} days."},
            {"试用期（{0} 天）","Trial ({0} days)"},
            {"按住拖动，调整平台顺序","Drag to reorder"},
            {"确定删除平台「{0}」和它的所有打卡记录？","Delete the platform \"{0}\" and all of its check-in records?"},
            {"打卡记录将被永久删除，无法恢复。","The check-in records will be permanently deleted and cannot be recovered."},
            {"＋ 添加平台 {0}/{1}","+ Add platform {0}/{1}"},
            {"平台位已满 ({0}/{1})","Link slots full ({0}/{1})"},
            {"平台数量已满 ({0}/{1})","All {1} link slots are in use ({0}/{1})"},
            {"最多 {0} 个平台位，已经加满了。","Up to {0} link slots, all in use."},
            {"第 {0} 个起的平台现在只能打卡记日期，不会自动打开上传页。","From slot {0} on, platforms can only log a check-in; the upload page will not open automatically."},
            {"升级 Pro 后这 {0} 个平台全部可用。","Upgrade to Pro and all {0} platforms become fully usable."},
            {"已锁定：可以改平台名、可以删除，只是不能改网址和浏览器，也不能拖动","Locked: you can rename or delete it, but cannot edit the URL/browser or drag it."},
            {"  已锁定的平台格子：照样能打卡、改日期、删记录，只是不会自动打开上传页","  Locked platform cells: tick, change the date or delete as usual — they just don't open the upload page"},
            {"已锁定：可打卡，不能自动打开上传页","Locked: check-in works, the upload page will not open"},
            {"已锁定：双击照常打卡，右键可改日期或删记录；只是不会自动打开上传页","Locked: double-click still ticks, right-click edits the date or deletes; it just won't open the upload page"},
            {"已锁定：网址不能改（平台名可以改，也可以直接删掉这个平台）","Locked: the URL cannot be edited (you can rename it or delete the platform)"},
            {"删除平台 + 打卡日志","Delete platform + check-ins"},
            {"删除平台 + 打卡日志（锁定的平台也能删）","Delete platform + check-in logs (locked ones can be deleted too)"},
            {"「{0}」已锁定：打卡已记录，没有打开上传页（升级 Pro 解锁）","\"{0}\" is locked: check-in saved, upload page not opened (upgrade to Pro to unlock)."},
            {"Pro 版最多 {0} 个平台位，已经加满了。","Pro allows up to {0} link slots and they are all in use."},
            {"Pro：{0} 个平台位","Pro: {0} link slots"},
            {"目前您正处于试用期，已解锁全部 {0} 个平台位（与 Pro 版相同）。","You are on the trial with all {0} link slots unlocked (same as Pro)."},
            {"试用期结束后，若未升级，平台位将降至免费版的 {0} 个。","After the trial, if you have not upgraded, it drops back to the free plan's {0} slots."},
            {"升级 Pro 版即可保留 {0} 个平台位。","Upgrade to Pro to keep all {0} link slots."},
            {"当前状态：试用期（{0} 个平台位，与 Pro 版相同）","Current status: trial ({0} link slots, same as Pro)"},
            {"免费版：{0} 个平台位","Free plan: {0} link slots"},
            {"升级 Pro：保留这 {0} 个平台位。","Upgrade to Pro: keep these {0} slots."},
            {"数据读取失败","Could not read your data"},
            {"读取记录时出错。","Something went wrong while reading your records."},
            {"原因：","Reason: "},
            {"原始文件已完整备份到：","Your original file was copied to:"},
            {"本次以空记录启动，你可以继续使用；坏掉的那份一直保留着。","The app started with an empty list. The damaged copy above is kept."},
            {"备份失败，本次不会保存任何改动，以免覆盖原始文件。","The backup failed, so nothing will be saved this session — that protects your original file."},
            {"请先把下面这个文件手工复制一份再继续：","Please copy this file somewhere safe before going on:"},
            {"文件是空的或内容不完整","the file is empty or incomplete"},
            {"内容不是有效的记录格式","the content isn't a valid record file"},
        };
        /// <summary>
        /// Built once per process with a zero time of day and unspecified kind, so its value never
        /// depends on the machine's clock or time zone.
        /// </summary>
        static readonly DateTime LicEpoch = new DateTime(2026, 1, 1);

        /// <summary>
        /// Carries the key and inst values to a background check, plus the form to report back to;
        /// all three must be set before Run starts.
        /// </summary>
        sealed class RevocationCheck
        {
            public string key;
            public string inst;
            public MainForm form;

            /// <summary>
            /// Matches the WaitCallback/TimerCallback signature and blocks for several seconds plus
            /// two calls into the form, so it suits a worker thread; the state argument is ignored.
            /// </summary>
            internal void Run(object state)
            {
                // Any exception, including BeginInvoke on a form whose handle no longer exists, is
                // swallowed, so a failed check leaves the form unchanged.
                try
                {
                    // The result object is linked back to this check so Apply can reach the form
                    // later on the UI thread.
                    CheckResult result = new CheckResult();
                    result.check = this;
                    Thread.Sleep(3000); // let the window draw before touching the network
                    // With no inst value the key goes through DodoActivate, otherwise through
                    // DodoCheck with the stored inst; either way the int result lands in dodo.
                    result.dodo = string.IsNullOrEmpty(inst) ? form.DodoActivate(key) : form.DodoCheck(key, inst);
                    // FetchRevList runs whatever dodo returned, so a failure of the first call
                    // does not skip the second.
                    result.list = form.FetchRevList();
                    // Only dodo being -1 and list being null together stops the run here; if
                    // either call produced something, both values go on to ApplyCheckResult, which
                    // then sees one of them as -1 or null.
                    if (result.dodo == -1 && result.list == null) return; // still offline - keep the stored record as it is
                    // Work that touches controls is posted to the form's UI thread; BeginInvoke
                    // returns at once, so Run ends before Apply executes.
                    form.BeginInvoke(new MethodInvoker(result.Apply));
                }
                catch { }
            }

            /// <summary>
            /// Freezes one run's results so the UI-thread callback sees exactly the values gathered
            /// on the worker thread, even if another check starts meanwhile.
            /// </summary>
            internal sealed class CheckResult
            {
                public RevocationCheck check;
                public int dodo;
                public string list;

                /// <summary>
                /// Runs on the UI thread via BeginInvoke and only forwards the pair to
                /// ApplyCheckResult.
                /// </summary>
                internal void Apply()
                {
                    check.form.ApplyCheckResult(dodo, list);
                }
            }
        }

        /// <summary>
        /// Holds the trial dialog and the form; ActivateHandler reuses the same instance to reach
        /// both.
        /// </summary>
        sealed class TrialDialog
        {
            public Form dlg;
            public MainForm form;

            /// <summary>
            /// The trial state changes before the confirmation box appears, and the dialog closes
            /// with OK only after the user dismisses that box.
            /// </summary>
            internal void StartTrial(object sender, EventArgs e)
            {
                form.StartTrialNow();
                MessageBox.Show(string.Format(L("试用已开始，{0} 天内可用全部 {1} 个平台位。"), TrialDays, ProLinks),
                    L("授权"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                dlg.DialogResult = DialogResult.OK; dlg.Close();
            }
        }

        /// <summary>
        /// Links the key text box to the shared TrialDialog so activation can use its form and dlg
        /// fields.
        /// </summary>
        sealed class ActivateHandler
        {
            public TrialDialog dialog;
            public TextBox txtKey;

            internal void Activate(object sender, EventArgs e)
            {
                string err;
                // On failure the error text produced by ActivateKey is shown and the dialog stays
                // open, so the user can correct the key and try again.
                if (!dialog.form.ActivateKey(txtKey.Text, out err)) { MessageBox.Show(err, L("激活失败"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // Reads the slot count from data.license only after ActivateKey succeeded, so the
                // message shows the value that activation just stored.
                MessageBox.Show(string.Format(L("激活成功，已解锁 {0} 个平台位。"), dialog.form.data.license.links),
                    L("授权"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                // A fresh background check starts right after activation, while the dialog is
                // still open.
                dialog.form.StartRevocationCheck();
                dialog.dlg.DialogResult = DialogResult.OK; dialog.dlg.Close();
            }
        }

        /// <summary>
        /// Draws the one-pixel divider lines that separate the top panel and the status panel from
        /// the content, in the current palette's line colour.
        /// </summary>
        sealed class FramePainter
        {
            public Panel top;
            public Panel status;
            public MainForm form;

            internal void PaintTop(object s, PaintEventArgs e)
            {
                // Height - 1 is the last visible pixel row; drawing at Height would fall outside
                // the panel. The pen is created and disposed per paint, so a palette change shows
                // on the next repaint.
                using (Pen p = new Pen(Ui.Line))
                    e.Graphics.DrawLine(p, 0, top.Height - 1, top.Width, top.Height - 1);
            }

            internal void PaintStatus(object s, PaintEventArgs e)
            {
                // The status bar gets its divider on its first row, the edge facing the content
                // above it.
                using (Pen p = new Pen(Ui.Line))
                    e.Graphics.DrawLine(p, 0, 0, status.Width, 0);
            }
        }

        sealed class SkinDialog
        {
            public Form dlg;
        }

        /// <summary>
        /// Tracks which palette card is selected and applies that palette live as each card is
        /// clicked.
        /// </summary>
        sealed class SkinPicker
        {
            public SkinDialog dialog;
            public List<SkinCard> cards;
            /// <summary>
            /// Key of the last clicked card; it keeps whatever the creator assigned until a card is
            /// clicked.
            /// </summary>
            public string sel;

            internal void CardClicked(object s, EventArgs ev)
            {
                // Compares each card by reference against sender, so exactly the clicked card is
                // marked and all others cleared; sender must be a SkinCard, since the next line
                // casts it.
                for (int k = 0; k < cards.Count; k++) cards[k].Selected = cards[k] == s;
                sel = ((SkinCard)s).Key;
                // The palette switches before any repaint, so the Ui.Surface read below and the
                // invalidated cards draw with the new colours.
                Ui.Use(sel);
                dialog.dlg.BackColor = Ui.Surface;   // redraws the empty space below the cards
                foreach (SkinCard c in cards) c.Invalidate();
                dialog.dlg.Invalidate(true);         // refresh the dialog frame and title bar
            }
        }

        sealed class HistoryFilter
        {
            public List<string> files;
            public MainForm form;

            /// <summary>
            /// True when k is absent from files. List.Contains uses default string equality, which
            /// is ordinal and case-sensitive, so two names that differ only in case count as
            /// different; each call scans the whole list.
            /// </summary>
            internal bool IsNew(string k) { return !files.Contains(k); }
        }

        /// <summary>
        /// Shows a newer-version notice in the status bar; Show sets control properties, so it has
        /// to run on the UI thread.
        /// </summary>
        sealed class UpdateNotice
        {
            public string latest;
            public MainForm form;

            internal void Show()
            {
                // In English the label reads "New version v", then the latest value, a middle dot
                // and "click to download"; the tooltip adds the running AppVersion for comparison.
                form.lblUpdate.Text = L("新版本") + " v" + latest + " · " + L("点此下载");
                form.tipBar.SetToolTip(form.lblUpdate,
                    L("发现新版本") + " v" + latest + "\r\n" + L("当前版本") + " v" + AppVersion);
                form.lblUpdate.Visible = true;
                // LayoutStatus runs after the label becomes visible so the status bar reflows
                // around it.
                form.LayoutStatus();
            }
        }

        /// <summary>
        /// Keeps the chosen language in langSel only; it never writes uiLang, leaving that to
        /// whoever reads langSel afterwards.
        /// </summary>
        sealed class LanguagePicker
        {
            public string langSel;
            public UiButton btnZh;
            public UiButton btnEn;
            public EventHandler refreshLang;

            /// <summary>
            /// The button matching langSel gets the Cta style and the other Neutral, so a value
            /// other than "zh" or "en" leaves both Neutral. Both buttons are invalidated so the new
            /// styles get painted.
            /// </summary>
            internal void RefreshButtons(object sender, EventArgs e)
            {
                btnZh.Kind = langSel == "zh" ? UiButton.Style.Cta : UiButton.Style.Neutral;
                btnEn.Kind = langSel == "en" ? UiButton.Style.Cta : UiButton.Style.Neutral;
                btnZh.Invalidate();
                btnEn.Invalidate();
            }

            internal void PickChinese(object sender, EventArgs e)
            {
                langSel = "zh";
                // refreshLang must be assigned before either button is clicked; it is invoked with
                // a null sender.
                refreshLang(null, EventArgs.Empty);
            }

            internal void PickEnglish(object sender, EventArgs e)
            {
                langSel = "en";
                refreshLang(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Identifies one platform cell: its grid row and column index, the record behind the row,
        /// the platform name p, and the form used for saving. The delete handler and the date
        /// editor of one dialog share the same instance.
        /// </summary>
        sealed class PlatformCell
        {
            public DataGridViewRow row;
            public Record rec;
            public MainForm form;
            public int colIndex;
            public string p;
        }

        sealed class PlatformDeleteHandler
        {
            public PlatformCell cell;
            public Form dlg;

            /// <summary>
            /// Asks for confirmation first; any answer other than Yes leaves the record, the grid
            /// and the dialog untouched.
            /// </summary>
            internal void Delete(object sender, EventArgs e)
            {
                if (MessageBox.Show(L("确定删除「") + cell.p + L("」的发布记录吗？"), L("确认删除"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                // The platform goes from both the tick list and the date map, so the cell ends up
                // neither ticked nor dated; removing only one would leave it half-marked.
                cell.rec.platforms.Remove(cell.p);
                cell.rec.platformDates.Remove(cell.p);
                // The grid cell is blanked in place rather than rebuilding the row, and SaveData
                // persists the change before the dialog closes with OK.
                cell.row.Cells[cell.colIndex].Value = "";
                cell.form.SaveData();
                dlg.DialogResult = DialogResult.OK; dlg.Close();
            }
        }

        /// <summary>
        /// Edits a platform's date through three linked inputs; it holds deleteHandler to close the
        /// same dialog that Delete closes.
        /// </summary>
        sealed class PlatformDateEditor
        {
            public PlatformDeleteHandler deleteHandler;
            public PlatformCell cell;
            public TextBox txtDate;
            public TextBox txtDays;
            public Label lblWeek;
            public MonthCalendar cal;
            /// <summary>
            /// Set while one handler writes into another input, so the change events that write
            /// raises return at once instead of bouncing between the text box and the calendar.
            /// </summary>
            public bool syncing;

            internal void DateChanged(object sender, EventArgs e)
            {
                // Typing in the date box only refreshes the preview and never touches the days
                // box.
                if (syncing) return;
                syncing = true;
                cell.form.SyncDatePreview(txtDate, lblWeek, cal);
                syncing = false;
            }

            /// <summary>
            /// Typing in the days box sets the date box to today shifted by that many days, so each
            /// keystroke of a longer number starts again from today. For example, -7 gives a week
            /// ago. A lone "-" or any other non-integer is ignored until it parses. The shifted text
            /// is written while syncing is set, so DateChanged doesn't run a second preview.
            /// </summary>
            internal void DaysChanged(object sender, EventArgs e)
            {
                if (syncing) return;
                string t = txtDays.Text.Trim();
                if (t.Length == 0) return;
                int n;
                if (!int.TryParse(t, out n)) return;
                DateTime baseDate = DateTime.Now.Date;
                syncing = true;
                txtDate.Text = baseDate.AddDays(n).ToString("yyyy-MM-dd");
                cell.form.SyncDatePreview(txtDate, lblWeek, cal);
                syncing = false;
            }

            internal void CalendarChanged(object sender, DateRangeEventArgs e)
            {
                // A calendar pick writes its start date as yyyy-MM-dd into the date box; syncing
                // stops that write from running the other handlers' previews a second time.
                if (syncing) return;
                syncing = true;
                txtDate.Text = cal.SelectionStart.ToString("yyyy-MM-dd");
                cell.form.SyncDatePreview(txtDate, lblWeek, cal);
                syncing = false;
            }

            /// <summary>
            /// An empty date box removes the stored date but leaves the platform ticked, so the
            /// cell shows √; any other text must parse, or a message appears and the dialog stays
            /// open.
            /// </summary>
            internal void Confirm(object sender, EventArgs e)
            {
                string text = txtDate.Text.Trim();
                if (text.Length == 0)
                    {
                        cell.rec.platformDates.Remove(cell.p);
                    }
                else
                    {
                        DateTime dt;
                        // DateTime.TryParse follows the current culture, and whatever form it
                        // accepts is stored normalized as yyyy-MM-dd, dropping any time part.
                        if (!DateTime.TryParse(text, out dt))
                        {
                            MessageBox.Show(L("日期格式不对，请输入如 2026-11-01"), L("提示"));
                            return;
                        }
                        cell.rec.platformDates[cell.p] = dt.ToString("yyyy-MM-dd");
                    }
                    // ShortDate receives the normalized stored string rather than the typed text,
                    // so the cell shows the same value the record holds.
                    cell.row.Cells[cell.colIndex].Value = text.Length == 0 ? "√" : cell.form.ShortDate(cell.rec.platformDates[cell.p]);
                    cell.form.SaveData();
                    // Closes the shared dialog through deleteHandler.dlg, since this class keeps
                    // no dialog field of its own.
                    deleteHandler.dlg.DialogResult = DialogResult.OK;
                    deleteHandler.dlg.Close();
            }
        }

        sealed class LinkDialog
        {
            public Form dlg;
            public MainForm form;

            /// <summary>
            /// ApplyLinkRows both checks and applies the rows; on failure its message is shown and
            /// the dialog stays open for corrections.
            /// </summary>
            internal void Confirm(object sender, EventArgs e)
            {
                string err;
                if (!form.ApplyLinkRows(out err))
                    {
                        MessageBox.Show(err, L("提示"));
                        return;
                    }
                // Setting DialogResult on a modal form closes it, so no Close call is needed.
                dlg.DialogResult = DialogResult.OK;
            }
        }

        sealed partial class LinkDialogLayout
        {
            public LinkDialog dialog;
            public List<string> browserLabels;
            public List<string> browserPaths;
            public Label h1;
            public Label h2;
            public Label h3;
            public EventHandler relayout;
            public Panel bottom;
            public UiButton btnOk;
            public UiButton btnCancel;
            public EventHandler alignRight;

            /// <summary>
            /// Right-aligns each row's delete button and browser box and stretches the URL box over
            /// the gap. For example, w 800 with a 30-wide delete button gives del.Left 764; a
            /// 150-wide browser box then sits at 606; with url.Left 160 the URL box becomes 438
            /// wide. Nothing moves when w is under 520, which keeps the computed widths from going
            /// negative.
            /// </summary>
            internal void Relayout(object sender, EventArgs e)
            {
                // Rows may be null or empty before the dialog has built them, and the header
                // alignment below reads row 0.
                if (dialog.form.linkRows == null || dialog.form.linkRows.Count == 0) return;
                int w = dialog.form.linkFlow.ClientSize.Width - 30;   // reserve right margin and any scrollbar
                if (w < 520) return;
                foreach (Panel rp in dialog.form.linkRows)
                {
                    rp.Width = w;
                    // Controls are found by Name, so every row needs controls named url, brwrap
                    // and del, and row 0 also nm; a missing one yields null and the next property
                    // access throws.
                    TextBox url = (TextBox)rp.Controls["url"];
                    Panel bw = (Panel)rp.Controls["brwrap"];
                    Button del = (Button)rp.Controls["del"];
                    del.Left = w - del.Width - 6;
                    bw.Left = del.Left - bw.Width - 8;
                    url.Width = bw.Left - url.Left - 8;
                }
                // Line up each header with the columns of the rows below it.
                h3.Left = ((Panel)dialog.form.linkRows[0].Controls["brwrap"]).Left + 7;
                // The small pixel offsets shift each header relative to the left edge of its
                // column in the first row.
                h2.Left = ((TextBox)dialog.form.linkRows[0].Controls["url"]).Left + 6;
                h1.Left = ((TextBox)dialog.form.linkRows[0].Controls["nm"]).Left - 12;
                // Invalidate(true) repaints the flow panel and all its children after the moves.
                dialog.form.linkFlow.Invalidate(true);
            }
        }
    }
}
