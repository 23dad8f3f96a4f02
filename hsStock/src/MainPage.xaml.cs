/*
 * Drives the stock list page as a self-repeating refresh loop against SinaStockService. The first
 * request goes out when the page loads. Each StockUpdatedEvent schedules the next request no
 * sooner than 3 seconds after the last one, and waits a minute instead once the newest displayed
 * time has stayed the same for over 30 seconds. After a failure the page retries in 2 seconds, and
 * the fourth failure since the counter was last reset shows a message instead. Handlers are
 * attached on arrival and removed on leaving, and stopUpdate keeps pending timers from sending
 * requests after the page is left.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using GaltaDor;
using System.Windows.Threading;

namespace hsStock
{
    public partial class MainPage : PhoneApplicationPageWithAdControl
    {
        
        App app = Application.Current as App;
        /// <summary>
        /// stopUpdate blocks timer-driven requests and navigatedAway suppresses the failure
        /// message; both are set on leaving and cleared on return.
        /// </summary>
        bool stopUpdate;
        bool navigatedAway;
        int StockFailedCount;

        /// <summary>
        /// Records when LastUpdateTimeString last changed, so the update handler can tell how long
        /// the newest displayed time has stayed the same.
        /// </summary>
        DateTime LastUpdateTimeString_UpdatedTime;
        string LastUpdateTimeString;

        /// <summary>
        /// Time of the last request sent by the update handler or a timer. The Loaded and
        /// refresh-button requests do not set it.
        /// </summary>
        DateTime LastUpdateTime;

        public MainPage()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(MainPage_Loaded);
            this.DataContext = app.ViewModel;
            // Stored in a static property of StockDataViewModel, so one value serves all item view
            // models.
            StockDataViewModel.SystemForegroundColor = this.Resources["PhoneForegroundColor"].ToString();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            stopUpdate = false;
            navigatedAway = false;
            StockFailedCount = 0;
            SinaStockService.Instance.StockFailedEvent += new EventHandler(Instance_StockFailedEvent);
            SinaStockService.Instance.StockUpdatedEvent += new EventHandler(Instance_StockUpdatedEvent);
            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            stopUpdate = true;
            navigatedAway = true;
            // Removing a freshly created delegate works because delegates compare equal by target
            // and method.
            SinaStockService.Instance.StockFailedEvent -= new EventHandler(Instance_StockFailedEvent);
            SinaStockService.Instance.StockUpdatedEvent -= new EventHandler(Instance_StockUpdatedEvent);
            base.OnNavigatingFrom(e);
        }

        void Instance_StockFailedEvent(object sender, EventArgs e)
        {
            // Runs on the UI dispatcher, where the timers also tick, so the counter and the
            // message are handled on one thread.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                StockFailedCount++;
                if (StockFailedCount > 3)
                {
                    StockFailedCount = 0;
                    if (!navigatedAway)
                    {
                        MessageBox.Show("更新股票信息失败，请点刷新按钮重试。", app.ApplicationName, MessageBoxButton.OK);
                    }
                }
                else
                {
                    // This is a one-shot retry: dispatcherTimer_Tick stops the timer that fired,
                    // so each failure produces one request 2 seconds later.
                    DispatcherTimer dispatcherTimer = new DispatcherTimer();
                    dispatcherTimer.Interval = TimeSpan.FromMilliseconds(2000);
                    dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                    dispatcherTimer.Start();
                }
            });
        }

        void Instance_StockUpdatedEvent(object sender, EventArgs e)
        {
            try
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (app.ViewModel.Items.Count == 0)
                    {
                        return; // 列表已清空, 回到本页时重新开始更新
                    }
                    // The last item's DisplayedDateTime is taken as the time of the whole batch.
                    string currentCollectionTime = app.ViewModel.Items[app.ViewModel.Items.Count - 1].DisplayedDateTime;
                    this.UpdatedTimeTextBlock.Text = currentCollectionTime;

                    DateTime now = DateTime.Now;
                    if (LastUpdateTimeString == currentCollectionTime)
                    {
                        // After more than 30 seconds with the same displayed time, the next
                        // request waits a minute. This path returns before StockFailedCount is
                        // reset.
                        if ((now - LastUpdateTimeString_UpdatedTime).TotalSeconds > 30)
                        {
                            DispatcherTimer dispatcherTimer = new DispatcherTimer();
                            dispatcherTimer.Interval = TimeSpan.FromMinutes(1);
                            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                            dispatcherTimer.Start();
                            return;
                        }
                    }
                    else
                    {
                        LastUpdateTimeString_UpdatedTime = now;
                        LastUpdateTimeString = currentCollectionTime;
                    }

                    // LastUpdateTime starts at DateTime.MinValue, so the first pass sends at once.
                    // Example: 1200 ms since the last request gives an 1800 ms timer.
                    double milliseconds = (now - LastUpdateTime).TotalMilliseconds;
                    if (milliseconds > 3000)
                    {
                        LastUpdateTime = now;
                        SinaStockService.Instance.UpdateStockData(app.ViewModel.Items);
                    }
                    else
                    {
                        DispatcherTimer dispatcherTimer = new DispatcherTimer();
                        dispatcherTimer.Interval = TimeSpan.FromMilliseconds(3000 - milliseconds);
                        dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                        dispatcherTimer.Start();
                    }
                    StockFailedCount = 0;
                });
                
            }
            catch (Exception)
            {
            }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // A new timer is created for every schedule and stopped here, so each one fires once.
            DispatcherTimer dispatcherTimer = sender as DispatcherTimer;
            dispatcherTimer.Stop();
            if (!stopUpdate)
            {
                LastUpdateTime = DateTime.Now;
                SinaStockService.Instance.UpdateStockData(app.ViewModel.Items);
            }
        }

        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Sends the first request; the update and failure handlers chain every later one.
            SinaStockService.Instance.UpdateStockData(app.ViewModel.Items);
        }

        private void StockListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            StockDataViewModel stockDataViewModel = (sender as ListBox).SelectedItem as StockDataViewModel;
            // Setting SelectedItem back to null below lets the same item be tapped again. That
            // raises this handler again with no selection, which this check ignores.
            if (stockDataViewModel != null)
            {
                app.CurrentDisplayStockDataViewModel = stockDataViewModel;
                (sender as ListBox).SelectedItem = null;
                this.NavigationService.Navigate(new Uri("/Views/StockDetail.xaml", UriKind.Relative));
            }
        }

        private void ApplicationBarIconButtonAddStock_Click(object sender, EventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Views/AddStock.xaml", UriKind.Relative));
        }

        private void ApplicationBarIconButtonRefresh_Click(object sender, EventArgs e)
        {
            // Sends a request directly, without touching LastUpdateTime or the failure counter.
            SinaStockService.Instance.UpdateStockData(app.ViewModel.Items);
        }

        private void ApplicationBarIconButtonAbout_Click(object sender, EventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Views/About.xaml", UriKind.Relative));
        }

        private void MenuItemDelete_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's Tag carries the row's view model, and removing it from Items takes
            // the row off the list.
            StockDataViewModel itemViewModel = ((sender as Microsoft.Phone.Controls.MenuItem).Tag) as StockDataViewModel;
            var deleteResult = MessageBox.Show("我们将从您的股票关注列表中删除\"" + itemViewModel.Detail_DiplayedNameAndId + "\"，是否继续？", app.ApplicationName, MessageBoxButton.OKCancel);
            if (deleteResult == MessageBoxResult.OK)
            {
                app.ViewModel.Items.Remove(itemViewModel);
            }
        }
    }
}
