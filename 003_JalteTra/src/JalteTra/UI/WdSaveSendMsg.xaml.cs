using System.Windows;

namespace JalteTra.UI {
    /// <summary>
    ///     WdSaveSendMsg.xaml 的交互逻辑
    /// </summary>
    public partial class WdSaveSendMsg : Window {
        public ReqMsg regMsg;

        public WdSaveSendMsg() {
            InitializeComponent();
        }

        public void Init(string msg) {
            regMsg = new ReqMsg();
            regMsg.Msg = msg;
            // Each Init replaces regMsg and rebinds the view to the new object.
            DataContext = regMsg;
        }

        public void Init(string msg, string description) {
            regMsg             = new ReqMsg();
            regMsg.Msg         = msg;
            regMsg.Description = description;
            DataContext        = regMsg;
        }

        private void btnOkClick(object sender, RoutedEventArgs e) {
            // Setting DialogResult throws unless this window was opened with ShowDialog, which
            // then returns true.
            DialogResult = true;
            Close();
        }
    }
}
