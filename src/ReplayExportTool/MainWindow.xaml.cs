/*
 * Gates the export window behind a licence check: the main program's config file must exist, and
 * the register code read from Debugger.xml must map to an auth level other than None, or the
 * window closes itself. Reading that code also stores the main program's language setting and
 * passes a database path from Debugger.xml into the view model. Closing during processing asks for
 * confirmation, and the checkbox handlers forward their state to the view model.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Configuration;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using IVD.Auth;
using Microsoft.Win32;
using System.IO;
using System.IO.Ports;
using System.Windows;
using DraveVik.Register;
using IVD.Common;
using System.Diagnostics;

namespace ExportTool
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow
    {
        private string _mainExeName = "DraveVik.exe";
        private string _language = "";
        public MainWindow()
        {
            InitializeComponent();

            // Must be set before the check below, because GetRegRaw casts DataContext to
            // MainViewModel and writes SrcDbFile into it.
            DataContext = new MainViewModel();
            
            try
            {
                if (!CheckAuthority())
                {
                    // The check shows its own message, so a failure here only closes the window.
                    this.Close();
                }
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show("预见未知错误：" + e.Message);
                this.Close();
            }
        }

        private bool CheckAuthority()
        {
            // With the default name, this looks for DraveVik.exe.Config in the tool's own base
            // directory.
            if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + _mainExeName + ".Config"))
            {
                System.Windows.MessageBox.Show("找不到主程序信息，无法运行！");
                return false;
            }

            // GetRegRaw returns an empty string when Debugger.xml, its root or its registerCode
            // element is missing, and that string is still passed on here.
            var auth = RegisterHelper.GetInstance().GetCurrentAuthLevel(GetRegRaw());
            if (auth == EAuthLevel.None)
            {
                System.Windows.MessageBox.Show("没有足够权限！");
                return false;
            }

            return true;
        }
        public string GetRegRaw()
        {
            // The language value is kept only when both the appSettings section and the language
            // key exist.
            var configFile = ConfigurationManager.OpenExeConfiguration(AppDomain.CurrentDomain.BaseDirectory + _mainExeName);
            if (configFile.Sections["appSettings"] != null && configFile.AppSettings.Settings["language"] != null)
                _language = configFile.AppSettings.Settings["language"].Value;

            string ret = "";
            string fileName = AppDomain.CurrentDomain.BaseDirectory + "Debugger.xml";
            // Any early return here also skips the dbSavePath step, so the view model keeps its
            // current source file.
            if (!File.Exists(fileName))
                return "";
            XDocument docHost = XDocument.Load(fileName);
            if (docHost == null)
                return "";

            var node = docHost.Root;
            if (node == null)
                return "";

            var temp = node.Element("registerCode");
            if (temp != null)
            {
                ret = temp.Value;
            }
            // This is read whether or not registerCode was present.
            temp = node.Element("dbSavePath");
            if (temp != null)
            {
                (DataContext as MainViewModel).SrcDbFile = temp.Value;
            }
            return ret;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A disabled export button is taken to mean work is in progress, and answering No
            // keeps the window open.
            if (!(DataContext as MainViewModel).ExportBTEnable)
            {
                if (System.Windows.MessageBox.Show("正在处理数据，确定要关闭吗？", "注意", MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// This and the next three handlers pass the box's IsChecked value to a matching view model
        /// method.
        /// </summary>
        private void CheckBox_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            (DataContext as MainViewModel)._devChoosed((sender as CheckBox).IsChecked.Value);
        }

        private void CheckBox_Checked_1(object sender, System.Windows.RoutedEventArgs e)
        {
            (DataContext as MainViewModel)._iduChoosed((sender as CheckBox).IsChecked.Value);
        }

        private void CheckBox_Checked_2(object sender, System.Windows.RoutedEventArgs e)
        {
            (DataContext as MainViewModel)._oduChoosed((sender as CheckBox).IsChecked.Value);
        }

        private void CheckBox_Checked_3(object sender, System.Windows.RoutedEventArgs e)
        {
            (DataContext as MainViewModel)._mainCtrlChoosed((sender as CheckBox).IsChecked.Value);
        }

    }
}
