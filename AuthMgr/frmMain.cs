/*
 * Empty main window: its title is the application's product name and it opens centered on the
 * screen.
 */
using System.Windows.Forms;

namespace AuthMgr
{
    /// <summary>
    /// メイン画面
    /// </summary>
    public class frmMain : Form
    {
        public frmMain()
        {
            Text = Application.ProductName;
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
