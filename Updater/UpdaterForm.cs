/*
 * Downloads an update package over HTTP from a server named in preferences and unpacks it into the
 * application's startup folder, showing progress in a small fixed dialog. Showing the form starts
 * Download, which stores the target folder and issues a GET on port 80. The form is itself the
 * HttpGetter listener, so OnReady, OnLoading, OnCompleted and OnFailed drive the label and
 * progress bar through showStatus. OnCompleted writes the bytes to a temporary file, uncompresses
 * it to the stored folder and deletes the temporary file whether or not that succeeded. Closing
 * the form calls Program.ReleaseMutex.
 */
using CALDERIX.Utility;
using Sytetro.Core.Utility;
using Sytetro.Net.SocketUtility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Updater
{
    /// <summary>
    /// 更新程式的主視窗：從中央伺服器下載更新套件，並解壓縮到程式所在的資料夾。
    /// </summary>
    public class UpdaterForm : Form, HttpGetter.HttpGetterListener
    {
        /// <summary>
        /// 更新套件在中央伺服器上的路徑
        /// </summary>
        public const string PACKAGE_PATH = "/Service/Update/Center.zip";
        private Label _statusLabel;
        private ProgressBar _progressBar;
        private string _targetPath;

        public UpdaterForm()
        {
            Text = "Center updater";
            ClientSize = new System.Drawing.Size(360, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            _statusLabel = new Label() { Left = 12, Top = 12, Width = 336, Text = "連線中..." };
            _progressBar = new ProgressBar() { Left = 12, Top = 40, Width = 336 };
            Controls.Add(_statusLabel);
            Controls.Add(_progressBar);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The download starts only once the window is visible, so the status label can be seen
            // from the first callback; Application.StartupPath is the executable's folder, which
            // becomes the unzip target.
            Download(Application.StartupPath);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // This runs on every close, whether the update finished, failed or is still
            // downloading.
            Program.ReleaseMutex();
        }

        /// <summary>
        /// 從偏好設定中的中央伺服器下載更新套件，完成後解壓縮到指定的資料夾
        /// </summary>
        /// <param name="targetPath">解壓縮的目的資料夾</param>
        public void Download(string targetPath)
        {
            // Kept in a field because the target is needed later in OnCompleted, which the getter
            // calls back without it.
            _targetPath = targetPath;
            string server = Pref.GetString("/app/CommunityCode/AgentService", null);
            new HttpGetter(this, server, 80, PACKAGE_PATH).Get(new Dictionary<string, string>());
        }

        public void OnReady(HttpGetter getter, string[] headers, int size)
        {
            // Sets the bar's maximum to the reported size and resets the value to 0.
            showStatus("下載中...", 0, size);
        }

        public void OnLoading(HttpGetter getter, int pos)
        {
            // A maximum of -1 leaves the bar's range alone and only moves the value.
            showStatus(null, pos, -1);
        }

        public void OnCompleted(HttpGetter getter, byte[] data)
        {
            string zipFile = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(zipFile, data);
                ZipFileUtility.Uncompress(zipFile, _targetPath);
                showStatus("更新完成", -1, -1);
            }
            catch (Exception ex)
            {
                Program.ErrorLog(ex);
                showStatus("更新失敗：" + ex.Message, -1, -1);
            }
            finally
            {
                // Runs after success and after failure alike, so no temporary zip is left behind.
                File.Delete(zipFile);
            }
        }

        public void OnFailed(HttpGetter getter, string message)
        {
            Program.ErrorLog(new Exception(message));
            showStatus("更新失敗：" + message, -1, -1);
        }

        /// <summary>
        /// 在視窗上顯示進度；text 為 null 或數值小於 0 時不變更該項
        /// </summary>
        private void showStatus(string text, int value, int maximum)
        {
            // Callbacks can arrive off the UI thread; in that case the call is re-posted with
            // BeginInvoke, so controls are only touched on the thread that owns them.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string, int, int>(showStatus), text, value, maximum);
                return;
            }
            if (text != null) _statusLabel.Text = text;
            // Maximum is set before Value, because ProgressBar.Value throws
            // ArgumentOutOfRangeException when it is above the current Maximum.
            if (maximum >= 0) _progressBar.Maximum = maximum;
            if (value >= 0) _progressBar.Value = value;
        }
    }
}
