/*
 * A window that passes each message the game posts to the controller, and a five-second timer that
 * closes the window once the controller's game check fails. Closing the window also closes the
 * controller's log.
 */
using System.Windows.Forms;

namespace MATPerformanceCounter
{
    public class MainForm : Form
    {
        /// <summary>
        /// The message the game posts (WM_APP + 1): WParam is its process id, LParam its fps.
        /// </summary>
        public const int WM_MAT_POST_MESSAGE = 0x8001;

        protected PerformanceController controller = new PerformanceController();
        protected Timer checkMatTimer = new Timer();

        public MainForm()
        {
            // The game finds this window by this exact title, so a different title would stop its
            // messages.
            Text = "MATPerformanceCounter";

            checkMatTimer.Interval = 5000;
            checkMatTimer.Tick += (sender, e) =>
            {
                if (!controller.CheckMatGame()) Close();
            };
            checkMatTimer.Start();

            FormClosed += (sender, e) => controller.CloseLog();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_MAT_POST_MESSAGE)
                controller.OnMatPostMessage(m.WParam.ToInt64(), m.LParam.ToInt32());

            base.WndProc(ref m);
        }
    }
}
