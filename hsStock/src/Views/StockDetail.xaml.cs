/*
 * Detail page for the stock chosen in the app, bound to that stock's view model, with a chart
 * image and two embedded browsers that load pages for the stock's code. While the page is shown, a
 * polling loop keeps the quote fresh: each completed update from the shared quote service
 * schedules the next request about three seconds later, using one-shot dispatcher timers. Failures
 * are retried after two seconds up to three times, then a message is shown. If the update-time
 * text stays the same for over thirty seconds, the next request waits a minute. Navigation events
 * attach and detach the service handlers and switch polling on and off.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Threading;
using ImageTools.IO;
using ImageTools.IO.Gif;
using System.Windows.Media.Animation;
using GaltaDor;
using ImageTools;

namespace hsStock.Views
{
    public partial class StockDetail : PhoneApplicationPageWithAdControl
    {
        App app = Application.Current as App;

        public StockDetail()
        {
            InitializeComponent();

            // Registers the GIF decoder only when no decoder is present, so building the page
            // again does not add it twice; the chart images are GIF files.
            if (Decoders.GetAvailableDecoders().Count == 0)
            {
                Decoders.AddDecoder<GifDecoder>();
            }

            StockChart.LoadingFailed += new EventHandler<UnhandledExceptionEventArgs>(StockChart_LoadingFailed);

            // The stock must be set on the app before navigating here, since ChartUrl is assigned
            // on it right away.
            stock = app.CurrentDisplayStockDataViewModel;
            this.DataContext = this.stock;

            // Starts with the minute chart. UpdateStockData later reloads whatever ChartUrl holds,
            // so it must never be null.
            this.stock.ChartUrl = SinaStockService.Instance.GetStockImageUri_Min(stock);

            // Each browser loads its page when its Loaded event fires; the refresh button repeats
            // the navigation.
            webBrowserReport.Loaded += new RoutedEventHandler(webBrowserReport_Loaded);
            webBrowserInfo.Loaded += new RoutedEventHandler(webBrowserInfo_Loaded);

            this.Loaded += new RoutedEventHandler(StockDetail_Loaded);	
        }

        void StockChart_LoadingFailed(object sender, UnhandledExceptionEventArgs e)
        {
        }

        void webBrowserReport_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshReportBrowser();
        }

        void webBrowserInfo_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshInfoBrowser();
        }

        private void WebBrowser_DragCompleted(object sender, DragCompletedGestureEventArgs e)
        {
        }

        private void RefreshReportBrowser()
        {
            // Both browser pages are addressed by the stock id in the query string.
            webBrowserReport.Navigate(new Uri("http://stock1.sina.cn/prog/wapsite/stock/v2/bulletin_info.php?code=" + stock.Id + "&vt=3"));
        }

        private void RefreshInfoBrowser()
        {
            webBrowserInfo.Navigate(new Uri("http://stock1.sina.cn/prog/wapsite/stock/v2/related_news.php?type=stock&code=" + stock.Id + "&vt=3"));
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Resets the loop state so polling can run again after returning to the page, then
            // subscribes to the shared service events.
            this.stopUpdate = false;
            this.navigatedAway = false;
            this.StockFailedCount = 0;
            this.StockChartUpdateCount = 0;
            SinaStockService.Instance.StockFailedEvent += Instance_StockFailedEvent;
            SinaStockService.Instance.StockUpdatedEvent += Instance_StockUpdatedEvent;

            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Stops timers from sending requests and unsubscribes, because the singleton service
            // would otherwise keep calling this page's handlers and keep the page reachable.
            this.stopUpdate = true;
            this.navigatedAway = true;
            SinaStockService.Instance.StockFailedEvent -= Instance_StockFailedEvent;
            SinaStockService.Instance.StockUpdatedEvent -= Instance_StockUpdatedEvent;

            base.OnNavigatedFrom(e);
        }

        private StockDataViewModel stock;
        private bool stopUpdate;
        private int StockFailedCount;

        private bool navigatedAway;

        void Instance_StockFailedEvent(object sender, EventArgs e)
        {
            // Moves to the UI thread because the service may raise the event on another thread,
            // and this handler changes page state and shows UI.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                this.StockFailedCount++;
                // The first three consecutive failures each retry after two seconds. The fourth
                // resets the count and stops retrying, so polling resumes only when the refresh
                // button produces a successful update.
                if (this.StockFailedCount > 3)
                {
                    this.StockFailedCount = 0;
                    // 如果在进这个页面(但没有退出这个页面)就提示网络错误，但实际上页面说不定就退出去了!!!
                    if (!this.navigatedAway)
                    {
                        MessageBox.Show("更新股票信息失败，请点刷新按钮重试。", app.ApplicationName, MessageBoxButton.OK);
                    }
                }
                else
                {
                    DispatcherTimer dispatcherTimer = new DispatcherTimer();
                    dispatcherTimer.Interval = TimeSpan.FromMilliseconds(2000);
                    // Each timer is one-shot: dispatcherTimer_Tick stops it before doing anything
                    // else.
                    dispatcherTimer.Tick += dispatcherTimer_Tick;
                    dispatcherTimer.Start();

                }
            });
        }

        /// <summary>
        /// The last seen update-time text and the moment it was first seen, used to detect quotes
        /// that have stopped changing.
        /// </summary>
        private DateTime LastUpdateTimeString_UpdatedTime;
        private string LastUpdateTimeString;
        void Instance_StockUpdatedEvent(object sender, EventArgs e)
        {
            try
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    // If the displayed update-time text has stayed the same for more than thirty
                    // seconds, the next request waits a minute and the three-second schedule is
                    // skipped. A new text restarts the thirty-second window. Example: the same
                    // text as 40 s ago schedules a one-minute timer.
                    string nowLastUpdateTimeString = this.UpdatedTimeTextBlock.Text;
                    DateTime nowLastUpdateTimeString_UpdatedTime = DateTime.Now;
                    if (this.LastUpdateTimeString == nowLastUpdateTimeString)
                    {
                        double secsBetweenLastUpdatedTime = (nowLastUpdateTimeString_UpdatedTime - this.LastUpdateTimeString_UpdatedTime).TotalSeconds;
                        if (secsBetweenLastUpdatedTime > 30)
                        {
                            DispatcherTimer dispatcherTimer = new DispatcherTimer();
                            dispatcherTimer.Interval = TimeSpan.FromMinutes(1);
                            dispatcherTimer.Tick += dispatcherTimer_Tick;
                            dispatcherTimer.Start();
                            return;
                        }
                    }
                    else
                    {
                        this.LastUpdateTimeString_UpdatedTime = nowLastUpdateTimeString_UpdatedTime;
                        this.LastUpdateTimeString = nowLastUpdateTimeString;
                    }

                    // Keeps requests at least three seconds apart: with 1200 ms elapsed since
                    // LastUpdateTime, a timer fires after the remaining 1800 ms. LastUpdateTime
                    // starts at DateTime's default, so the first update requests again at once.
                    double milliseconds = (nowLastUpdateTimeString_UpdatedTime - LastUpdateTime).TotalMilliseconds;
                    if (milliseconds > 3000)
                    {
                        this.LastUpdateTime = nowLastUpdateTimeString_UpdatedTime;

                        this.UpdateStockData();
                    }
                    else
                    {
                        DispatcherTimer dispatcherTimer = new DispatcherTimer();
                        dispatcherTimer.Interval = TimeSpan.FromMilliseconds(3000 - milliseconds);
                        dispatcherTimer.Tick += dispatcherTimer_Tick;
                        dispatcherTimer.Start();
                    }

                    // A successful update clears the failure count, but the one-minute path above
                    // returns before reaching this line.
                    StockFailedCount = 0;
                });
            }
            catch (Exception)
            {
            }
        }

        private int StockChartUpdateCount;

        /// <summary>
        /// Time the loop last sent a request, set here and in dispatcherTimer_Tick.
        /// </summary>
        private DateTime LastUpdateTime;

        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            DispatcherTimer timer = sender as DispatcherTimer;
            timer.Stop();

            // Ticks that fire after leaving the page send nothing, which ends the loop.
            if (!this.stopUpdate)
            {
                this.LastUpdateTime = DateTime.Now;

                // Every tenth tick also reloads the chart through UpdateStockData; the other ticks
                // fetch quotes only.
                this.StockChartUpdateCount++;
                if (this.StockChartUpdateCount % 10 == 0)
                {
                    this.StockChartUpdateCount = 0;
                    UpdateStockData();
                }
                else
                {
                    UpdateStockDataOnly();
                }
            }
        }
        private void UpdateStockDataOnly()
        {
            SinaStockService.Instance.UpdateStockData(stock);
        }
        private void UpdateStockData()
        {
            UpdateStockDataOnly();

            // Reloads the current chart with a fresh query string only while the second pivot item
            // is selected.
            if (this.Pivot.SelectedIndex == 1)
                this.stock.ChartUrl = SinaStockService.Instance.GetStockImageUri_Refresh(this.stock.ChartUrl.ToString());
        }

        void StockDetail_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateStockData();
        }

        private void ButtonMin_Click(object sender, RoutedEventArgs e)
        {
            this.stock.ChartUrl = SinaStockService.Instance.GetStockImageUri_Min(stock);
        }

        private void Button_5Min_Click(object sender, RoutedEventArgs e)
        {
            this.stock.ChartUrl = SinaStockService.Instance.GetStockImageUri_5Min(stock);
        }

        private void Button_15Min_Click(object sender, RoutedEventArgs e)
        {
            this.stock.ChartUrl = SinaStockService.Instance.GetStockImageUri_15Min(stock);
        }

        private void Button_30Min_Click(object sender, RoutedEventArgs e)
        {
            this.stock.ChartUrl = SinaStockService.Instance.GetStockImageUri_30Min(stock);
        }

        private void ButtonDaily_Click(object sender, RoutedEventArgs e)
        {
            this.stock.ChartUrl = SinaStockService.Instance.GetStockImageUri_Daily(stock);
        }

        private void ButtonWeekly_Click(object sender, RoutedEventArgs e)
        {
            this.stock.ChartUrl = SinaStockService.Instance.GetStockImageUri_Weekly(stock);
        }

        private void ButtonMonthly_Click(object sender, RoutedEventArgs e)
        {
            this.stock.ChartUrl = SinaStockService.Instance.GetStockImageUri_Monthly(stock);
        }

        private void ApplicationBarIconButtonRemoveStock_Click(object sender, EventArgs e)
        {
            // On OK, removes the stock from the app's list and returns to the previous page.
            if (MessageBoxResult.OK == MessageBox.Show("我们将从您的股票关注列表中删除" + this.stock.Detail_DiplayedNameAndId + "，是否继续？", app.ApplicationName, MessageBoxButton.OKCancel))
            {
                app.ViewModel.Items.Remove(this.stock);
                this.NavigationService.GoBack();
            }
        }

        private void ApplicationBarIconButtonRefresh_Click(object sender, EventArgs e)
        {
            // Pivot items 2 and 3 reload their browser pages. Any other item requests quotes, and
            // the resulting update event restarts polling if it had stopped after repeated
            // failures.
            if (this.Pivot.SelectedIndex == 2)
                RefreshReportBrowser();
            else if (this.Pivot.SelectedIndex == 3)
                RefreshInfoBrowser();
            else
                SinaStockService.Instance.UpdateStockData(stock);
        }

        private void ApplicationBarIconButtonClose_Click(object sender, EventArgs e)
        {
            this.NavigationService.GoBack();
        }
    }
}
