/*
 * Code-behind for the main window. The constructor initializes the service client, then hands it,
 * the window and the reply list box to the view model, and sets that view model as the data
 * context; the handlers below rely on that view model being set. Handlers pass a selected or
 * clicked ReqMsg's Msg to the view model and copy the selected reply string into it. They also
 * turn hex bytes selected in the reply text box into a decimal string in DecTran.
 */
using ZennoVia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace JalteTra.UI
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        private QuaviVo2021MainVm viewModel;
        private ZennoVia.QuaviVo2021ServiceClient quaviVo2021;
        public MainWindow()
        {
            InitializeComponent();
            quaviVo2021 = new QuaviVo2021ServiceClient();
            quaviVo2021.Init();
            viewModel = new QuaviVo2021MainVm();
            viewModel.Init(quaviVo2021, this, this.lbFuncMsg);
            this.DataContext = viewModel;
        }

        private void sendList_Selected(object sender, RoutedEventArgs e)
        {
            if (sendList.SelectedItem != null)
            {
                var funcp = sendList.SelectedItem as ReqMsg;
                if (funcp != null)
                {
                    viewModel.ListToSend(funcp.Msg);
                }
            }
        }

        private void btnFuncClick(object sender, RoutedEventArgs e)
        {
            // The button's Tag is expected to hold a ReqMsg; a Tag of any other type is ignored.
            var obj = (sender as Button).Tag as ReqMsg;
            if (obj != null)
            {
                viewModel.SendFuncPack(obj.Msg);
            }
        }

        private void lbFuncMsg_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The list items are read as strings; when the selection is cleared, null is passed
            // on.
            viewModel.SelectedReply = (string)lbFuncMsg.SelectedItem;
        }

        /// <summary>
        /// Reads the selected hex bytes in the reply as a number. Only 1, 2 or 4 bytes give a
        /// value; any other count, or an empty selection, sets DecTran to null.
        /// </summary>
        private void TextBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            var selText = inputSelectedReply.SelectedText;
            if (String.IsNullOrWhiteSpace(selText))
            {
                this.viewModel.DecTran = null;
                return;
            }
            // Splitting on single spaces leaves empty pieces where spaces repeat, and the loop
            // skips those pieces.
            var strs = selText.Split(' ');
            List<byte> tBytes = new List<byte>();
            foreach (var str in strs)
            {
                if(String.IsNullOrWhiteSpace(str))
                {
                    continue;
                }
                else
                {
                    byte ret = 0;
                    bool isByteNum = byte.TryParse(str, System.Globalization.NumberStyles.HexNumber, null, out ret);
                    if(isByteNum)
                        tBytes.Add(ret);
                    else
                    {
                        // Parsing stops at the first piece that is not a one-byte hex value. For
                        // example, "0A 0B zz 0C" keeps two bytes and gives a 16-bit result, and
                        // "1FF" ends parsing because it overflows a byte.
                        break;
                    }
                }
            }
            string retStr = null;
            if(tBytes.Count()==1)
            {
                // A single byte is read as signed. "7F" shows "127", while "FF" shows "-1(255)",
                // with the unsigned value in brackets.
                if ((sbyte)tBytes[0] >= 0)
                {
                    retStr = String.Format("{0}", (sbyte)tBytes[0]);
                }
                else
                {
                    retStr = String.Format("{0}({1})",(sbyte)tBytes[0],tBytes[0]);
                }
            }
            else
            {
                if (tBytes.Count() == 2)
                {
                    // BitConverter uses the machine's byte order. On little-endian hardware, "34
                    // 12" gives 4660 and "FF FF" gives "-1(65535)".
                    Int16 val =BitConverter.ToInt16(tBytes.ToArray(), 0);
                    if (val >= 0)
                    {
                        retStr = String.Format("{0}", val);
                    }
                    else
                    {
                        retStr = String.Format("{0}({1})", val, BitConverter.ToUInt16(tBytes.ToArray(), 0));
                    }
                }
                else
                {
                    if(tBytes.Count()==4)
                    {
                        // "FF FF FF FF" gives "-1(4294967295)". A count of three, or of more than
                        // four, leaves retStr null.
                        Int32 val = BitConverter.ToInt32(tBytes.ToArray(), 0);
                        if (val >= 0)
                        {
                            retStr = String.Format("{0}", val);
                        }
                        else
                        {
                            retStr = String.Format("{0}({1})", val, BitConverter.ToUInt32(tBytes.ToArray(), 0));
                        }
                    }
                }
            }
            this.viewModel.DecTran =  retStr;
        }

        private void btnTranClick(object sender, RoutedEventArgs e)
        {
            // Re-runs the conversion on the current selection; the handler never reads its
            // arguments, so passing null is harmless.
            TextBox_SelectionChanged(null, null);
        }
    }
}
