/*
 * Dialog that wraps a message, and optionally a description, in a ReqMsg bound as its data
 * context; callers run an Init overload before showing it, and OK closes it with a true result.
 */
using System.Windows;

namespace JalteTra.UI {
    /// <summary>
    ///     WdSaveSendMsg.xaml 的交互逻辑
    /// </summary>
    public partial class WdSaveSendMsg : Window {
        /// <summary>
        /// Null until an Init overload runs.
        /// </summary>
        public ReqMsg reqMsg;

        public WdSaveSendMsg() {
            InitializeComponent();
        }

        public void Init(string msg) {
            reqMsg = new ReqMsg();
            reqMsg.Msg = msg;
            // Each Init replaces reqMsg and rebinds the view to the new object.
            DataContext = reqMsg;
        }

        public void Init(string msg, string description) {
            reqMsg             = new ReqMsg();
            reqMsg.Msg         = msg;
            reqMsg.Description = description;
            DataContext        = reqMsg;
        }

        private void btnOkClick(object sender, RoutedEventArgs e) {
            // Setting DialogResult only works when the window was opened with ShowDialog.
            DialogResult = true;
            Close();
        }
    }
}
