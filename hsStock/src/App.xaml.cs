/*
 * Sets up the stock app: the constructor hooks unhandled exceptions, loads the watched list into
 * one shared MainViewModel and makes a PhoneApplicationFrame the root visual; the Deactivated and
 * Closing handlers save that list, and the exception handler logs the error and marks it handled.
 */
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using GaltaDor;

namespace hsStock
{
    public partial class App : Application
    {
        public PhoneApplicationFrame RootFrame { get; private set; }

        public MainViewModel ViewModel { get; private set; }

        public string ApplicationName
        {
            get { return "沪深股市"; }
        }

        /// <summary>
        /// 在股票详细信息页显示的股票
        /// </summary>
        public StockDataViewModel CurrentDisplayStockDataViewModel { get; set; }

        public App()
        {
            UnhandledException += Application_UnhandledException;

            InitializeComponent();

            ViewModel = new MainViewModel();
            // LoadData runs here, once, so Items holds the saved or default list before any page
            // is shown.
            ViewModel.LoadData();

            RootFrame = new PhoneApplicationFrame();
            RootVisual = RootFrame;
        }

        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            ViewModel.SaveData();
        }

        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            ViewModel.SaveData();
        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            //在程序里提示问题总比让程序崩溃要好
            ErrorLogger.Logging("{0}", e.ExceptionObject);
            e.Handled = true;
        }
    }
}
