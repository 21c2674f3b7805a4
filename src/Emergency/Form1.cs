/*
 * A small window that first shows a list of functions with an OK button, then switches to a log
 * view with a progress bar while the chosen function runs. Pressing OK, Enter or F1 raises
 * FunctionSelected with the selected item's text. SwitchToActivity and SwitchToSelection flip
 * which controls are visible. A background thread started on load animates the bar while the
 * static Activity flag is set and runs until Client._keepalive goes false, which closing the form
 * does. Log text arrives through ILog.Log and the UpdateLog methods, which marshal onto the UI
 * thread.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using Prisatro.Application;

namespace Emergency {
   public partial class Form1 : Form, ILog {
      /// <summary>
      /// Static, so it is shared by every instance; the activity thread polls it, so setting
      /// Activity from any thread starts or stops the animation.
      /// </summary>
      private static bool _activity;
      private Thread _activitythread;

      #region Forms-API

      public event EventHandler<FunctionEventArgs> FunctionSelected;

      public Form1() {
         InitializeComponent();

         FormClosed += Form1_Closed;
      }

      /// <summary>
      /// Clears both loop flags so UpdateActivityIndicator can leave its loops. Waits up to one
      /// second for the thread, then aborts it if it is still running.
      /// </summary>
      private void Form1_Closed(object sender, EventArgs e) {
         Client._keepalive = false;
         _activity = false;
         _activitythread.Join(1000);
         _activitythread.Abort();
      }

      public void AddFunction(string function) {
         lbFunction.Items.Add(function);
      }

      public int FunctionCount {
         get { return lbFunction.Items.Count; }
      }

      public static bool Activity {
         get { return _activity; }
         set { _activity = value; }
      }

      public bool CanSelectFunction {
         get { return lbFunction.Enabled; }
      }
      #endregion

      #region Events
      /// <summary>
      /// The activity thread is a background thread, so it does not keep the process alive on its
      /// own.
      /// </summary>
      private void Form1_Load(object sender, EventArgs e) {
         _activitythread=new Thread(new ThreadStart(()=> { UpdateActivityIndicator(200); }));
         _activitythread.IsBackground = true;
         _activitythread.Start();

         // Functions must be added before the form loads, because selecting index 0 of an empty
         // ListBox throws.
         lbFunction.SelectedIndex=0;
         lbFunction.KeyUp += lbFunction_KeyUp;

         pbActivity.Enabled = false;
         pbActivity.Hide();

         cbAutoScroll.Enabled = false;
         cbAutoScroll.Hide();

         cbVerbose.Enabled = false;
         cbVerbose.Hide();
         tbLog.Enabled = false;
         tbLog.Hide();
      }

      private void lbFunction_KeyUp(object sender, KeyEventArgs e) {
         Keys key = e.KeyData;

         // KeyData includes modifier keys, so for example Shift+Enter does not match.
         if ((key == Keys.Enter) || (key == Keys.F1)) {
            bOk_Click(this, new EventArgs());
         }
      }

      private void bOk_Click(object sender, EventArgs e) {
         // With no subscriber the click does nothing; the item is passed as a string, which is
         // null when nothing is selected.
         if (FunctionSelected != null) {
            FunctionSelected(this, new FunctionEventArgs((string)lbFunction.SelectedItem));
         }
      }
      #endregion

      #region private and protected methods
      public class FunctionEventArgs : EventArgs {
         public string Action;
         public FunctionEventArgs(string action) {
            Action = action;
         }
      }

      /// <summary>
      /// Hides the selection controls and shows the progress bar, the auto-scroll box and an
      /// emptied log; the verbose box stays hidden. The argument decides whether the progress bar
      /// animates.
      /// </summary>
      public void SwitchToActivity(bool progressbar) {
         bOk.Enabled = false;
         bOk.Hide();

         lbFunction.Enabled = false;
         lbFunction.Hide();

         pbActivity.Enabled = true;
         pbActivity.Show();

         cbAutoScroll.Enabled = true;
         cbAutoScroll.Show();

         tbLog.Text = "";
         tbLog.Enabled = true;
         tbLog.Show();

         _activity = progressbar;

         Enabled = true;
      }

      /// <summary>
      /// Reverses SwitchToActivity: the log widgets are hidden, the list gets focus with its first
      /// entry selected, and the animation stops.
      /// </summary>
      public void SwitchToSelection() {
         pbActivity.Enabled = false;
         pbActivity.Hide();

         cbAutoScroll.Enabled = false;
         cbAutoScroll.Hide();

         cbVerbose.Enabled = false;
         cbVerbose.Hide();
         tbLog.Enabled = false;
         tbLog.Hide();

         bOk.Enabled = true;
         bOk.Show();

         lbFunction.Enabled = true;
         lbFunction.Show();
         lbFunction.Focus();
         lbFunction.SelectedIndex=0;
         _activity = false;
         Enabled = true;
      }

      private void bVerbose_CheckStateChanged(object sender, EventArgs e) {

      }

      private delegate void ActivityCallback(int i);
      private delegate void CloseFormCallback();
      private delegate void CompletedCallback();
      private delegate void UpdateLogCallback(string s);

      /// <summary>
      /// Runs on the activity thread. While Activity is set, the bar steps by 10 every interval ms
      /// and wraps after 100 (0, 10, … 100, 0). Once it clears, the bar is reset to 0 once, and the
      /// thread idles, polling every interval, until Client._keepalive goes false.
      /// </summary>
      private void UpdateActivityIndicator(int interval) {
         int i = 0;

         while (Client._keepalive) {
            while (_activity) {
               UpdateProgressBar(i);
               i += 10;
               if (i > 100) { i = 0; }
               Thread.Sleep(interval);
            }
            // Resets only once after the animation stops, rather than making a UI call on every
            // idle cycle.
            if (i != 0) {
               i = 0;
               UpdateProgressBar(i);
            }
            Thread.Sleep(interval);
         }
      }

      public void CloseForm() {
         // Invoke waits, so a caller on another thread returns only after the form has closed.
         if (InvokeRequired) {
            CloseFormCallback afd = new CloseFormCallback(CloseForm);
            Invoke(afd);
         } else {
            Close();
         }
      }

      public void UpdateProgressBar(int i) {
         // tbLog is checked instead of the form itself; both belong to the same UI thread.
         if (tbLog.InvokeRequired) {
            ActivityCallback afd = new ActivityCallback(UpdateProgressBar);
            // Not waited for, so that closing the form, which joins this thread, cannot deadlock.
            BeginInvoke(afd, i);
         } else {
            pbActivity.Value = i;
         }
      }

      public void UpdateLog(string s) {
         if (tbLog.InvokeRequired) {
            UpdateLogCallback afd = new UpdateLogCallback(UpdateLog);
            Invoke(afd, s);
         } else {
            // Appends without a newline and puts the caret on the last character, scrolling only
            // when Auto Scroll is checked. Empty text keeps the caret at 0, since Length - 1 would
            // be negative.
            tbLog.Text += s;
            if (tbLog.Text.Length == 0) {
               tbLog.SelectionStart = 0;
            } else {
               tbLog.SelectionStart = tbLog.Text.Length - 1;
            }
            if (cbAutoScroll.Checked) {
               tbLog.ScrollToCaret();
            }
         }
      }
      public void UpdateLogLine(string s) {
         if (tbLog.InvokeRequired) {
            UpdateLogCallback afd = new UpdateLogCallback(UpdateLogLine);
            Invoke(afd, s);
         } else {
            tbLog.Text += s + Environment.NewLine;
            // No empty check is needed here, because the appended newline makes the text at least
            // one character long.
            tbLog.SelectionStart = tbLog.Text.Length - 1;
            if (cbAutoScroll.Checked) {
               tbLog.ScrollToCaret();
            }
         }
      }
      #endregion

      #region ILog
      public void Log(LogLevel sourceLevel, Exception exception, string logText, params object[] args) {
         // Formats only when arguments are given, so text with braces but no args is used
         // verbatim; ("{0} of {1}", 3, 5) gives "3 of 5".
         string text = (args != null && args.Length > 0) ? string.Format(logText, args) : logText;
         if (exception != null) {
            // Reports the innermost exception's type name and message in parentheses after the
            // text.
            Exception e = exception.GetBaseException();
            text += " (" + e.GetType().Name + ": " + e.Message + ")";
         }
         // Each entry becomes one log line, prefixed with the level's string form.
         UpdateLogLine(sourceLevel + ": " + text);
      }
      #endregion

      /// <summary>
      /// Clean up any resources being used.
      /// </summary>
      protected override void Dispose(bool disposing) {
         if (disposing && (components != null)) {
            components.Dispose();
         }
         base.Dispose(disposing);
      }
   }
}
